/*
 * Carries the state object given to a thread task's BeginRun and EndRun events.
 */
namespace CysaLiaLib.ThreadMgr
{
    using System;

    public class RunEventArgs : EventArgs
    {
        public readonly object State;

        public RunEventArgs(object state)
        {
            this.State = state;
        }
    }
}
