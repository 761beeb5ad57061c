using System;
using System.Threading;

namespace CysaLiaLib.Sync
{
    /// <summary>
    /// An action handed to the synchronize thread. Invoke runs it there and keeps what it threw;
    /// Wait blocks the caller until it has run or has been cancelled.
    /// </summary>
    internal class SyncInvokeAction
    {
        private readonly Action _action;
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private Action<Exception> _callback;
        private int _finished;

        public Exception Exception { get; private set; }

        public SyncInvokeAction(Action action)
        {
            _action = action;
        }

        public void Invoke()
        {
            try
            {
                _action();
            }
            catch (Exception ex)
            {
                Exception = ex;
            }
            Finish();
        }

        /// <summary>
        /// Releases the waiters without running the action.
        /// </summary>
        public void Cancel()
        {
            Exception = new OperationCanceledException("同步已停止，操作取消");
            Finish();
        }

        public void Wait()
        {
            _done.WaitOne();
        }

        /// <summary>
        /// The callback is called once, with the exception or null, when the action has run.
        /// </summary>
        public void AsyncWait(Action<Exception> callback)
        {
            _callback = callback;
        }

        private void Finish()
        {
            if (Interlocked.Exchange(ref _finished, 1) == 1)
                return;
            _done.Set();
            _callback?.Invoke(Exception);
        }
    }
}
