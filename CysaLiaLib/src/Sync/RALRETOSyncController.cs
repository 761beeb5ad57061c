/*
 * Drives repeated sync passes for one folder. Start raises CreateTree until both trees report
 * Created, links the local root to the cloud root, then starts a repeating thread task that calls
 * SyncOnce every AutoSyncInterval milliseconds. SyncOnce raises Synchronize unless the controller
 * is stopped or a tree is between BeginUpdate and EndUpdate. Stop cancels the token and stops the
 * task, and the last EndUpdate wakes a pass at once. Start and Stop share _lock, and each Start
 * makes a new token because Stop cancels the previous one.
 */
using System;
using System.Threading;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.RALRETOWatcher;
using CysaLiaLib.ThreadMgr;
using CysaLiaLib.Utility;

namespace CysaLiaLib.Sync
{
    /// <summary>
    /// Syncs one project folder: builds its local tree and its cloud tree, loads them on Start and
    /// then raises Synchronize on its own thread every AutoSyncInterval milliseconds.
    /// </summary>
    internal class RALRETOSyncController : INEFSSyncController
    {
        private readonly object _lock = new object();
        private CancellationTokenSource _cancel = new CancellationTokenSource();
        private IThreadTask _syncTask;
        private int _updateCount;
        private string _analyzingFile;

        public bool Created { get; private set; }

        public bool Running { get; private set; }

        public bool IncrementalMode { get; private set; }

        public virtual bool DbEnabled
        {
            get { return true; }
        }

        public string AnalyzingFile
        {
            get { return _analyzingFile; }
        }

        /// <summary>
        /// True when the last synchronize pass left nothing to do.
        /// </summary>
        public bool Synchronized { get; private set; }

        public DateTime LastSyncTime { get; private set; }

        public int AutoSyncInterval { get; set; }

        public int DelaySyncInterval { get; set; }

        public Project ProjectInfo { get; private set; }

        public RALRETOLocalTree LocalTree { get; protected set; }

        public RALRETOCloudTree CloudTree { get; protected set; }

        INEFSLocalTree INEFSSyncController.LocalTree
        {
            get { return LocalTree; }
        }

        INEFSCloudTree INEFSSyncController.CloudTree
        {
            get { return CloudTree; }
        }

        public event EventHandler<CancelSyncEventArgs> CreateTree;

        public event EventHandler<EventArgs> CreatedChanged;

        public event EventHandler<CancelSyncEventArgs> Synchronize;

        public event EventHandler<SyncEventArgs> OnStarted;

        public event EventHandler<SyncEventArgs> OnStopped;

#pragma warning disable 67
        public event EventHandler<SyncErrorEventArgs> OnSyncError;
#pragma warning restore 67

        public event EventHandler<FileAnalyzingEventArgs> FileAnalyzing;

        public event EventHandler<FileAnalyzingEventArgs> FileAnalyzed;

        /// <summary>
        /// The local tree is built first, so it is the first to load; the cloud tree reads it.
        /// </summary>
        public RALRETOSyncController(string projectPath, Project project)
            : this(project)
        {
            LocalTree = new RALRETOLocalTree(this, RALRETODirectoryInfo.Create(projectPath));
            CloudTree = new RALRETOCloudTree(this, projectPath, project);
        }

        protected RALRETOSyncController(Project project)
        {
            ProjectInfo = project;
            // AutoSyncInterval is read only when Start creates the thread, so a change takes
            // effect at the next Start.
            AutoSyncInterval = 3000;
            DelaySyncInterval = 500;
        }

