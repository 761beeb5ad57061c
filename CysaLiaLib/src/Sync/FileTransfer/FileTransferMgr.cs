/*
 * Queues file uploads and downloads, and runs each queue from its own repeating manager thread, so
 * that only a configured number of transfers run at once. The one shared instance is created on
 * first access. Creating it empties the temp folders, reads the limits and creates the two
 * threads. Each thread pass copies its list under the list's lock and hands the copy to
 * HandleTasks. HandleTasks starts waiting tasks, retries failed ones after a delay, pauses any
 * surplus and removes dropped tasks. Event handlers attached when a task is added wake the
 * matching thread, remove completed tasks, and stop everything on a disk-full failure. Start must
 * be called before any scheduling happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CysaLiaLib.ThreadMgr;
using CysaLiaLib.Utility;
using CysaLiaLib.Common;
using System.IO;
using Microsoft.VisualBasic.FileIO;
using System.Collections.Concurrent;

namespace CysaLiaLib.Sync.FileTransfer
{
    /// <summary>
    /// 文件传输队列管理器
    /// </summary>
    internal class FileTransferMgr
    {
        /// <summary>
        /// 最大支持的下载任务数个数
        /// </summary>
        public const int CNS_MaxDownloadTasksCount = 2;
        /// <summary>
        /// 最大支持的上传任务数个数
        /// </summary>
        public const int CNS_MaxUploadTasksCount = 2;
        /// <summary>
        /// 默认文件传输重试间隔时间
        /// <remarks>毫秒</remarks>
        /// </summary>
        public const int CNS_FileTransferRetryTimeout = 1000;
        /// <summary>
        /// Static lock used only by Instance, so that two threads that both find _instance null
        /// cannot each build a manager.
        /// </summary>
        private static object ThrLock = new object();
        private static FileTransferMgr _instance = null;
        private object _thrLock = new object();
        /// <summary>
        /// Each task list is also its own lock object: every read or write of it in this class
        /// happens inside lock on that list, and readers work on copies taken under the lock.
        /// </summary>
        private List<IFileTransferTask> _uploadTaskList = new List<IFileTransferTask>();
        private List<IFileTransferTask> _downloadTaskList = new List<IFileTransferTask>();
        /// <summary>
        /// Created in Init and driven by Start, NotifyStop and RunNow; RunNow is used after every
        /// change so that scheduling reacts without waiting for the next repeat.
        /// </summary>
        private IThreadTask _uploadMgrThread = null;
        private IThreadTask _downloadMgrThread = null;

        /// <summary>
        /// Raised only from Task_OnFail, when ExceptionHelper finds a disk-full exception in the
        /// failing task's exception; exceptions thrown by subscribers are swallowed there.
        /// </summary>
        public event EventHandler<FileTransferTaskEventArgs> OnDiskFull;
        /// <summary>
        /// 删除任务事件
        /// </summary>
        public event EventHandler<FileTransferTaskEventArgs> OnRemoveTask;
        /// <summary>
        /// Raised after the task is in its list and its thread has been woken, outside the list
        /// lock; a duplicate add raises nothing.
        /// </summary>
        public event EventHandler<FileTransferTaskEventArgs> OnAddTask;
        /// <summary>
        /// 获取或者设置同时上传的任务个数
        /// </summary>
        public int UploadThreadsCount { get; set; }
        /// <summary>
        /// 获取或设置同时下载的任务个数
        /// </summary>
        public int DownloadThreadsCount { get; set; }
        /// <summary>
        /// 获取或设置文件传输重试时间
        /// <remarks>毫秒</remarks>
        /// </summary>
        public int FileTransferRetryTimeout { get; set; }


        /// <summary>
        /// Each list is counted under its own lock in turn, so the total is not one atomic
        /// snapshot; for example, 3 uploads and 1 download give 4.
        /// </summary>
        public int TasksCount
        {
            get
            {
                var count = 0;
                lock (_uploadTaskList)
                {
                    count += _uploadTaskList.Count;
                }
                lock (_downloadTaskList)
                {
                    count += _downloadTaskList.Count;
                }
                return count;
            }
        }

        /// <summary>
        /// The first access runs the private constructor, which clears the temp folders and creates
        /// both manager threads; those threads do not run until Start is called.
        /// </summary>
        public static FileTransferMgr Instance
        {
            get
            {
                //双重检查加锁
                if (_instance != null)
                {
                    //已经创建，返回保存的实例
                    return _instance;
                }
                lock (ThrLock)
                {
                    //临界区加锁，防止2个线程同时调用锁定，创建2个对象
                    if (_instance == null)
                    {
                        _instance = new FileTransferMgr();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// The temp folders are emptied before Init creates the threads, so no task queued here can
        /// already be writing into them.
        /// </summary>
        private FileTransferMgr()
        {
            ClearTempFile();
            Init();
        }

        /// <summary>
        /// 清空临时文件
        /// </summary>
        public static void ClearTempFile()
        {
            // DeleteAllContents removes each folder together with everything in it. Any exception,
            // such as a missing folder or a locked file, is swallowed, so a folder may end up only
            // partly cleared. CreateDirectory then makes sure both folders exist, and does nothing
            // for a folder that survived.
            try
            {
                FileSystem.DeleteDirectory(Common.PathHelper.TempDownloadPath, DeleteDirectoryOption.DeleteAllContents);
                FileSystem.DeleteDirectory(Common.PathHelper.TempUploadPath, DeleteDirectoryOption.DeleteAllContents);
            }
            catch { }
            //临时文件夹里有文件占用且无法删除，暂不处理
            // The paths are created once per process, so the emptied folders are made again here.
            Directory.CreateDirectory(Common.PathHelper.TempDownloadPath);
            Directory.CreateDirectory(Common.PathHelper.TempUploadPath);
        }

        private void Init()
        {
            // Each setting falls back to its constant when the app setting gives no value, so with
            // no MaxUploadTasksCount two uploads run at once. The properties stay settable and
            // HandleTasks reads them on every pass.
            UploadThreadsCount = UtilityHelper.GetAppSettingIntValue("MaxUploadTasksCount", CNS_MaxUploadTasksCount);
            DownloadThreadsCount = UtilityHelper.GetAppSettingIntValue("MaxDownloadTasksCount", CNS_MaxDownloadTasksCount);
            FileTransferRetryTimeout = UtilityHelper.GetAppSettingIntValue("FileTransferRetryTimeout", CNS_FileTransferRetryTimeout);
            // Both threads are created with 500 as the repeat argument and HandleUpload or
            // HandleDownload as the callback.
            _uploadMgrThread = ThreadManager.Instance.CreateThread("上传任务管理线程", ThreadTaskType.主动重复任务, 500, HandleUpload);
            _downloadMgrThread = ThreadManager.Instance.CreateThread("下载任务管理线程", ThreadTaskType.主动重复任务, 500, HandleDownload);
        }

        /// <summary>
        /// The list is chosen by TaskType: Down goes to the download list and every other type to
        /// the upload list. A null task gives false.
        /// </summary>
        public bool ContainsTask(IFileTransferTask task)
        {
            if (task == null)
            {
                return false;
            }
            if (task.TaskType == TransferTaskType.Down)
            {
                lock (_downloadTaskList)
                {
                     return _downloadTaskList.Contains(task);
                }
            }
            else
            {
                lock (_uploadTaskList)
                {
                    return _uploadTaskList.Contains(task);
                }
            }
        }

        /// <summary>
        /// The node lookups compare FileNode by object reference, so a different node object for
        /// the same file does not match.
        /// </summary>
        public bool ContainsDownloadTask(INEFSCloudFileNode node)
        {
            lock (_downloadTaskList)
            {
                return _downloadTaskList.Exists(p => p.FileNode == node);
            }
        }

        public bool ContainsUploadTask(INEFSLocalFileNode node)
        {
            lock (_uploadTaskList)
            {
                return _uploadTaskList.Exists(p => p.FileNode == node);
            }
        }

        /// <summary>
        /// Returns the first task whose FileNode is the same object as node, or null when there is
        /// none.
        /// </summary>
        public IFileTransferTask GetDownloadTask(INEFSCloudFileNode node)
        {
            lock (_downloadTaskList)
            {
                return _downloadTaskList.FirstOrDefault(p => p.FileNode == node);
            }
        }

        public IFileTransferTask GetUploadTask(INEFSLocalFileNode node)
        {
            lock (_uploadTaskList)
            {
                return _uploadTaskList.FirstOrDefault(p => p.FileNode == node);
            }
        }

        /// <summary>
        /// Returns a new list with downloads first, then uploads. Later queue changes do not affect
        /// it, but the task objects in it are the live ones.
        /// </summary>
        public IEnumerable<IFileTransferTask> GetAllTasks()
        {
            List<IFileTransferTask> list = new List<IFileTransferTask>();
            lock (_downloadTaskList)
            {
                foreach (var task in _downloadTaskList)
                {
                    list.Add(task);
                }
            }
            lock (_uploadTaskList)
            {
                foreach (var task in _uploadTaskList)
                {
                    list.Add(task);
                }
            }
            return list;
        }

        /// <summary>
        /// Adding a task already in the list returns without logging, subscribing or raising
        /// OnAddTask. The log line casts FileNode to INEFSLocalFileNode to read CloudId, so upload
        /// tasks are expected to carry a local file node. Handlers are attached inside the lock
        /// before the task is added, so no queued task is ever without them. RunNow comes after the
        /// lock is released.
        /// </summary>
        public void AddUploadTask(IFileTransferTask task)
        {
            lock (_uploadTaskList)
            {
                if (_uploadTaskList.Contains(task))
                {
                    return;
                }

                Log.GetDefaultLog().InfoFormat("[FileTransferMgr]添加上传任务，云端标识：{0}，本地路径：{1}，临时文件：{2}",
                    (task.FileNode as INEFSLocalFileNode).CloudId, task.FileNode.Path, task.TempFileName);

                task.OnComplete += Task_OnComplete;
                task.OnFail += Task_OnFail;
                task.OnPaused += Task_OnPaused;
                task.OnStarted += Task_OnStarted;
                task.OnStopped += Task_OnStopped;

                _uploadTaskList.Add(task);
            }
            _uploadMgrThread.RunNow();
            if (OnAddTask != null)
            {
                OnAddTask(this, new FileTransferTaskEventArgs(task));
            }
        }

        /// <summary>
        /// Same sequence as AddUploadTask, except that the log line reads the cloud node's Id.
        /// </summary>
        public void AddDownloadTask(IFileTransferTask task)
        {
            lock (_downloadTaskList)
            {
                if (_downloadTaskList.Contains(task))
                {
                    return;
                }

                Log.GetDefaultLog().InfoFormat("[FileTransferMgr]添加下载任务，云端标识：{0}，本地路径：{1}，临时文件：{2}",
                    task.FileNode.Id, task.FileNode.Path, task.TempFileName);

                task.OnComplete += Task_OnComplete;
                task.OnFail += Task_OnFail;
                task.OnPaused += Task_OnPaused;
                task.OnStarted += Task_OnStarted;
                task.OnStopped += Task_OnStopped;

                _downloadTaskList.Add(task);
            }
            _downloadMgrThread.RunNow();
            if (OnAddTask != null)
            {
                OnAddTask(this, new FileTransferTaskEventArgs(task));
            }
        }

        /// <summary>
        /// Only the caller that finds the task still in the list goes on, so concurrent or repeated
        /// removals stop and dispose a task once. Handlers are detached before Stop, so events
        /// raised while stopping no longer reach this manager. The task is disposed here and must
        /// not be queued again. RunNow lets the freed slot be filled at once.
        /// </summary>
        public void RemoveUploadTask(IFileTransferTask task)
        {
            lock (_uploadTaskList)
            {
                if (!_uploadTaskList.Contains(task))
                {
                    return;
                }

                Log.GetDefaultLog().InfoFormat("[FileTransferMgr]移除上传任务，云端标识：{0}，本地路径：{1}，临时文件：{2}",
                    (task.FileNode as INEFSLocalFileNode).CloudId, task.FileNode.Path, task.TempFileName);

                _uploadTaskList.Remove(task);
            }

            task.OnComplete -= Task_OnComplete;
            task.OnFail -= Task_OnFail;
            task.OnPaused -= Task_OnPaused;
            task.OnStarted -= Task_OnStarted;
            task.OnStopped -= Task_OnStopped;

            task.Stop();
            task.Dispose();

            _uploadMgrThread.RunNow();
            if (OnRemoveTask != null)
            {
                OnRemoveTask(this, new FileTransferTaskEventArgs(task));
            }
        }

        public void RemoveDownloadTask(IFileTransferTask task)
        {
            lock (_downloadTaskList)
            {
                if (!_downloadTaskList.Contains(task))
                {
                    return;
                }

                Log.GetDefaultLog().InfoFormat("[FileTransferMgr]移除下载任务，云端标识：{0}，本地路径：{1}，临时文件：{2}",
                    task.FileNode.Id, task.FileNode.Path, task.TempFileName);

                _downloadTaskList.Remove(task);
            }

            task.OnComplete -= Task_OnComplete;
            task.OnFail -= Task_OnFail;
            task.OnPaused -= Task_OnPaused;
            task.OnStarted -= Task_OnStarted;
            task.OnStopped -= Task_OnStopped;

            task.Stop();
            task.Dispose();

            _downloadMgrThread.RunNow();
            if (OnRemoveTask != null)
            {
                OnRemoveTask(this, new FileTransferTaskEventArgs(task));
            }
        }

        /// <summary>
        /// Finds the task under the lock but removes it after the lock is released, through the
        /// task overload, which checks membership again.
        /// </summary>
        private void RemoveUploadTask(INEFSLocalFileNode node)
        {
            IFileTransferTask task = null;
            lock (_uploadTaskList)
            {
                task = _uploadTaskList.Find(p => p.FileNode == node);
            }
            if (task != null)
            {
                RemoveUploadTask(task);
            }
        }

        private void RemoveDownloadTask(INEFSCloudFileNode node)
        {
            IFileTransferTask task = null;
            lock (_downloadTaskList)
            {
                task = _downloadTaskList.Find(p => p.FileNode == node);
            }
            if (task != null)
            {
                RemoveDownloadTask(task);
            }
        }

        /// <summary>
        /// With folder path D:\A, the tasks for D:\A\x.txt and D:\A\B\y.txt are removed, but the
        /// task for D:\AB\z.txt is not; nested files match at any depth.
        /// </summary>
        private void RemoveUploadTask(INEFSLocalFolderNode node)
        {
            List<IFileTransferTask> taskList = null;
            lock (_uploadTaskList)
            {
                // Prefix match on the folder path followed by a separator, so only tasks inside
                // the folder match, not those of a sibling whose name starts with its name.
                taskList = _uploadTaskList.Where(p => p.FileNode.Path.IndexOf(node.Path + Path.DirectorySeparatorChar) == 0).ToList();
            }
            if (taskList != null)
            {
                taskList.ForEach(task => RemoveUploadTask(task));
            }
        }

        /// <summary>
        /// Same prefix rule for downloads, applied to the cloud node paths and using the local
        /// DirectorySeparatorChar.
        /// </summary>
        private void RemoveDownloadTask(INEFSCloudFolderNode node)
        {
            List<IFileTransferTask> taskList = null;
            lock (_downloadTaskList)
            {
                taskList = _downloadTaskList.Where(p => p.FileNode.Path.IndexOf(node.Path + Path.DirectorySeparatorChar) == 0).ToList();
            }
            if (taskList != null)
            {
                taskList.ForEach(task => RemoveDownloadTask(task));
            }
        }
        /// <summary>
        /// Removes every transfer of a local node. For a file, these are its upload task and the
        /// download of the same cloud item, matched by CloudId. For a folder, these are its upload
        /// tasks by path prefix and the downloads of every file below it that has a CloudId. Node
        /// types other than file or folder are ignored.
        /// </summary>
        public void RemoveTask(INEFSLocalNode localNode)
        {
            if (localNode is INEFSLocalFileNode)
            {
                RemoveUploadTask((INEFSLocalFileNode)localNode);
                if (!string.IsNullOrEmpty(localNode.CloudId))
                {
                    IFileTransferTask task = null;
                    lock (_downloadTaskList)
                    {
                        // Downloads are matched by id rather than by node object, since the
                        // download list holds cloud nodes and localNode is a local one.
                        task = _downloadTaskList.Find(p => p.FileNode.Id == localNode.CloudId);
                    }
                    if (task != null)
                    {
                        RemoveDownloadTask(task);
                    }
                }
            }
            else if (localNode is INEFSLocalFolderNode)
            {
                RemoveUploadTask((INEFSLocalFolderNode)localNode);
                List<string> cloudIds = new List<string>();
                // The folder tree is walked breadth-first. Each folder's children are copied with
                // ToArray before iterating. For a folder holding a.txt with CloudId c1 and
                // sub\b.txt with no CloudId, only c1 is collected.
                var queue = new ConcurrentQueue<INEFSLocalFolderNode>();
                queue.Enqueue((INEFSLocalFolderNode)localNode);
                INEFSLocalFolderNode folder;
                while (queue.TryDequeue(out folder))
                {
                    foreach (var n in folder.ToArray())
                    {
                        if (n is INEFSLocalFileNode)
                        {
                            if (!string.IsNullOrEmpty(n.CloudId))
                            {
                                cloudIds.Add(n.CloudId);
                            }
                        }
                        else if (n is INEFSLocalFolderNode)
                        {
                            queue.Enqueue(n as INEFSLocalFolderNode);
                        }
                    }
                }

                List<IFileTransferTask> taskList = null;
                // With no collected ids, taskList stays null and no download is removed.
                if (cloudIds.Count > 0)
                {
                    lock (_downloadTaskList)
                    {
                        taskList = _downloadTaskList.Where(p => cloudIds.Contains(p.FileNode.Id)).ToList();
                    }
                }
                if (taskList != null)
                {
                    taskList.ForEach(task => RemoveDownloadTask(task));
                }
            }
        }

        /// <summary>
        /// Dispatches on the node's runtime type; other node types do nothing.
        /// </summary>
        public void RemoveUploadTask(INEFSLocalNode localNode)
        {
            if (localNode is INEFSLocalFileNode)
            {
                RemoveUploadTask((INEFSLocalFileNode)localNode);
            }
            else if (localNode is INEFSLocalFolderNode)
            {
                RemoveUploadTask((INEFSLocalFolderNode)localNode);
            }
        }

        /// <summary>
        /// Dispatches on the cloud node's runtime type; other node types do nothing.
        /// </summary>
        public void RemoveDownloadTask(INEFSCloudNode cloudNode)
        {
            if (cloudNode is INEFSCloudFileNode)
            {
                RemoveDownloadTask((INEFSCloudFileNode)cloudNode);
            }
            else if (cloudNode is INEFSCloudFolderNode)
            {
                RemoveDownloadTask((INEFSCloudFolderNode)cloudNode);
            }
        }

        /// <summary>
        /// Each list's tasks in state 失败 are reset under that list's lock before its thread starts.
        /// Start is also how transfers resume after Stop or after a disk-full failure, which both
        /// pause every task.
        /// </summary>
        public void Start()
        {
            Log.GetDefaultLog().InfoFormat("[FileTransferMgr]启动文件传输服务");
            //clear fail
            lock (_uploadTaskList)
            {
                _uploadTaskList.ForEach(p =>
                {
                    if (p.State == TransferState.失败)
                    {
                        p.Reset();
                    }
                });
            }
            _uploadMgrThread.Start(_uploadTaskList);
            lock (_downloadTaskList)
            {
                _downloadTaskList.ForEach(p =>
                {
                    if (p.State == TransferState.失败)
                    {
                        p.Reset();
                    }
                });
            }
            _downloadMgrThread.Start(_downloadTaskList);
        }

        /// <summary>
        /// The threads are told to stop before the tasks are paused. Tasks stay queued, and Start
        /// resumes them.
        /// </summary>
        public void Stop()
        {
            Log.GetDefaultLog().InfoFormat("[FileTransferMgr]停止文件传输服务");

            _uploadMgrThread.NotifyStop();
            _downloadMgrThread.NotifyStop();
            PauseAllTask();
        }

        /// <summary>
        /// 暂停所有任务
        /// <remarks>磁盘满时调用</remarks>
        /// </summary>
        private void PauseAllTask()
        {
            List<IFileTransferTask> taskList = null;
            lock (_uploadTaskList)
            {
                taskList = _uploadTaskList.ToList();
            }
            taskList.ForEach(p => p.Pause());

            lock (_downloadTaskList)
            {
                taskList = _downloadTaskList.ToList();
            }
            taskList.ForEach(p => p.Pause());
        }

        /// <summary>
        /// The sender is expected to be the task itself; its TaskType decides which manager thread
        /// is woken.
        /// </summary>
        private void Task_OnStarted(object sender, EventArgs e)
        {
            IFileTransferTask task = sender as IFileTransferTask;
            if (task.TaskType == TransferTaskType.Down)
            {
                _downloadMgrThread.RunNow();
            }
            else
            {
                _uploadMgrThread.RunNow();
            }
        }

        private void Task_OnPaused(object sender, EventArgs e)
        {
            IFileTransferTask task = sender as IFileTransferTask;
            if (task.TaskType == TransferTaskType.Down)
            {
                _downloadMgrThread.RunNow();
            }
            else
            {
                _uploadMgrThread.RunNow();
            }
        }

        /// <summary>
        /// A stopped task is handled like a paused one: its manager thread is woken to reuse the
        /// slot.
        /// </summary>
        private void Task_OnStopped(object sender, EventArgs e)
        {
            Task_OnPaused(sender, e);
        }

        /// <summary>
        /// A disk-full failure stops both manager threads, as Stop does, and pauses every upload
        /// and download, so the scheduler cannot restart them while each retry would fail the
        /// same way; Start resumes them. Other failures just wake the matching manager thread so
        /// the slot is reused.
        /// </summary>
        private void Task_OnFail(object sender, FileTransferTaskFailEventArgs e)
        {
            IFileTransferTask task = sender as IFileTransferTask;
            // Only the exception on the task is checked for a disk-full cause; e.Exception is what
            // OnDiskFull subscribers receive.
            bool diskFull = ExceptionHelper.GetDiskFullException(task.Exception) != null;
            if (diskFull)
            {
                _uploadMgrThread.NotifyStop();
                _downloadMgrThread.NotifyStop();
                PauseAllTask();
                if (OnDiskFull != null)
                {
                    try
                    {
                        OnDiskFull(this, new FileTransferTaskEventArgs(task, e.Exception));
                    }
                    catch { }
                }

            }
            else
            {
                if (task.TaskType == TransferTaskType.Down)
                {
                    _downloadMgrThread.RunNow();
                }
                else
                {
                    _uploadMgrThread.RunNow();
                }
            }
        }

        /// <summary>
        /// A completed task is removed at once. The removal detaches handlers, stops and disposes
        /// the task, wakes its thread and raises OnRemoveTask.
        /// </summary>
        private void Task_OnComplete(object sender, EventArgs e)
        {
            IFileTransferTask task = sender as IFileTransferTask;
            if (task.TaskType == TransferTaskType.Down)
            {
                RemoveDownloadTask(task);
            }
            else
            {
                RemoveUploadTask(task);
            }
        }

        /// <summary>
        /// The list is copied under the lock so that HandleTasks, which starts, pauses and removes
        /// tasks, runs without holding it. The state argument is not read. An empty list ends the
        /// pass.
        /// </summary>
        private void HandleDownload(object state)
        {
            IFileTransferTask[] taskList;
            lock (_downloadTaskList)
            {
                taskList = _downloadTaskList.ToArray();
            }
            if (taskList.Length < 1)
            {
                return;
            }
            HandleTasks(taskList, DownloadThreadsCount);
        }

        /// <summary>
        /// Same as HandleDownload, applied to the upload list and UploadThreadsCount.
        /// </summary>
        private void HandleUpload(object state)
        {
            IFileTransferTask[] taskList;
            lock (_uploadTaskList)
            {
                taskList = _uploadTaskList.ToArray();
            }
            if (taskList.Length < 1)
            {
                return;
            }
            HandleTasks(taskList, UploadThreadsCount);
        }

        /// <summary>
        /// Example with limit 2 and retry delay 1000: the tasks are A running, B failed 500 ms ago,
        /// C waiting and D waiting. runCount starts at 1. B is set aside, C is started, making 2,
        /// and the loop stops, so D waits and B is not retried. A limit of zero starts nothing.
        /// </summary>
        private void HandleTasks(IFileTransferTask[] tasks, int maxRunCount)
        {
            // Only tasks already in state 进行中 are counted here; tasks started during this pass are
            // added by incrementing runCount.
            var runCount = tasks.Count(p => p.State == TransferState.进行中);
            if (runCount < maxRunCount)
            {
                List<IFileTransferTask> failList = new List<IFileTransferTask>();
                for (int i = 0; i < tasks.Length; i++)
                {
                    // Only tasks whose node is not marked Deleted and that are neither running,
                    // complete nor removed are candidates; failed ones are held back so fresh tasks
                    // get slots before retries.
                    if (CheckNode(tasks[i].FileNode) && tasks[i].State != TransferState.进行中 && tasks[i].State != TransferState.完成 && tasks[i].State != TransferState.主动移除)
                    {
                        if (tasks[i].State == TransferState.失败)
                        {
                            failList.Add(tasks[i]);
                            continue;
                        }
                        tasks[i].Start();
                        runCount++;
                        if (runCount == maxRunCount)
                        {
                            break;
                        }
                    }
                }
                if (runCount < maxRunCount)
                {
                    for (int i = 0; i < failList.Count; i++)
                    {
                        // With a delay of 1000, a task that failed 400 ms ago is skipped on this
                        // pass and is started on the first pass at least 1000 ms after its failure
                        // that still has a free slot.
                        if ((DateTime.Now - failList[i].LastFailTime).TotalMilliseconds < FileTransferRetryTimeout)
                        {
                            continue;
                        }
                        failList[i].Start();
                        runCount++;
                        if (runCount == maxRunCount)
                        {
                            break;
                        }
                    }
                }
            }
            else if (runCount > maxRunCount)
            {
                // Reached when a limit is lowered while tasks run. For example, with 3 running
                // downloads and DownloadThreadsCount set to 1, the first two running tasks in list
                // order are paused.
                for (int i = 0; i < tasks.Length; i++)
                {
                    if (tasks[i].State == TransferState.进行中)
                    {
                        tasks[i].Pause();
                        runCount--;
                        if (runCount == maxRunCount)
                        {
                            break;
                        }
                    }
                }
            }

            // After scheduling, tasks in state 主动移除, with a null node or with a node flagged
            // Deleted are removed from the queue. The removal stops, disposes and reports each of
            // them; a task already removed elsewhere fails the membership check and is skipped.
            foreach (var task in tasks)
            {
                if (task.State == TransferState.主动移除 || !CheckNode(task.FileNode))
                {
                    if (task.TaskType == TransferTaskType.Down)
                    {
                        RemoveDownloadTask(task);
                    }
                    else
                    {
                        RemoveUploadTask(task);
                    }

                }
            }
        }

        /// <summary>
        /// A null node counts as not transferable; otherwise a node is transferable unless its
        /// OperationCode has the Deleted flag set.
        /// </summary>
        private bool CheckNode(INEFSFileNode node)
        {
            if (node == null)
            {
                return false;
            }
            return !node.OperationCode.HasFlag(OperationCode.Deleted);
        }

        /// <summary>
        /// Downloads report the cloud node's Length. Uploads read the local file's size from disk,
        /// and any failure, such as a missing or locked file, gives 0.
        /// </summary>
        private ulong GetTransferSize(IFileTransferTask task)
        {
            if (task.TaskType == TransferTaskType.Down)
            {
                return (ulong)task.FileNode.Length;
            }
            try
            {
                return (ulong)new FileInfo(task.FileNode.Path).Length;
            }
            catch
            {
                return 0;
            }
        }
    }
}
