using System;

namespace CysaLiaLib.Sync
{
    /// <summary>
    /// Carries no data; raised where only the fact of an event matters.
    /// </summary>
    class SyncEventArgs : EventArgs
    {
    }
    /// <summary>
    /// Reports a sync failure; Exception stays null when the two-argument constructor is used.
    /// </summary>
    class SyncErrorEventArgs : EventArgs
    {
        public Exception Exception{ get; private set; }
        public SyncError SyncError { get; private set; }
        /// <summary>
        /// True when the synchronizer was shut down because of this error, false when it keeps
        /// running.
        /// </summary>
        public bool Stopped { get; private set; }

        /// <summary>
        /// 同步错误事件参数
        /// </summary>
        /// <param name="syncError">错误类型</param>
        /// <param name="stopped">同步器是否被关闭</param>
        public SyncErrorEventArgs(SyncError syncError,bool stopped):this(syncError,stopped,null)
        {
        }
        /// <summary>
        /// 同步错误事件参数
        /// </summary>
        /// <param name="syncError">错误类型</param>
        /// <param name="stopped">同步器是否被关闭</param>
        /// <param name="exception">错误信息</param>
        public SyncErrorEventArgs(SyncError syncError, bool stopped, Exception exception)
        {
            SyncError = syncError;
            Stopped = stopped;
            Exception = exception;
        }
    }
    /// <summary>
    /// Reports a change in whether the tree is fully synchronized.
    /// </summary>
    class SynchronizedChangedEventArgs : EventArgs
    {
        /// <summary>
        /// 同步完成事件参数
        /// </summary>
        /// <param name="synchronized">同步是否完成</param>
        public SynchronizedChangedEventArgs(bool synchronized)
        {
            Synchronized = synchronized;
        }

        /// <summary>
        /// 同步是否完成
        /// </summary>
        public bool Synchronized { get; private set; }
    }

    /// <summary>
    /// Arguments of a create or synchronize pass: the token that stops it, and whether every tree
    /// has finished its work (each tree clears it when it has not).
    /// </summary>
    internal class CancelSyncEventArgs : EventArgs
    {
        public CancelSyncEventArgs(System.Threading.CancellationToken token)
        {
            Token = token;
        }

        public System.Threading.CancellationToken Token { get; private set; }

        public bool Synchronized { get; set; }
    }

    /// <summary>
    /// Names the file a tree is analysing.
    /// </summary>
    internal class FileAnalyzingEventArgs : EventArgs
    {
        public FileAnalyzingEventArgs(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }
    }
}
