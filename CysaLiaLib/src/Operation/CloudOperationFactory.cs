/*
 * Starts cloud-side operations on files, folders and projects and wraps each running task in an
 * operation object. Each public Create...Task method gets a Task from CloudFileOperator,
 * CloudFolderOperator or CloudProjectOperator, builds a ServerOperation or one of its rename,
 * delete or move subclasses around it through a private helper that passes the shared singleton,
 * and attaches a continuation that calls PopFromFactory when the task ends. The operation is
 * returned at once, so the caller may receive it while its task is still running.
 */
using System;
using System.Threading.Tasks;

using CysaLiaLib.RALRETOWatcher;
using CysaLiaLib.Operation;
using CysaLiaLib.Sync;
using CysaLiaLib.Entity;

using log4net;
using CysaLiaLib.Utility;
using System.Threading;

namespace CysaLiaLib.Operation
{
    /// <summary>
    /// 包含云端文件、文件夹和项目的rename、modify、delete、lock、unlock等操作
    /// </summary>
    class CloudOperationFactory
    {
        /// <summary>
        /// Created on the first read of Instance and never reset, so every operation built here is
        /// given the same factory object.
        /// </summary>
        private static CloudOperationFactory instance = null;

        static readonly object locker = new object();

        public static CloudOperationFactory Instance
        {
            get {
                //双重锁定
                if (instance == null)
                {
                    // The outer null check skips the lock once the instance exists; the inner
                    // check, made while holding locker, stops two threads that both saw null from
                    // each creating an instance.
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new CloudOperationFactory();
                        }
                    }
                }

