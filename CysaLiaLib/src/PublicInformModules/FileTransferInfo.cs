/*
 * Gives callers a read-only view of one file upload or download. The abstract FileTransferInfo
 * sets the public surface: type, path, progress, state and error. DetailFileTransferInfo backs it
 * with an IFileTransferTask and forwards each property read to that task when the property is
 * read. The values therefore track the task as it runs; they are not a snapshot taken at
 * construction.
 */
using CysaLiaLib.Sync.FileTransfer;
using System;
using Utility;

namespace CysaLiaLib.PublicInformModules
{
    /// <summary>
    /// 处理文件传输信息
    /// </summary>
    public abstract class FileTransferInfo
    {
        #region 属性

        /// <summary>
        /// 文件传输类型
        /// </summary>
        public abstract TransferOperationType TransferType { get; }

        /// <summary>
        /// 文件路径
        /// </summary>
        public abstract string FilePath { get; }

        /// <summary>
        /// 文件传输进度
        /// </summary>
        public abstract double Progress { get; }

        /// <summary>
        /// 文件传输状态
        /// </summary>
        public abstract TransferState Status { get; }

        /// <summary>
        /// 上传或下载文件发生的异常
        /// </summary>
        public abstract Exception Exception { get; }

        #endregion
    }

    /// <summary>
    /// 详细文件传输任务信息
    /// </summary>
    class DetailFileTransferInfo : FileTransferInfo
    {
        /// <summary>
        /// 文件传输任务
        /// </summary>
        private IFileTransferTask fileTransfer;

        /// <summary>
        /// 文件传输类型
        /// </summary>
        public override TransferOperationType TransferType
        {
            get { return fileTransfer.TransferType; }
        }

        /// <summary>
        /// 文件路径
        /// </summary>
        public override string FilePath
        {
            // The path comes from the task's FileNode, not from the task itself, so it follows
            // whatever node the task holds at the moment of the read.
            get { return fileTransfer.FileNode.Path; }
        }

        /// <summary>
        /// 文件传输进度
        /// </summary>
        public override double Progress
        {
            get { return fileTransfer.Progress; }
        }

        /// <summary>
        /// 文件传输状态
        /// </summary>
        public override TransferState Status
        {
            get { return fileTransfer.State; }
        }

        /// <summary>
        /// 上传或下载文件发生的异常
        /// </summary>
        public override Exception Exception
        {
            get
            {
                // The null check means the helper is called only when the task has an exception;
                // with no error the property returns null.
                if (fileTransfer.Exception != null)
                {
                    // Callers get back whatever CommonFunction.FindMostInnerException produces
                    // from the task's exception, not the exception as the task stored it.
                    return CommonFunction.FindMostInnerException(fileTransfer.Exception);
                }
                return null;
            }   
        }

        /// <summary>
        /// 初始化文件传输信息
        /// </summary>
        /// <param name="transfer">文件传输任务</param>
        public DetailFileTransferInfo(IFileTransferTask transfer)
        {
            // Only the reference is kept. Every getter above dereferences it on each access, so
            // the task must stay valid for as long as this object is used.
            fileTransfer = transfer;
        }
    }
}