        public void Start()
        {
            lock (_lock)
            {
                if (Running)
                    return;
                // A fresh source is needed on each Start because the one cancelled by the last
                // Stop stays cancelled.
                _cancel = new CancellationTokenSource();
                if (!Created)
                {
                    var e = new CancelSyncEventArgs(_cancel.Token);
                    try
                    {
                        CreateTree?.Invoke(this, e);
                    }
                    catch (Exception ex)
                    {
                        // Not created: the next Start builds the trees again.
                        Log.GetDefaultLog().Error(string.Format("[{0}][{1}]创建同步树失败", GetType().Name, LocalTree.Name), ex);
                        return;
                    }
                    // The handlers share this token; if it was cancelled while they ran, the
                    // controller stays neither created nor running.
                    if (e.Token.IsCancellationRequested)
                        return;
                    // Linking the roots lets every top-level item find its parent on the other side.
                    if (CloudTree != null)
                    {
                        LocalTree.CloudId = CloudTree.Id;
                        LocalTree.LinkCloudNodes();
                    }
                    // Both trees must report Created; with no cloud tree, as for the root
                    // controller, the local tree alone decides.
                    Created = LocalTree.Created && (CloudTree == null || CloudTree.Created);
                    // Raised whether creation succeeded or not, so listeners can read Created
                    // either way.
                    CreatedChanged?.Invoke(this, EventArgs.Empty);
                    if (!Created)
                        return;
                }
                Running = true;
                _syncTask = ThreadManager.Instance.CreateThread(string.Format("同步线程，Name：{0}，{1}", LocalTree.Name, Guid.NewGuid()),
                    ThreadTaskType.主动重复任务, AutoSyncInterval, SyncOnce);
                // SyncOnce reads its state as a CancellationToken and checks it on each pass to
                // notice a Stop.
                _syncTask.Start(_cancel.Token);
            }
            // Reached only once the thread has started, and raised outside the lock so handlers
            // don't hold up other Start or Stop callers.
            OnStarted?.Invoke(this, new SyncEventArgs());
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (!Running)
                    return;
                Running = false;
                // Cancelling before stopping the task lets a pass that is already running see the
                // token and drop its result.
                _cancel.Cancel();
                _syncTask.NotifyStop();
                // With the task cleared, RunNow does nothing until the next Start.
                _syncTask = null;
            }
            OnStopped?.Invoke(this, new SyncEventArgs());
        }

        /// <summary>
        /// Wakes the synchronize thread for a pass now.
        /// </summary>
        public void RunNow()
        {
            // Copied to a local so a concurrent Stop clearing the field can't null it between the
            // check and the call.
            var task = _syncTask;
            if (task != null)
                task.RunNow();
        }

        /// <summary>
        /// No pass starts while a tree is between BeginUpdate and EndUpdate; the last EndUpdate
        /// asks for one.
        /// </summary>
        public void BeginUpdate(INEFSTree tree)
        {
            Interlocked.Increment(ref _updateCount);
        }

        public void EndUpdate(INEFSTree tree)
        {
            // Counts nest across trees: two BeginUpdate calls give 2, the first EndUpdate gives 1
            // and waits, and the second gives 0 and runs a pass.
            if (Interlocked.Decrement(ref _updateCount) == 0)
                RunNow();
        }

        private void SyncOnce(object state)
        {
            var token = (CancellationToken)state;
            // A pass is skipped, not queued, while an update is open; the RunNow in the last
            // EndUpdate makes up for it.
            if (token.IsCancellationRequested || !Created || _updateCount > 0)
                return;
            // Handlers start from Synchronized true and set it false when work remains.
            var e = new CancelSyncEventArgs(token) { Synchronized = true };
            try
            {
                Synchronize?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                e.Synchronized = false;
                Log.GetDefaultLog().Error(string.Format("[{0}][{1}]同步失败", GetType().Name, LocalTree.Name), ex);
            }
            // After a Stop the result is dropped, so Synchronized and LastSyncTime keep the values
            // from the last finished pass.
            if (token.IsCancellationRequested)
                return;
            Synchronized = e.Synchronized;
            if (Synchronized)
                LastSyncTime = DateTime.Now;
        }

        public void OnFileAnalyzing(string fileName)
        {
            _analyzingFile = fileName;
            FileAnalyzing?.Invoke(this, new FileAnalyzingEventArgs(fileName));
        }

        public void OnFileAnalyzed(string fileName)
        {
            // Cleared only when the finished file is the one being shown: with A analyzed and then
            // B, A finishing leaves AnalyzingFile at B.
            if (_analyzingFile == fileName)
                _analyzingFile = null;
            FileAnalyzed?.Invoke(this, new FileAnalyzingEventArgs(fileName));
        }

        public void Dispose()
        {
            // Stop comes first so no pass runs on disposed trees; CloudTree is null for the root
            // controller.
            Stop();
            if (CloudTree != null)
                CloudTree.Dispose();
            LocalTree.Dispose();
        }
    }
}