                return instance;  
            }
        }

        /// <summary>
        /// Operations whose task has not finished yet.
        /// </summary>
        internal readonly System.Collections.Concurrent.ConcurrentDictionary<ServerOperation, byte> Operations = new System.Collections.Concurrent.ConcurrentDictionary<ServerOperation, byte>();

        static log4net.ILog log = Log.GetDefaultLog();
        static Semaphore semaForOperations = new Semaphore(1, 1);
        static IComponentFactory factory = CysaLiaLib.Entity.FactorySet.ComFactory;
        
        /// <summary>
        /// Builds the operation before attaching the continuation, so rename is already assigned
        /// when the continuation runs, even if the task has already finished and the continuation
        /// is scheduled at once.
        /// </summary>
        public static ServerRenameOperation CreateRenameFileTask(string oldPath, string newPath, INEFSLocalWatcher fsWatcher)
        {
            Task<string> renameFileTask = CloudFileOperator.Rename(oldPath, newPath, fsWatcher);
            var rename = createRenameOperation(oldPath, newPath, renameFileTask);
            // The continuation task returned here is discarded, so nothing waits for the pop to
            // complete.
            renameFileTask.ContinueWith(
                (t) => popOperationFromFactory(rename, t)
                );

            return rename;
        }

        /// <summary>
        /// Same pattern as the rename, but the result is returned only as ICloudOperation rather
        /// than as the concrete operation type.
        /// </summary>
        public static ICloudOperation CreateUnlockFileTask(string path, INEFSLocalWatcher fsWatcher)
        {
            Task t = CloudFileOperator.Unlock(path, fsWatcher);
            var unlockOperation = createUnlockResourceOperation(path, t);

            t.ContinueWith(
                (task) => popOperationFromFactory(unlockOperation, task));

            return unlockOperation;
        }

        public static ICloudOperation CreateLockFileTask(string path, INEFSLocalWatcher fsWatcher)
        {
            Task t = CloudFileOperator.Lock(path, fsWatcher);
            var lockOperation = createLockResourceOperation(path, t);

            t.ContinueWith(
                (task) => popOperationFromFactory(lockOperation, task));

            return lockOperation;
        }


        public static ServerRenameOperation CreateRenameFolderTask(string oldPath, string newPath, INEFSLocalWatcher fsWatcher)
        {
            Task<string> renameFolderTask = CloudFolderOperator.Rename(oldPath, newPath, fsWatcher);
            var rename = createRenameOperation(oldPath, newPath, renameFolderTask);
            renameFolderTask.ContinueWith
                ((t) => popOperationFromFactory(rename, t));
            
            return rename;
        }


        /// <summary>
        /// Both local times are passed unchanged to CloudFolderOperator.Download, and the operation
        /// is recorded with type Download.
        /// </summary>
        public static ICloudOperation CreateNewFolderTask(string targetPath, long localCreateTime, long localModifyTime, INEFSLocalWatcher fsWatcher)
        {
            Task downloadNewFolderTask = CloudFolderOperator.Download(targetPath, localCreateTime, localModifyTime, fsWatcher);
            var create = createDownloadOperation(targetPath, downloadNewFolderTask);
            // The lambda ignores its own parameter and captures downloadNewFolderTask, which is the
            // same task object.
            downloadNewFolderTask.ContinueWith
                ((t) => popOperationFromFactory(create, downloadNewFolderTask));

            return create;
        }


        public static ICloudOperation CreateDeleteFileTask(string localPath, INEFSLocalWatcher fsWatcher)
        {
            Task deleteFileTask = CloudFileOperator.DeleteFile(localPath, fsWatcher);
            var delete = createDeleteOperation(localPath, deleteFileTask);
            deleteFileTask.ContinueWith
                ((t) => popOperationFromFactory(delete, t));

            return delete;
        }


        public static ICloudOperation CreateDeleteFolderTask(string localPath, INEFSLocalWatcher fsWatcher)
        {
            Task deleteFolderTask = CloudFolderOperator.DeleteFolder(localPath, fsWatcher);
            var delete = createDeleteOperation(localPath, deleteFolderTask);
            deleteFolderTask.ContinueWith
                ((t) => popOperationFromFactory(delete, t));

            return delete;
        }


        public static ICloudOperation CreateMoveFileTask(string oldPath, string newPath, INEFSLocalWatcher fsWatcher)
        {
            Task moveFileTask = CloudFileOperator.Move(oldPath, newPath, fsWatcher);
            // The argument order here is (path, task, newPath), unlike the rename helper, which
            // takes both paths before the task.
            var move = createMoveOperation(oldPath, moveFileTask, newPath);

            moveFileTask.ContinueWith
                ((t) => popOperationFromFactory(move, t));

            return move;
        }


        public static ICloudOperation CreateMoveFolderTask(string oldPath, string newPath, INEFSLocalWatcher fsWatcher)
        {
            Task moveFolderTask = CloudFolderOperator.Move(oldPath, newPath, fsWatcher);
            var move = createMoveOperation(oldPath, moveFolderTask, newPath);

            moveFolderTask.ContinueWith
                ((t) => popOperationFromFactory(move, t));

            return move;
        }

        /// <summary>
        /// Neither path is passed in directly: the local tree's Path is recorded as the old path
        /// and the cloud tree's Path as the new one.
        /// </summary>
        public static ICloudOperation CreateRenameProjectTask(INEFSLocalTree localTree, INEFSCloudTree cloudTree)
        {
            Task renameProjectTask = CloudProjectOperator.Rename(localTree, cloudTree);
            var rename = createRenameOperation(localTree.Path, cloudTree.Path, renameProjectTask);
            renameProjectTask.ContinueWith
                ((t) => popOperationFromFactory(rename, t));

            return rename;
        }

        public static ICloudOperation CreateMoveProjectToNoSyncFolderTask(string projPath, INEFSLocalWatcher fsWatcher)
        {
            Task moveProjectTask = CloudProjectOperator.MoveToNoSync(projPath, fsWatcher);
            // This and the other two no-sync methods pass String.Empty as the new path because the
            // operation has no destination path.
            var move = createMoveOperation(projPath, moveProjectTask, String.Empty);

            moveProjectTask.ContinueWith
                ((t) => popOperationFromFactory(move, t));

            return move;
        }


        public static ICloudOperation CreateMoveFileToNoSyncTask(string path, INEFSLocalWatcher fsWatcher)
        {
            Task moveFileTask = CloudFileOperator.MoveToNoSync(path, fsWatcher);
            var move = createMoveOperation(path, moveFileTask, String.Empty);

            moveFileTask.ContinueWith
                ((t) => popOperationFromFactory(move, t));

            return move;
        }

        public static ICloudOperation CreateMoveFolderToNoSyncTask(string path, INEFSLocalWatcher fsWatcher)
        {
            Task moveFolderTask = CloudFolderOperator.MoveToNoSync(path, fsWatcher);
            var move = createMoveOperation(path, moveFolderTask,String.Empty);

            moveFolderTask.ContinueWith
                ((t) => popOperationFromFactory(move, t));

            return move;
        }

        /// <summary>
        /// Runs for every outcome of the task and only pops the operation from the factory; nothing
        /// is logged and success is not checked.
        /// </summary>
        private static void popOperationFromFactory(ServerOperation ope, Task t)
        {
          

            ope.PopFromFactory();
        }


        #region Create Instances


        /// <summary>
        /// Each helper fixes the OperationType and passes Instance, so the singleton is created, if
        /// needed, before the first operation is built.
        /// </summary>
        private static ServerOperation createDownloadOperation(string downloadPath, Task task)
        {
            return new ServerOperation(Instance, task, OperationType.Download, downloadPath);
        }


        private static ServerRenameOperation createRenameOperation(string oldPath, string newPath, Task task)
        {
            return new ServerRenameOperation(Instance, task, OperationType.Rename, oldPath, newPath);
        }

        private static ServerOperation createModifyOperation(string localPath, Task task)
        {
            return new ServerOperation(Instance, task, OperationType.Modify, localPath);
        }

        private static ServerDeleteOperation createDeleteOperation(string localPath, Task task)
        {
            return new ServerDeleteOperation(Instance, task, OperationType.Delete, localPath);
        }

        /// <summary>
        /// Returns a ServerMoveOperation typed as its base class; newPath defaults to an empty
        /// string when it is omitted.
        /// </summary>
        private static ServerOperation createMoveOperation(string localPath, Task task, string newPath = "", BIMObjectType objectType = Entity.BIMObjectType.Null)
        {
            return new ServerMoveOperation(Instance, task, OperationType.Move, localPath, newPath);
        }
        private static ServerOperation createLockResourceOperation(string localPath, Task task)
        {
            return new ServerOperation(Instance, task, OperationType.Lock, localPath);
        }

        private static ServerOperation createUnlockResourceOperation(string localPath, Task task)
        {
            return new ServerOperation(Instance, task, OperationType.Unlock, localPath);
        }


        /// <summary>
        /// Unlike the Create...Task methods, this takes a task the caller has already started and
        /// attaches no continuation, so it does not call PopFromFactory itself.
        /// </summary>
        public static ServerOperation CreateMoveToNoSyncOperation(string localPath, Task moveTask)
        {
            return new ServerMoveOperation(Instance, moveTask, OperationType.Move, localPath,string.Empty);
        }

        #endregion
    }
}
