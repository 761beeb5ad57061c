/*
 * Uploads one local file. It copies the file to a uniquely named temp path and hashes and measures
 * the copy. It then asks the server for an object-store token and sends the copy unless the token
 * marks the upload as direct. Finally it records the transfer details on the node and registers
 * the file as new or as a new version. Each server step runs through RunOperation, which turns
 * OnFail into an exception, and the task checks context.NeedStop between steps and returns early
 * when it is set.
 */
using CysaLiaLib.Common;
using CysaLiaLib.Connection.BIM;
using System;
using System.IO;

namespace CysaLiaLib.Sync.FileTransfer
{
    /// <summary>
    /// 文件上传业务逻辑：把本地文件的副本传到对象存储，再在云端登记为新文件或新版本
    /// </summary>
    internal class FileUploadTask : FileTransferTaskBase
    {
        public override TransferTaskType TaskType
        {
            get { return TransferTaskType.Up; }
        }

        public new RALRETOLocalFileNode FileNode
        {
            get { return base.FileNode as RALRETOLocalFileNode; }
        }

        /// <summary>
        /// 云端登记后返回的资源信息
        /// </summary>
        public Resource ResInfo { get; private set; }

        public FileUploadTask(RALRETOLocalFileNode fileNode, TransferOperationType transferType)
            : base(fileNode, transferType)
        {
            // The temp name is a new GUID plus the source file's extension, so a.dwg becomes
            // {guid}.dwg under TempUploadPath and two tasks do not share a copy.
            this.TempFileName = Path.Combine(Common.PathHelper.TempUploadPath, Guid.NewGuid().ToString() + new FileInfo(fileNode.Name).Extension);
        }

        /// <summary>
        /// The bytes sent are those of a copy, so a file saved again meanwhile cannot mix two
        /// versions; the MD5 and size registered are the copy's.
        /// </summary>
        protected override void RunInternal(RunContext context)
        {
            if (context.NeedStop)
                return;

            RALRETOLocalFileNode node = FileNode;
            try
            {
                File.Copy(node.Path, TempFileName, true);
            }
            catch (Exception ex)
            {
                // A disk-full error during the copy is rethrown as an IOException with its own
                // message; any other error is rethrown unchanged.
                if (ExceptionHelper.GetDiskFullException(ex) != null)
                    throw new IOException("磁盘空间已满", ex);
                throw;
            }
            MD5 = UtilityHelper.GetFileMD5(TempFileName);
            long size = new FileInfo(TempFileName).Length;

            if (context.NeedStop)
                return;

            NOSFileToken token = (NOSFileToken)RunOperation(OperationFactory.GetOperation(OperationType.获取NOSToken, node.Tree.FileWatcher, node));
            // Only the string "true", in any case, counts as direct; null or any other value means
            // the copy is sent with NosHttpUploadFile.
            bool directUpload = string.Equals(token.directUpload, "true", StringComparison.OrdinalIgnoreCase);
            if (!directUpload)
            {
                IFileTransfer fileTransfer = this.FileTransfer = new NosHttpUploadFile(CysaLiaLib.Utility.Log.GetUrl(), token.Object, token.token, TempFileName);
                using (fileTransfer)
                {
                    fileTransfer.Transfer();
                }
            }

            if (context.NeedStop)
                return;

            // These fields are written only after the bytes are sent and before registration, so a
            // return on NeedStop above leaves the node's transfer fields as they were.
            node.NOSName = token.Object;
            node.TransferSize = size;
            node.DirectUpload = directUpload;
            node.TransferVersion = node.Version;
            node.MD5 = MD5;

            ISyncOperation register = TransferType == TransferOperationType.UploadNew
                ? OperationFactory.GetOperation(OperationType.云端新建节点, node.Tree.FileWatcher, node, node.Parent.CloudNode)
                : OperationFactory.GetOperation(OperationType.云端文件更新, node.Tree.FileWatcher, node);
            ResInfo = (Resource)RunOperation(register);
            LogInfo("文件上传完成，本地路径：{0}，MD5-SIZE：{1}-{2}，云端标识：{3}", node.Path, MD5, size, ResInfo == null ? null : ResInfo.resId);
        }

        /// <summary>
        /// Runs the operation and returns its success tag; a failure is thrown as an
        /// AggregateException, so that a server refusal ends the task as Run decides.
        /// </summary>
        private static object RunOperation(ISyncOperation operation)
        {
            object tag = null;
            Exception exception = null;
            // The handlers capture into locals, so the result is read only after Run has raised
            // its event; an operation that raises neither returns a null tag.
            operation.OnSuccess += (s, e) => tag = e.Tag;
            operation.OnFail += (s, e) => exception = e.Exception ?? new Exception(e.Reason.ToString());
            operation.Run();
            if (exception != null)
                throw new AggregateException(exception);
            return tag;
        }
    }
}
