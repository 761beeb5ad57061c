/*
 * Builds its message from the cancelled object's runtime type name, so a null argument throws when
 * GetType is called.
 */
namespace CysaLiaLib.Utility
{
    using System;

    public class CancelException : Exception
    {
        public CancelException(object cancelledObj) : base(string.Format("{0} is cancelled.", cancelledObj.GetType().Name))
        {
        }
    }
}
