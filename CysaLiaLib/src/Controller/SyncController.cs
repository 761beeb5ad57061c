using System;
using System.IO;
using System.Linq;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Entity;
using CysaLiaLib.Sync;
using CysaLiaLib.Sync.FileTransfer;
using CysaLiaLib.ThreadMgr;
using CysaLiaLib.Utility;

namespace CysaLiaLib.Controller
{
    /// <summary>
    /// 同步错误事件参数
    /// </summary>
    public class SyncErrorArgs : EventArgs
    {
        public ErrorType Type { get; set; }
    }

    /// <summary>
    /// The top of the sync engine: one controller per cloud project under the root, the file
    /// transfers, and the status the client shows.
    /// </summary>
    public class SyncController
    {
        private static readonly object _instanceLock = new object();
        private static SyncController _instance;

        private readonly object _lock = new object();
        private RALRETOSyncControllerManager _manager = new RALRETOSyncControllerManager();
        private IThreadTask _projectTask;
        private string _root;

        public static SyncController Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                            _instance = new SyncController();
                    }
                }
                return _instance;
            }
        }

        internal RALRETORootSyncController RootSync { get; private set; }

        public bool SyncRunning { get; private set; }

        /// <summary>
        /// True when every project finished its last pass with nothing left to do.
        /// </summary>
        public bool Synchronized
        {
            get { return Controllers.All(c => c.Synchronized); }
        }

        public DateTime LastSyncTime
        {
            get { return Controllers.Select(c => c.LastSyncTime).DefaultIfEmpty(DateTime.MinValue).Max(); }
        }

        public string[] AnalyzingFileList
        {
            get { return _manager.AnalyzingFileList; }
        }

        public event SyncingErrorEventHandler SyncError;

        public event SyncPausedEventHandler SyncStopped;

        public event SyncRecoveredEventHandler SyncRecovered;

        public event Action<RALRETOTreeEventArgs> LocalNodeChanged;

        public event Action<RALRETOTreeEventArgs> CloudNodeChanged;

        private SyncController()
        {
            ResourcesStatus.ResourcesStatus.Instance.Enable = true;
            _manager.SyncError += (sender, e) => OnSyncError(ErrorType.NOT_ENOUGH_SPACE_EXCEPTION);
            _manager.LocalNodeChanged += (sender, e) => LocalNodeChanged?.Invoke(e);
            _manager.CloudNodeChanged += (sender, e) => CloudNodeChanged?.Invoke(e);
            FileTransferMgr.Instance.OnDiskFull += (sender, e) => OnSyncError(ErrorType.NOT_ENOUGH_SPACE_EXCEPTION);
            FileTransferMgr.Instance.OnAddTask += (sender, e) => ResourcesStatus.ResourcesStatus.Instance.AddSyncingStatus(TaskPath(e.Task), this);
            FileTransferMgr.Instance.OnRemoveTask += (sender, e) => ResourcesStatus.ResourcesStatus.Instance.RemoveSyncingStatus(TaskPath(e.Task), this);
        }

        private System.Collections.Generic.IEnumerable<RALRETOSyncController> Controllers
        {
            get { return _manager.GetAllControllers().OfType<RALRETOSyncController>().ToArray(); }
        }

        /// <summary>
        /// Cloud and local nodes of a file share one path.
        /// </summary>
        private static string TaskPath(IFileTransferTask task)
        {
            return task == null || task.FileNode == null ? null : task.FileNode.Path;
        }

        internal void OnSyncError(ErrorType type)
        {
            SyncError?.Invoke(this, new SyncErrorArgs { Type = type });
        }

        /// <summary>
        /// First login: every project of the user is brought under the root.
        /// </summary>
        public void DownloadAllResources()
        {
            InitAllProjectsUpdate(GlobalResources.RootPath);
            RecoverSync();
        }

        /// <summary>
        /// Builds the engine for the root: one folder and one controller per cloud project.
        /// Controllers of another root are stopped and dropped first.
        /// </summary>
        public void InitAllProjectsUpdate(string root)
        {
            lock (_lock)
            {
                if (_root != root)
                {
                    foreach (var c in Controllers)
                    {
                        FileTransferMgr.Instance.RemoveTask(c.LocalTree);
                        _manager.RemoveControllerByID(c.LocalTree.Id);
                    }
                    if (RootSync != null)
                        RootSync.Dispose();
                    _root = root;
                    RootSync = new RALRETORootSyncController(root);
                }
                UpdateProjects();
            }
        }

        /// <summary>
        /// New projects get a folder and a controller; a project whose title changed has its
        /// folder renamed first, so the cloud tree can take the new name.
        /// </summary>
        private void UpdateProjects()
        {
            System.Collections.Generic.List<Project> projects;
            try
            {
                // Run off the caller's context: the client calls this on its UI thread, where
                // waiting on the request's continuation would never return.
                projects = System.Threading.Tasks.Task.Run(() => FactorySet.ComFactory.CreateSession().GetProjects(ProjectStatus.Normal)).Result;
            }
            catch (Exception ex)
            {
                // Read again by the next refresh.
                Log.GetDefaultLog().Error("[SyncController]获取项目列表失败", ex);
                return;
            }
            foreach (var project in projects)
            {
                try
                {
                    var controller = Controllers.FirstOrDefault(c => c.LocalTree.Id == project.prjId);
                    if (controller == null)
                    {
                        string path = Path.Combine(_root, project.prjTitle);
                        // Built before the folder is made, so its tree knows whether the folder was there.
                        controller = new RALRETOSyncController(path, project);
                        RootSync.LocalWatcher.DirectoryCreate(path, DateTime.MinValue, DateTime.MinValue);
                        IconOperation.ChangeFolderIcon(path, BIMObjectType.Project);
                        _manager.AddController(controller);
                        if (SyncRunning)
                            controller.Start();
                        continue;
                    }
                    if (controller.CloudTree.Name != project.prjTitle)
                    {
                        controller.CloudTree.Rename(project.prjTitle);
                        var operation = OperationFactory.GetOperation(Sync.OperationType.本地修改节点重命名, controller.LocalTree.FileWatcher, controller.LocalTree, controller.CloudTree);
                        operation.OnSuccess += (sender, e) => controller.LocalTree.Rename(project.prjTitle);
                        OperationFactory.RunOperation(operation);
                    }
                    controller.CloudTree.Update(project);
                }
                catch (Exception ex)
                {
                    Log.GetDefaultLog().Error(string.Format("[SyncController]项目同步初始化失败：{0}", project.prjTitle), ex);
                }
            }
        }

        public void RecoverSync()
        {
            bool recovered = false;
            lock (_lock)
            {
                if (SyncRunning)
                    return;
                if (RootSync == null || _root != GlobalResources.RootPath)
                    InitAllProjectsUpdate(GlobalResources.RootPath);
                SyncRunning = true;
                recovered = true;
                _manager.Start();
                // Controllers added after the manager started are started here.
                foreach (var c in Controllers.Where(c => !c.Running))
                    c.Start();
                // Transfers start after the controllers: a finished download waits for a pass.
                FileTransferMgr.Instance.Start();
                _projectTask = ThreadManager.Instance.CreateThread("项目更新线程，" + Guid.NewGuid(), ThreadTaskType.主动重复任务, 30000, RefreshProjects);
                _projectTask.Start(null);
            }
            if (recovered)
                SyncRecovered?.Invoke();
        }

        private void RefreshProjects(object state)
        {
            if (!SyncRunning || _projectTask == null || _projectTask.Count == 0)
                return;
            lock (_lock)
            {
                if (SyncRunning)
                    UpdateProjects();
            }
        }

        /// <summary>
        /// Returns at once: transfers are paused, not waited for.
        /// </summary>
        public void StopSync()
        {
            lock (_lock)
            {
                if (!SyncRunning)
                    return;
                FileTransferMgr.Instance.Stop();
                _manager.Stop();
                foreach (var c in Controllers)
                    c.Stop();
                if (_projectTask != null)
                    _projectTask.NotifyStop();
                _projectTask = null;
                SyncRunning = false;
            }
            SyncStopped?.Invoke();
        }
    }
}
