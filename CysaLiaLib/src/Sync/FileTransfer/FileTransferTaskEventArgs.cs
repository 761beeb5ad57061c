using System;

namespace CysaLiaLib.Sync.FileTransfer
{
    /// <summary>
    /// 文件传输任务事件参数
    /// </summary>
    internal class FileTransferTaskEventArgs : EventArgs
    {
        /// <summary>
        /// 传输任务
        /// </summary>
        public IFileTransferTask Task { get; private set; }

        /// <summary>
        /// 异常类
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// 文件传输任务事件参数
        /// </summary>
        /// <param name="task">传输任务</param>
        public FileTransferTaskEventArgs(IFileTransferTask task)
            : this(task, null)
        { }

        /// <summary>
        /// 文件传输任务事件参数
        /// </summary>
        /// <param name="task">传输任务</param>
        /// <param name="exception">异常</param>
        public FileTransferTaskEventArgs(IFileTransferTask task, Exception exception)
        {
            // Both values are set only here, and the private setters keep them unchanged for every
            // listener receiving this event.
            Task = task;
            // Stays null when built through the one-argument constructor, meaning the state change
            // carried no error.
            Exception = exception;
        }
    }

    /// <summary>
    /// 文件传输任务失败事件参数
    /// </summary>
    internal class FileTransferTaskFailEventArgs : FileTransferTaskEventArgs
    {
        public FileTransferTaskFailEventArgs(IFileTransferTask task, Exception exception)
            : base(task, exception)
        { }
    }
}
