/*
 * Holds a debug text and an optional inner exception in private fields, which its two constructors
 * set.
 */
namespace CysaLiaLib.Utility
{
    using System;

    public class DebugException : Exception
    {
        private string debugInfo;
        private Exception innerEx;

        public DebugException(string debugInfo, Exception ex)
        {
            this.debugInfo = debugInfo;
            this.innerEx = ex;
        }

        public DebugException(string debugInfo)
        {
            this.debugInfo = debugInfo;
        }
    }
}
