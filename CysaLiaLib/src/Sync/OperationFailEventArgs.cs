using System;
using CysaLiaLib.Connection.BIM;

namespace CysaLiaLib.Sync
{
    /// <summary>
    /// Describes one failed file operation: the node, the server's response code and, when one was
    /// thrown, the exception. All three are set only in the constructor.
    /// </summary>
    internal class OperationFailEventArgs : EventArgs
    {
        /// <summary>
        /// 操作的节点
        /// </summary>
        public INEFSNode Node { get; private set; }
        /// <summary>
        /// 错误编号
        /// </summary>
        public BIMResponseCode Reason { get; private set; }

        /// <summary>
        /// 异常信息
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// 操作失败使用的事件
        /// </summary>
        /// <param name="node"></param>
        /// <param name="reason"></param>
        public OperationFailEventArgs(INEFSNode node, BIMResponseCode reason) : this(node, reason, null)
        {
        }

        /// <summary>
        /// 操作失败使用的事件
        /// </summary>
        /// <param name="node"></param>
        /// <param name="reason"></param>
        /// <param name="exception">异常信息</param>
        public OperationFailEventArgs(INEFSNode node, BIMResponseCode reason, Exception exception)
        {
            // Exception stays null when only a response code is known.
            this.Node = node;
            this.Reason = reason;
            this.Exception = exception;
        }
    }
}
