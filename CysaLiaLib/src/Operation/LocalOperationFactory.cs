/*
 * Turns local changes into server requests. Each Create method fills a request parameter at once
 * and wraps the session call in a lambda, held by a LocalOperation or LocalUploadOperation. A new
 * session is created from the shared component factory each time the lambda runs, not when the
 * operation is built. Run calls the lambda through Call and blocks on its task; a failure is kept
 * for LogError and rethrown. Subclasses override Call to keep the server's answer, as
 * LocalUploadOperation does with the returned resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Entity;

namespace CysaLiaLib.Operation
{
    /// <summary>
    /// Builds the operations that send a local change to the server. Nothing is sent until Run,
    /// which blocks until the server has answered and throws when it refused.
    /// </summary>
    static class LocalOperationFactory
    {
        /// <summary>
        /// Set once, when the class is first used; all operations built here share it.
        /// </summary>
        static IComponentFactory factory = CysaLiaLib.Entity.FactorySet.ComFactory;

        /// <summary>
        /// The project root is known to the server as an empty parent id.
        /// </summary>
        private static string ParentId(string prjId, string parentCloudId)
        {
            // For example, null, "" or the project id itself all give ""; any other id passes
            // through unchanged.
            return string.IsNullOrEmpty(parentCloudId) || parentCloudId == prjId ? string.Empty : parentCloudId;
        }

        public static LocalUploadOperation CreateUploadNewFileTask(string path, string prjId, string parentCloudId, long size, string nosName,
            long ctimeTicks, long mtimeTicks, bool directUpload, string md5)
        {
            // A new file is an update with no cloud id and version 0. The empty id makes
            // CreateUpdateFileTask tag it UploadNew and send resId as "".
            return CreateUpdateFileTask(path, string.Empty, 0, prjId, parentCloudId, size, nosName, ctimeTicks, mtimeTicks, directUpload, md5);
        }

        public static LocalUploadOperation CreateUploadNewFolderTask(string path, string parentCloudId, string prjId, long ctimeTicks, long mtimeTicks)
        {
            var parameter = new CreateFolderParameter
            {
                prjId = prjId,
                pResId = ParentId(prjId, parentCloudId),
                resName = Path.GetFileName(path),
                resType = ResourceType.Folder,
                localCreateTs = ctimeTicks,
                localModifyTs = mtimeTicks,
            };
            // The operation's Path is the local path. It is used in log lines and when removing
            // the syncing icon status.
            return new LocalUploadOperation(OperationType.UploadNew, path, () => factory.CreateSession().CreateFolder(parameter));
        }

        public static GetUploadTokenOperation CreateGetUploadTokenTask(string cloudId, string path, string prjId, string parentCloudId)
        {
            // Here pResId is sent as given, without the ParentId mapping used by the other
            // requests. The md5 and size are filled in when GetUploadTokenOperation.Call runs,
            // from the file then on disk.
            return new GetUploadTokenOperation(path, (md5, size) => factory.CreateSession().GetNOSFileToken(new UploadChecksumParameter
            {
                prjId = prjId,
                pResId = parentCloudId,
                resId = cloudId ?? string.Empty,
                resName = Path.GetFileName(path),
                md5 = md5,
                size = size,
            }));
        }

        public static LocalUploadOperation CreateUpdateFileTask(string path, string cloudId, long version, string prjId, string parentCloudId, long size,
            string nosName, long ctimeTicks, long mtimeTicks, bool directUpload, string md5)
        {
            var parameter = new UpdateFileParameter
            {
                prjId = prjId,
                pResId = ParentId(prjId, parentCloudId),
                resId = cloudId ?? string.Empty,
                resName = Path.GetFileName(path),
                version = version,
                nosName = nosName,
                md5 = md5,
                size = size,
                localCreateTs = ctimeTicks,
                localModifyTs = mtimeTicks,
                directUpload = directUpload,
            };
            // A null or empty cloudId marks a first upload (UploadNew); otherwise the operation is
            // an Update of that resource at the given version.
            return new LocalUploadOperation(string.IsNullOrEmpty(cloudId) ? OperationType.UploadNew : OperationType.Update, path,
                () => factory.CreateSession().UpdateFile(parameter));
        }

        public static ILocalOperation CreateDeleteFileTask(string prjId, string resId, string parentId, string path)
        {
            // Files and folders are deleted by the same request.
            return CreateDeleteTask(prjId, resId, path);
        }

        public static ILocalOperation CreateDeleteFolderTask(string prjId, string resId, string parentId, string path)
        {
            return CreateDeleteTask(prjId, resId, path);
        }

        private static ILocalOperation CreateDeleteTask(string prjId, string resId, string path)
        {
            // A single id is sent, as a one-element list.
            var parameter = new MultiResourceParameter { prjId = prjId, ResIdList = new List<string> { resId } };
            return new LocalOperation(OperationType.Delete, path, () => factory.CreateSession().DeleteResource(parameter));
        }

        public static ILocalOperation CreateRenameFileTask(string prjId, string resId, string newName, string oldPath, string newPath)
        {
            return CreateRenameTask(prjId, resId, newName, oldPath, newPath);
        }

        public static ILocalOperation CreateRenameFolderTask(string prjId, string resId, string newName, string oldPath, string newPath)
        {
            return CreateRenameTask(prjId, resId, newName, oldPath, newPath);
        }

        private static ILocalOperation CreateRenameTask(string prjId, string resId, string newName, string oldPath, string newPath)
        {
            var parameter = new RenameParameter { prjId = prjId, resId = resId, resName = newName };
            // Path holds both paths joined by " -> ", and that joined string is what the log lines
            // print.
            return new LocalOperation(OperationType.Rename, oldPath + " -> " + newPath, () => factory.CreateSession().RenameResource(parameter));
        }

        public static ILocalOperation CreateMoveFileTask(string prjId, string resId, string oldParentId, string newParentId, string oldPath, string newPath)
        {
            return CreateMoveTask(prjId, resId, newParentId, oldPath, newPath);
        }

        public static ILocalOperation CreateMoveFolderTask(string prjId, string resId, string oldParentId, string newParentId, string oldPath, string newPath)
        {
            return CreateMoveTask(prjId, resId, newParentId, oldPath, newPath);
        }

        private static ILocalOperation CreateMoveTask(string prjId, string resId, string newParentId, string oldPath, string newPath)
        {
            // Moving into the project root sends an empty parent id, as ParentId maps it.
            var parameter = new MoveParameter { prjId = prjId, pResId = ParentId(prjId, newParentId), ResIdList = new List<string> { resId } };
            return new LocalOperation(OperationType.Move, oldPath + " -> " + newPath, () => factory.CreateSession().MoveResource(parameter));
        }

        public static ILocalOperation CreateLockFileTask(string prjId, string resId, string path)
        {
            var parameter = new ResourceParameter { prjId = prjId, resId = resId };
            // Lock and unlock share LockResource; the bool chooses which one happens.
            return new LocalOperation(OperationType.Lock, path, () => factory.CreateSession().LockResource(parameter, true));
        }

        public static ILocalOperation CreateUnLockFileTask(string prjId, string resId, string path)
        {
            var parameter = new ResourceParameter { prjId = prjId, resId = resId };
            return new LocalOperation(OperationType.Unlock, path, () => factory.CreateSession().LockResource(parameter, false));
        }
    }

    /// <summary>
    /// One server call; Run starts it, waits for the answer and rethrows what it threw.
    /// </summary>
    class LocalOperation : ILocalOperation
    {
        private readonly Func<Task> _call;
        /// <summary>
        /// Set only when Call throws, and printed by LogError. It stays null if Run succeeded or
        /// never ran.
        /// </summary>
        private Exception _exception;

        public OperationType Type { get; set; }

        public string Path { get; private set; }

        public LocalOperation(OperationType type, string path, Func<Task> call)
        {
            Type = type;
            Path = path;
            _call = call;
        }

        /// <summary>
        /// Runs on the caller's thread. The exception is recorded, then rethrown with its original
        /// stack.
        /// </summary>
        public void Run()
        {
            try
            {
                Call();
            }
            catch (Exception ex)
            {
                _exception = ex;
                throw;
            }
        }

        protected virtual void Call()
        {
            // Blocks until the server call ends. GetResult rethrows the task's own exception
            // rather than an AggregateException.
            _call().GetAwaiter().GetResult();
        }

        public void RemoveIconStatus()
        {
            // Drops the syncing status that ResourcesStatus holds for Path under this operation.
            CysaLiaLib.ResourcesStatus.ResourcesStatus.Instance.RemoveSyncingStatus(Path, this);
        }

        public void Log()
        {
            CysaLiaLib.Utility.Log.GetDefaultLog().InfoFormat("[{0}]{1}：{2}", GetType().Name, Type, Path);
        }

        public void LogError()
        {
            // Prints _exception, so this only has content after Run has failed.
            CysaLiaLib.Utility.Log.GetDefaultLog().ErrorFormat("[{0}]{1}失败：{2}，{3}", GetType().Name, Type, Path, _exception);
        }
    }
}
