/*
 * Keeps an in-memory tree of one project's cloud resources and reconciles it with the local tree.
 * On the controller's CreateTree event the tree is rebuilt from stored database rows, and only
 * then are the cloud listener and a repeating event thread started. Listener notifications are
 * queued and handled on that thread, which then fetches the server's resource list, marks nodes
 * Created, Moved, Renamed, Modified or Deleted, and compares each changed node. On the
 * controller's Synchronize event, queued cross-thread actions run first, then a breadth-first pass
 * compares every node with its linked local node and performs local moves, renames, deletes,
 * downloads, locks and unlocks through operation objects. Four concurrent dictionaries index nodes
 * by id, path, linked local id and MD5; the OnNode… methods keep them in step with the tree and
 * persist each change.
 */
namespace CysaLiaLib.Sync
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using CysaLiaLib.Common;
    using CysaLiaLib.Connection.BIM;
    using CysaLiaLib.Db;
    using CysaLiaLib.RALRETOWatcher;
    using CysaLiaLib.PublicInformModules;
    using CysaLiaLib.Sync.FileTransfer;
    using CysaLiaLib.ThreadMgr;
    using CysaLiaLib.Utility;

    [DbUpdate(TableType.CloudProject)]
    internal class RALRETOCloudTree : RALRETOCloudFolderNode, INEFSCloudTree
    {
        /// <summary>
        /// Source of localized failure messages, looked up by key when a FailedMoveOperationInfo is
        /// recorded for a move or rename that cannot be applied locally.
        /// </summary>
        private System.Resources.ResourceManager _rm = new System.Resources.ResourceManager("CysaLiaLib.Properties.Resource", System.Reflection.Assembly.GetExecutingAssembly());

        #region 私有字段
        /// <summary>
        /// 云端监听连接回话，监听节点信息
        /// </summary>
        private INEFSCloudListener _cloudListener;

        /// <summary>
        /// Index from cloud resource id to node, with the tree itself under its own id. IsChild
        /// treats membership here as belonging to this tree, and CheckDeleteNodeInternal compares
        /// it against the server list.
        /// </summary>
        private ConcurrentDictionary<string, INEFSCloudNode> _idDic = new ConcurrentDictionary<string, INEFSCloudNode>();
        /// <summary>
        /// Index from MD5 to the file nodes that carry it. AddMD5 creates a list on first use and
        /// RemoveMD5 drops the key when its list empties, so a key is not left mapping to an empty
        /// list.
        /// </summary>
        private ConcurrentDictionary<string, List<INEFSCloudFileNode>> _md5Dic = new ConcurrentDictionary<string, List<INEFSCloudFileNode>>();
        /// <summary>
        /// Index from linked local node id to cloud node. OnNodeAdded and OnSetLocalNode throw
        /// rather than link a second cloud node to the same local id.
        /// </summary>
        private ConcurrentDictionary<string, INEFSCloudNode> _localIdDic = new ConcurrentDictionary<string, INEFSCloudNode>();
        /// <summary>
        /// Index from full cloud path to node. OnNodePathChanged moves the entry on every path
        /// change, so a lookup by the current path finds the node.
        /// </summary>
        private ConcurrentDictionary<string, INEFSCloudNode> _pathDic = new ConcurrentDictionary<string, INEFSCloudNode>();
        /// <summary>
        /// Repeating worker that runs HandleEvent every AutoSyncInterval. It is created in the
        /// constructor, started only by a successful CreateInternal, woken early by listener
        /// notifications and told to stop in Dispose.
        /// </summary>
        private IThreadTask _handleEventTask;
        /// <summary>
        /// Set when the root's NodeAdded event has been raised by Create, so it is raised once;
        /// Dispose raises the matching NodeRemoved only while this is set.
        /// </summary>
        private bool _callTreeRootNodeAddedEvent = false;
        private BIMDatabaseHelper _dbHelper;
        #endregion

        #region 私有属性
        /// <summary>
        /// Listener events waiting for HandleEvent. Producers are listener callbacks; the single
        /// consumer is the event thread.
        /// </summary>
        private ConcurrentQueue<INEFSCloudWatcherEvent> _eventQueue = new ConcurrentQueue<INEFSCloudWatcherEvent>();
        /// <summary>
        /// Actions from other threads that must run on the synchronize thread. HandleInvoke drains
        /// it; Dispose cancels what is left so waiting callers are not left blocked.
        /// </summary>
        private ConcurrentQueue<SyncInvokeAction> _syncInvoke = new ConcurrentQueue<SyncInvokeAction>();
        /// <summary>
        /// Time of the last compare or pending-work scan. Compare uses it to rescan the id index
        /// for unfinished operations at most once per AutoSyncInterval while NeedCompare is false.
        /// </summary>
        private DateTime _lastCompareTime = DateTime.MinValue;
        /// <summary>
        /// Created lazily from the factory on first access, so a tree that never touches the
        /// database holds no helper; Dispose releases it only if it was created.
        /// </summary>
        private BIMDatabaseHelper DbHelper
        {
            get
            {
                if (this._dbHelper == null)
                    this._dbHelper = Entity.FactorySet.ComFactory.CreateDBHelper();
                return _dbHelper;
            }
        }
        /// <summary>
        /// Resource-list version passed by ref to each fetch. It starts at "0" and is replaced with
        /// the version returned by the session only after a fetch that reported changes has been
        /// applied.
        /// </summary>
        private string _sourceVersion = "0";
        #endregion

        #region 公开属性
        string INEFSTree.Id => Id;
        string INEFSCloudTree.Id => Id;
        /// <summary>
        /// Reached through the controller rather than stored, so it reflects whatever local tree
        /// the controller currently holds; CheckDeleteNodeInternal checks it for null and for
        /// Created before use.
        /// </summary>
        public RALRETOLocalTree LocalTree => Controller.LocalTree;
        INEFSLocalTree INEFSCloudTree.LocalTree => LocalTree;
        /// <summary>
        /// True only while Create is running CreateInternal; reset in a finally so an exception
        /// does not leave it set.
        /// </summary>
        public bool Creating { get; private set; } = false;
        public bool Created { get; protected internal set; }
        public bool Updating { get; private set; }
        /// <summary>
        /// Set when an update or compare left work undone. Compare runs a full traversal while it
        /// is true and clears it only after a pass that completed everything.
        /// </summary>
        protected internal bool NeedCompare { get; set; }
        public override bool Visible => true;
        /// <summary>
        /// Only a Hoster or Admin may create folders, upload or download at the project root;
        /// deleting, renaming and moving the root out are never allowed, whatever the role.
        /// </summary>
        public override bool AllowCreateFolder => ProjectRole == ProjectRole.Hoster || ProjectRole == ProjectRole.Admin;
        public override bool AllowDelete => false;
        public override bool AllowDownload => ProjectRole == ProjectRole.Hoster || ProjectRole == ProjectRole.Admin;
        /// <summary>
        /// Moving something into the root needs both rights, since a move-in can bring folders and
        /// files at once.
        /// </summary>
        public override bool AllowMoveIn => AllowCreateFolder && AllowUpload;
        public override bool AllowMoveOut => false;
        public override bool AllowRename => false;
        public override bool AllowUpload => ProjectRole == ProjectRole.Hoster || ProjectRole == ProjectRole.Admin;
        public Project ProjectInfo { get; private set; }
        public ProjectRole ProjectRole { get; private set; }

        [DbColumn("hosterName")]
        public string HosterName
        {
            get
            {
                // Reads the author's real name from the project data and falls back to an empty
                // string when the project has no author.
                if (this.ProjectInfo.author != null)
                {
                    return this.ProjectInfo.author.trueName;
                }

                return string.Empty;
            }
        }

        public RALRETOSyncController Controller { get; private set; }
        INEFSSyncController INEFSTree.Controller => Controller;

        public event EventHandler<RALRETOTreeEventArgs> NodeChanged;
        #endregion
        #region 构造
        /// <summary>
        /// Wires the tree to the controller's CreateTree and Synchronize events and to
        /// transfer-task removal, registers the root in the indexes and prepares the listener and
        /// the event thread without starting either; Dispose removes these subscriptions.
        /// </summary>
        public RALRETOCloudTree(RALRETOSyncController controller, string rootPath, Project projectInfo)
            : base(null, GetSResourceFromProject(projectInfo))
        {
            this.Created = false;
            this.NeedCompare = true;
            // Tree must point at this object before OnNodeAdded runs, because OnNodeAdded throws
            // for a node whose Tree is another object.
            this.Tree = this;
            this.Controller = controller;
            this.Controller.CreateTree += ControllerCreateTree;
            this.Controller.Synchronize += ControllerSynchronize;
            this.ProjectInfo = projectInfo;
            this.ProjectRole = ConvertProjectRoleToResRole(projectInfo.memberInfo.roleCd);
            // Path and Name are set before the root is registered, so the path index holds the
            // root under its real path; the name is the last segment of rootPath.
            this.Path = rootPath;
            this.Name = System.IO.Path.GetFileName(rootPath);

            // Registers the root in the id and path indexes and raises its NodeAdded event; with
            // no children yet, nothing else is added.
            this.OnNodeAdded(this);
            FileTransferMgr.Instance.OnRemoveTask += FileTransferMgr_OnRemoveTask;

            //启动监控会话
            this._cloudListener = new RALRETOCloudListener();
            this._cloudListener.Notified += CloudListener_Notified;
            // The thread description includes the tree id, name and hash code to tell trees apart;
            // its period is the controller's AutoSyncInterval.
            this._handleEventTask = ThreadManager.Instance.CreateThread(string.Format("本地监控事件处理线程，Id：{0}，Name：{1}，Hash：{2}", this.Id, this.Name, this.GetHashCode()), ThreadTaskType.主动重复任务, this.Controller.AutoSyncInterval, this.HandleEvent);
        }

        /// <summary>
        /// Builds the root resource from project data: the project id becomes the resource id,
        /// creation and modification times become UTC ticks, the parent id is empty, the type is
        /// Folder and roleCd is 65535 for a Hoster or Admin, otherwise 0.
        /// </summary>
        public static SResource GetSResourceFromProject(Project info)
        {
            var roleCd = ConvertProjectRoleToResRole(info.memberInfo.roleCd);
            return new SResource()
            {
                resId = info.prjId,
                antispamStatus = ResourceAntiSpamStatus.Pass,
                localCreateTs = info.createTs.ToUniversalTime().Ticks,
                localModifyTs = info.modifyTs.ToUniversalTime().Ticks,
                pResId = string.Empty,
                resName = info.prjTitle,
                resType = ResourceType.Folder,
                roleCd = (roleCd == ProjectRole.Hoster || roleCd == ProjectRole.Admin) ? 65535 : 0
            };
        }

        /// <summary>
        /// Refreshes the root from new project data. The base node is updated from the rebuilt
        /// resource first, then ProjectInfo and ProjectRole are replaced, so role-based Allow…
        /// properties change after the node data.
        /// </summary>
        public void Update(Project project)
        {
            base.Update(GetSResourceFromProject(project));
            this.ProjectInfo = project;
            this.ProjectRole = ConvertProjectRoleToResRole(project.memberInfo.roleCd);
        }

        /// <summary>
        /// Maps the member's role code to a ProjectRole; the codes 1 and 2 give Hoster, and any
        /// other code gives Normal.
        /// </summary>
        private static ProjectRole ConvertProjectRoleToResRole(int projectRoleCd)
        {
            if (projectRoleCd == 1)
                return ProjectRole.Hoster;
            if (projectRoleCd == 2)
                return ProjectRole.Hoster;
            return ProjectRole.Normal;
        }
        #endregion

        #region 事件
        /// <summary>
        /// Handler for the controller's CreateTree event; Create does nothing once the controller
        /// reports itself created.
        /// </summary>
        private void ControllerCreateTree(object sender, CancelSyncEventArgs e)
        {
            this.Create(e);
        }

        /// <summary>
        /// Handler for the controller's Synchronize event. Queued cross-thread actions run before
        /// the compare pass, so their tree changes are seen by it.
        /// </summary>
        private void ControllerSynchronize(object sender, CancelSyncEventArgs e)
        {
            this.HandleInvoke(e);
            this.Compare(e);
        }
        #endregion

        #region 内部操作
        /// <summary>
        /// Runs queued actions in FIFO order on the calling thread. Cancellation is checked after
        /// each action, so a cancelled sync leaves the remaining actions queued for the next call
        /// instead of dropping them.
        /// </summary>
        private void HandleInvoke(CancelSyncEventArgs e)
        {
            SyncInvokeAction action;
            while (this._syncInvoke.TryDequeue(out action))
            {
                action.Invoke();
                if (e.Token.IsCancellationRequested)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Runs an action on the synchronize thread and makes the caller wait for it. RunNow wakes
        /// the controller so the wait does not last a whole sync interval; an exception thrown by
        /// the action is rethrown on the caller's thread.
        /// </summary>
        private void InvokeToSync(Action action)
        {
            var invokeAction = new SyncInvokeAction(action);
            this._syncInvoke.Enqueue(invokeAction);
            this.Controller.RunNow();
            invokeAction.Wait();
            if (invokeAction.Exception != null)
            {
                throw invokeAction.Exception;
            }
        }

        /// <summary>
        /// Queues an action for the synchronize thread without waiting; the callback is given any
        /// exception the action raised.
        /// </summary>
        private void InvokeToAsync(Action action, Action<Exception> callback)
        {
            var invokeAction = new SyncInvokeAction(action);
            // AsyncWait is set up before the action is enqueued, so the callback is attached
            // before the synchronize thread can dequeue it.
            invokeAction.AsyncWait(callback);
            this._syncInvoke.Enqueue(invokeAction);
            this.Controller.RunNow();
        }
        #endregion

        #region 创建树
        /// <summary>
        /// Builds the tree only while the controller is not yet created. Created is cleared first
        /// and set from the result, so a cancelled or thrown load leaves it false; Creating is
        /// always reset.
        /// </summary>
        private void Create(CancelSyncEventArgs e)
        {
            if (!this.Controller.Created)
            {
                this.Created = false;
                this.Creating = true;
                try
                {
                    // The root's NodeAdded event is raised once over the tree's life even if
                    // Create runs several times after cancellations.
                    if (!this._callTreeRootNodeAddedEvent)
                    {
                        this._callTreeRootNodeAddedEvent = true;
                        this.CallEventHandler(NodeChangedEventType.NodeAdded, this);
                    }
                    this.Created = this.CreateInternal(e);
                }
                finally
                {
                    this.Creating = false;
                }
            }
        }

        /// <summary>
        /// Loads all stored rows for the project, builds nodes from them, and only then starts the
        /// listener and the event thread. Cancellation checked between steps returns false, leaving
        /// both stopped so a later Create starts over.
        /// </summary>
        private bool CreateInternal(CancelSyncEventArgs e)
        {
            if (e.Token.IsCancellationRequested)
            {
                return false;
            }

            // Reads rows by the tree's id, which is the project id set by GetSResourceFromProject.
            var all = this.GetAllCloudResourcesOfProject(this.Id);
            if (e.Token.IsCancellationRequested)
            {
                return false;
            }

            this.CreateInternal(all, e);

            if (e.Token.IsCancellationRequested)
            {
                return false;
            }

            // Started last, so listener events are only queued once the stored nodes are in the
            // indexes.
            this._cloudListener.Start();
            this._handleEventTask.Start(null);
            return true;
        }
        /// <summary>
        /// Reads the project's stored resource rows through the database helper; being protected
        /// virtual, a derived tree may supply rows from elsewhere.
        /// </summary>
        protected virtual List<CloudResourceInfo> GetAllCloudResourcesOfProject(string projID)
        {
            return this.DbHelper.GetAllCloudResourcesOfProject(projID);
        }

        /// <summary>
        /// Filters listener notifications. Project-level and membership events are ignored here;
        /// other events for this project are copied into a new event object, queued, and the event
        /// thread is woken at once instead of waiting for its interval.
        /// </summary>
        private void CloudListener_Notified(object sender, CloudEventInfo e)
        {
            //修改了项目基本信息，并获取
            if (e.Attach.eventType == RALRETOWatcher.EventType.PROJECT_MODIFY_NAME ||
            e.Attach.eventType == RALRETOWatcher.EventType.MEMBER_INVITE_JOIN_PROJECT ||
            e.Attach.eventType == RALRETOWatcher.EventType.MEMBER_QUIT_PROJECT ||
            e.Attach.eventType == RALRETOWatcher.EventType.MEMBER_REMOVE ||
            e.Attach.eventType == RALRETOWatcher.EventType.PROJECT_CREATE ||
            e.Attach.eventType == RALRETOWatcher.EventType.PROJECT_DELETE ||
            e.Attach.eventType == RALRETOWatcher.EventType.PROJECT_ARCHIVE ||
            e.Attach.eventType == RALRETOWatcher.EventType.PROJECT_ACTIVE
            )
            {
                // These project and membership events are not turned into tree events by this
                // class.
                return;
            }

            // Notifications for other projects are dropped; each tree only handles its own project
            // id.
            if (e.Attach.prjId == this.Id)
            {
                this.LogInfo("收到通知：{0}", e);
                this._eventQueue.Enqueue(new RALRETOCloudWatcherEvent(this, new CloudEventInfo(e.Feature, e.Attach)));
                this._handleEventTask.RunNow();
            }
        }

        /// <summary>
        /// Event-thread body. It does nothing until the controller is created; otherwise it handles
        /// all queued events and then refreshes the whole tree from the server, inside a
        /// BeginUpdate/EndUpdate pair on the controller that is closed even if an exception
        /// escapes.
        /// </summary>
        private void HandleEvent(object obj)
        {
            if (!this.Controller.Created)
            {
                return;
            }
            try
            {
                // Becomes true if any event's Deal reports a change.
                var needUpdate = false;
                this.Controller.BeginUpdate(this);
                INEFSCloudWatcherEvent innerObj = null;
                // The head event is peeked, dealt with, then dequeued in a finally, so an event
                // whose Deal throws is logged and removed instead of being retried forever.
                while (this._eventQueue.TryPeek(out innerObj))
                {
                    try
                    {
                        if (innerObj.Deal())
                        {
                            needUpdate = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.LogException(ex, "事件处理失败");
                    }
                    finally
                    {
                        this._eventQueue.TryDequeue(out innerObj);
                    }
                }

                var needCompare = false;
                // After changes the thread pauses for DelaySyncInterval to let further state
                // updates arrive; Update then runs only if Pause returns false and no stop was
                // requested. With no changes from events, Update runs on every call.
                if (needUpdate)
                {
                    //检查是否已经收完网络过来的状态更新
                    needCompare = !this._handleEventTask.Pause(this.Controller.DelaySyncInterval) && !this._handleEventTask.NeedStop;
                }
                else
                {
                    needCompare = true;
                }

                // Update fetches the full server list and applies it; failures there set
                // NeedCompare rather than escaping.
                if (needCompare)
                {
                    this.Update();
                }
            }
            finally
            {
                this.Controller.EndUpdate(this);
            }
        }

        /// <summary>
        /// Rebuilds nodes from stored rows inside one database transaction that is always ended
        /// with true, even after cancellation or an exception. Rows that are filtered, orphaned or
        /// clash by name are deleted from the database instead of loaded.
        /// </summary>
        private void CreateInternal(List<CloudResourceInfo> resList, CancelSyncEventArgs e)
        {
            try
            {
                this.DbHelper.BeginTransaction();
                // Sorting by path puts each folder before its contents: a path such as "p" sorts
                // before "p" followed by a separator and a child name, so when the child row is
                // reached its parent is already indexed.
                foreach (var resInfo in resList.OrderBy(resInfo => resInfo.path).ToArray())
                {
                    try
                    {
                        // Every file row is reported as analyzing here and as analyzed in the
                        // finally, which also runs on continue and break, so the two calls always
                        // pair up.
                        if (resInfo.type == (int)NodeType.File)
                            this.Controller.OnFileAnalyzing(resInfo.path);
                        // Cancellation stops the loop; rows already added stay in the tree and the
                        // transaction is still ended.
                        if (e.Token.IsCancellationRequested)
                        {
                            break;
                        }

                        // Files the filter rejects are removed from storage so they are not
                        // reloaded next time.
                        if (resInfo.type == (int)NodeType.File && FileFilter.Instance.ShallFilter(resInfo.path))
                        {
                            this.LogInfo("出现需要过滤的节点，删除之，父标识：{0}，标识：{1}，名称：{2}", resInfo.parentId, resInfo.id, resInfo.name);
                            this.DbHelper.DeleteCloudResourceByID(resInfo.id);
                            continue;
                        }

                        // A missing parent means its row was absent, filtered or itself rejected,
                        // because valid parents were added earlier in path order; the orphan row
                        // is deleted.
                        if (!this.GetNodeById(resInfo.parentId, out INEFSCloudFolderNode parent))
                        {
                            this.LogError("找不到父节点，删除之，父标识：{0}，标识：{1}，名称：{2}", resInfo.parentId, resInfo.id, resInfo.name);
                            this.DbHelper.DeleteCloudResourceByID(resInfo.id);
                            continue;
                        }

                        // A second row with the same name in one folder would break name lookups,
                        // so only the first in path order is kept.
                        if (parent.GetNodeByName<INEFSCloudNode>(resInfo.name) != null)
                        {
                            this.LogError("存在同目录同名节点，删除之，父标识：{0}，标识：{1}，名称：{2}", resInfo.parentId, resInfo.id, resInfo.name);
                            this.DbHelper.DeleteCloudResourceByID(resInfo.id);
                            continue;
                        }

                        INEFSCloudNode node;
                        // File rows become file nodes and other rows folder nodes; both take the
                        // stored operation code and local link, so pending work from a previous
                        // run is restored and compared later.
                        if (resInfo.type == (int)NodeType.File)
                        {
                            node = new RALRETOCloudFileNode(this, GetSResource(resInfo));
                            node.BeginUpdate();
                            try
                            {
                                // The numeric flag stored in the row is cast back to OperationCode
                                // unchanged.
                                node.OperationCode = (OperationCode)resInfo.operationFlag;
                                node.LocalId = resInfo.localID;
                                parent.Add(node);
                            }
                            finally
                            {
                                node.EndUpdate(false);
                            }
                        }
                        else
                        {
                            node = new RALRETOCloudFolderNode(this, GetSResource(resInfo));
                            node.BeginUpdate();
                            try
                            {
                                node.OperationCode = (OperationCode)resInfo.operationFlag;
                                node.LocalId = resInfo.localID;
                                parent.Add(node);
                            }
                            finally
                            {
                                node.EndUpdate(false);
                            }
                        }
                    }
                    finally
                    {
                        if (resInfo.type == (int)NodeType.File)
                            this.Controller.OnFileAnalyzed(resInfo.path);
                    }
                }
            }
            finally
            {
                // Commits the deletions and any writes made while nodes were added, whatever
                // happened in the loop.
                this.DbHelper.EndTransaction(true);
            }
        }

        /// <summary>
        /// Converts a stored row into the server resource shape. A non-empty lock holder yields one
        /// lock entry whose platform is "PC" when a lock MAC is stored and "WEB" when it is empty;
        /// otherwise the lock list is empty, never null.
        /// </summary>
        public static SResource GetSResource(CloudResourceInfo resInfo)
        {
            var result = new SResource()
            {
                antispamStatus = (CysaLiaLib.Connection.BIM.ResourceAntiSpamStatus)resInfo.antiSpamStatus,
                localCreateTs = resInfo.ctime,
                localModifyTs = resInfo.mtime,
                md5 = resInfo.MD5,
                pResId = resInfo.parentId,
                resId = resInfo.id,
                resName = resInfo.name,
                resType = (CysaLiaLib.Connection.BIM.ResourceType)resInfo.type,
                roleCd = resInfo.authority,
                version = (int)resInfo.version,
                size = resInfo.size
            };
            if (!string.IsNullOrEmpty(resInfo.lockMan))
            {
                result.lockedOperators = new List<OperatorInfo>()
                {
                    new OperatorInfo(){ userId = resInfo.lockMan, macAddr = resInfo.lockMac, platform = string.IsNullOrEmpty(resInfo.lockMac) ? "WEB" : "PC" }
                };
            }
            else
            {
                result.lockedOperators = new List<OperatorInfo>();
            }

            return result;
        }
        #endregion

        #region 更新
        /// <summary>
        /// Re-entry guard: a second caller while an update runs returns at once. A false result or
        /// an exception sets NeedCompare, so the next Synchronize event does a full compare to
        /// finish the work.
        /// </summary>
        protected internal void Update()
        {
            if (!this.Updating)
            {
                this.Updating = true;
                try
                {
                    if (!this.UpdateInternal(this.Id))
                    {
                        this.NeedCompare = true;
                    }
                }
                catch (Exception ex)
                {
                    this.NeedCompare = true;
                    this.LogError("云端树更新失败：{0}", ex);
                }
                finally
                {
                    this.Updating = false;
                }
            }
        }

        /// <summary>
        /// Fetches the project's resource list through a new session. version goes in as the last
        /// known version and comes back as the server's; a false return is treated by
        /// UpdateInternal as "no change".
        /// </summary>
        protected virtual bool GetSResources(string prjId, out List<SResource> resList, ref string version)
        {
            var session = Entity.FactorySet.ComFactory.CreateSession();
            return session.GetSResources(this.ProjectInfo.prjId, out resList, ref version);
        }

        /// <summary>
        /// 更新整个项目
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        private bool UpdateInternal(string folderId)
        {
            // Refreshes the whole project from the server. Nodes missing from the server list are
            // marked deleted first, then every listed resource is applied; the stored version
            // advances even if either step reports failure, leaving that work to NeedCompare and
            // the nodes' operation codes.
            var success = true;
            List<SResource> resList;
            string version = this._sourceVersion;
            if (this.GetSResources(this.ProjectInfo.prjId, out resList, ref version))
            {
                // Only ids are needed to detect deletions; a repeated resId in the server list
                // would make ToDictionary below throw, which Update catches and logs.
                var cloudResIdList = resList.Select(p => p.resId).ToList();
                //服务器上不存在的节点则删除一次
                success &= this.CheckDeleteNodeInternal(folderId, cloudResIdList);
                //更新服务器能更新的节点
                var cantSyncList = new Dictionary<string, SResource>();
                // Resources that could not be placed are retried inside the call; whatever remains
                // is only logged here and picked up by a later fetch.
                success &= this.UpdateInternal(resList.ToDictionary(p => p.resId), ref cantSyncList);
                if (cantSyncList.Count > 0)
                {
                    this.LogError("有{0}条资源无法更新到云端树", cantSyncList.Count);
                }
                // The version is stored only on this branch, so a failed or empty fetch asks the
                // server again from the same version.
                this._sourceVersion = version;
            }
            else
            {
                this.LogInfo("云端资源无变更");
            }

            return success;
        }

        /// <summary>
        /// 更新节点
        /// </summary>
        /// <param name="resList"></param>
        /// <returns></returns>
        private bool UpdateInternal(Dictionary<string, SResource> resList, ref Dictionary<string, SResource> cantSyncList)
        {
            // Applies each server resource to the tree. Unknown resources are added under their
            // parent, known ones are moved, renamed and updated, and each changed node is compared
            // at once when the controller is created and running. Resources that cannot be placed
            // yet (parent not indexed, or a name held by a node still to come in this list) are
            // deferred in cantSyncList and retried.
            cantSyncList.Clear();
            var success = true;
            // Ids visited so far in this pass. A clash with a node that is in the list but not yet
            // visited is expected to clear when that node is processed, so such resources are
            // deferred or the occupant renamed instead of giving up.
            var handledIds = new List<string>();
            INEFSCloudNode cloudNode;
            INEFSCloudFolderNode parent;
            INEFSCloudNode sameNameNode;
            INEFSCloudFileNode cloudFileNode;
            INEFSLocalFileNode localFileNode;
            INEFSCloudFolderNode cloudFolderNode;
            INEFSLocalFolderNode localFolderNode;
            INEFSCloudFolderNode newParent;
            // Order follows the dictionary, not paths, so a child can arrive before its parent;
            // that case lands in cantSyncList and succeeds on a retry once the parent exists.
            foreach (var res in resList.Values)
            {
                try
                {
                    // Recorded before any check, so a filtered or deferred resource still counts
                    // as visited for later clash tests.
                    handledIds.Add(res.resId);
                    //不处理的类型
                    if (res.resType == ResourceType.File && FileFilter.Instance.ShallFilter(res.resName))
                    {
                        // Filtered files are skipped without being added; an existing node with
                        // this id is left as it is.
                        this.LogInfo("出现需要过滤的节点，父标识：{0}，标识：{1}，名称：{2}", res.pResId, res.resId, res.resName);
                        continue;
                    }
                    // Unknown id: a new resource, added only if its parent is indexed and the name
                    // is free.
                    if (!this.GetNodeById(res.resId, out cloudNode))
                    {
                        if (this.GetNodeById(res.pResId, out parent))
                        {
                            sameNameNode = parent.GetNodeByName<INEFSCloudNode>(res.resName);
                            if (sameNameNode == null)
                            {
                                //待新增
                                if (res.resType == ResourceType.File)
                                {
                                    // New nodes are flagged Created so the compare step downloads
                                    // or links them.
                                    cloudFileNode = new RALRETOCloudFileNode(this, res);
                                    cloudFileNode.OperationCode = OperationCode.Created;
                                    parent.Add(cloudFileNode);
                                    //用于断点续传使用
                                    if (this.LocalTree.GetNodeByCloudId(cloudFileNode.Id, out localFileNode))
                                    {
                                        // The local tree already knows this cloud id but its link
                                        // points to another object, such as a node from before a
                                        // restart. Clearing CloudId and setting the same id again
                                        // inside an update block makes the local side link to the
                                        // newly added node, so an interrupted transfer can
                                        // continue.
                                        if (!object.ReferenceEquals(localFileNode.CloudNode, cloudFileNode))
                                        {
                                            localFileNode.BeginUpdate();
                                            try
                                            {
                                                localFileNode.CloudId = string.Empty;
                                                localFileNode.CloudId = cloudFileNode.Id;
                                            }
                                            finally
                                            {
                                                localFileNode.EndUpdate(true);
                                            }
                                        }
                                    }
                                    // A resource that arrives locked raises the lock-changed event
                                    // at once, so the local file can be made read-only on compare.
                                    if (!string.IsNullOrEmpty(cloudFileNode.Locker))
                                    {
                                        this.OnFileNodeLockedChanged(cloudFileNode);
                                    }

                                    // Comparing needs a created, running controller; otherwise the
                                    // pass reports failure so the node, still flagged Created, is
                                    // compared later.
                                    if (this.Controller.Created && this.Controller.Running)
                                        success &= this.CompareFile(cloudFileNode);
                                    else
                                        success = false;
                                }
                                else
                                {
                                    // Same handling as for files, minus lock state, which only
                                    // files carry.
                                    cloudFolderNode = new RALRETOCloudFolderNode(this, res);
                                    cloudFolderNode.OperationCode = OperationCode.Created;
                                    parent.Add(cloudFolderNode);
                                    //用于断点续传使用
                                    if (this.LocalTree.GetNodeByCloudId(cloudFolderNode.Id, out localFolderNode))
                                    {
                                        if (!object.ReferenceEquals(localFolderNode.CloudNode, cloudFolderNode))
                                        {
                                            localFolderNode.BeginUpdate();
                                            try
                                            {
                                                localFolderNode.CloudId = string.Empty;
                                                localFolderNode.CloudId = cloudFolderNode.Id;
                                            }
                                            finally
                                            {
                                                localFolderNode.EndUpdate(true);
                                            }
                                        }
                                    }
                                    if (this.Controller.Created && this.Controller.Running)
                                        success &= this.CompareFolder(cloudFolderNode);
                                    else
                                        success = false;
                                }
                            }
                            else
                            {
                                // The name is held by a node whose own resource is still ahead in
                                // this list; that node may move or rename away, so this resource
                                // is deferred and retried.
                                if (!handledIds.Contains(sameNameNode.Id) && resList.ContainsKey(sameNameNode.Id))
                                {
                                    // The resource is added to cantSyncList by resId; continue
                                    // skips the rest of this resource's handling.
                                    cantSyncList.Add(res.resId, res);
                                    continue;
                                }
                                else if (!(sameNameNode.OperationCode.HasFlag(OperationCode.Deleted)))
                                {
                                    this.LogWarn("云端存在同路径重名节点，新建失败：{0}", res.ToStringEx(true));
                                }
                            }
                        }
                        else
                        {
                            // Parent not indexed yet, either because it comes later in this list
                            // or was itself deferred; retried after the rest of the list.
                            cantSyncList.Add(res.resId, res);
                            continue;
                        }
                    }
                    else
                    {
                        // Known node: parent, name, version and lock state are compared with the
                        // server resource and the differences applied inside
                        // BeginUpdate/EndUpdate, which is passed calNow so recalculation follows
                        // only real changes.
                        var calNow = false;
                        try
                        {
                            cloudNode.BeginUpdate();
                            //目录发生改变
                            if (cloudNode.ParentId != res.pResId)
                            {
                                // Moved on the server. If the new parent is not indexed yet the
                                // resource is deferred; the update block is still closed by the
                                // finally.
                                if (this.GetNodeById(res.pResId, out newParent))
                                {
                                    var newParentSameName = newParent.GetNodeByName<INEFSCloudNode>(res.resName);
                                    // Free name in the new parent: the node moves and is flagged
                                    // Moved so the local copy is moved on compare.
                                    if (newParentSameName == null)
                                    {
                                        cloudNode.MoveTo(newParent);
                                        cloudNode.OperationCode |= OperationCode.Moved;
                                        calNow = true;
                                    }
                                    else if (!handledIds.Contains(newParentSameName.Id) && resList.ContainsKey(newParentSameName.Id))
                                    {
                                        // The occupant will be visited later in this pass, so it
                                        // is moved aside to a free temporary name and this node
                                        // takes the slot; the occupant's own resource then renames
                                        // or moves it to its final place.
                                        var tempName = GetTempName(newParentSameName);
                                        newParentSameName.Rename(tempName);
                                        cloudNode.MoveTo(newParent);
                                        cloudNode.OperationCode |= OperationCode.Moved;
                                        calNow = true;
                                        this.LogWarn("云端移动时发现目标目录存在重名文件，临时修改为：{0}", tempName);
                                    }
                                    else if (!(newParentSameName.OperationCode.HasFlag(OperationCode.Deleted)))
                                    {
                                        this.LogWarn("云端存在同路径重名节点，移动失败：{0}", res.ToStringEx(true));
                                    }
                                }
                                else
                                {
                                    cantSyncList.Add(res.resId, res);
                                    continue;
                                }
                            }
                            //名称发生改变
                            if (cloudNode.Name != res.resName)
                            {
                                // Parent is read after any move above, so the clash check runs in
                                // the node's current folder.
                                var sameName = cloudNode.Parent.GetNodeByName<INEFSCloudNode>(res.resName);
                                if (sameName == null)
                                {
                                    cloudNode.Rename(res.resName);
                                    cloudNode.OperationCode |= OperationCode.Renamed;
                                    calNow = true;
                                }
                                else if (!handledIds.Contains(sameName.Id) && resList.ContainsKey(sameName.Id))
                                {
                                    // Same temporary-name shuffle as for moves, used when two
                                    // resources swap names in one folder.
                                    var tempName = GetTempName(sameName);
                                    sameName.Rename(tempName);
                                    cloudNode.Rename(res.resName);
                                    cloudNode.OperationCode |= OperationCode.Renamed;
                                    calNow = true;
                                    this.LogWarn("云端改名时发现存在重名文件，临时修改为：{0}", tempName);
                                }
                                else if (!(sameName.OperationCode.HasFlag(OperationCode.Deleted)))
                                {
                                    this.LogWarn("云端存在同路径重名节点，改名失败：{0}", res.ToStringEx(true));
                                }
                            }

                            //版本发生变更
                            var fileVersionChanged = false;
                            //锁定发生变更
                            var fileLockedChanged = false;
                            // Version and lock state are read before Update overwrites them with
                            // the server values.
                            var cloudNodeAsFile = cloudNode as INEFSCloudFileNode;
                            if (cloudNodeAsFile != null)
                            {
                                if (cloudNodeAsFile.Version != res.version)
                                {
                                    fileVersionChanged = true;
                                }
                                // Only a change between locked and unlocked counts; a lock passing
                                // from one holder to another is not flagged here.
                                if (string.IsNullOrEmpty(cloudNodeAsFile.Locker) != string.IsNullOrEmpty(res.locker))
                                {
                                    fileLockedChanged = true;
                                }
                            }

                            // Copies the server resource onto the node; Moved and Renamed flags
                            // set above are kept because they were added with |=.
                            cloudNode.Update(res);
                            if (fileVersionChanged)
                            {
                                cloudNodeAsFile.OperationCode |= OperationCode.Modified;
                                calNow = true;
                            }
                            if (fileLockedChanged)
                            {
                                this.OnFileNodeLockedChanged(cloudNodeAsFile);
                                calNow = true;
                            }
                        }
                        finally
                        {
                            // Passes calNow so the end of the update block knows whether this
                            // resource changed the node.
                            cloudNode.EndUpdate(calNow);
                        }

                        // A node still holding pending work from earlier is compared again even
                        // when this resource changed nothing; ConflictBeenNoticed on its own does
                        // not count as pending.
                        if (!calNow && cloudNode.OperationCode != OperationCode.None && cloudNode.OperationCode != OperationCode.ConflictBeenNoticed)
                        {
                            calNow = true;
                        }
                        if (calNow)
                        {
                            if (this.Controller.Created && this.Controller.Running)
                            {
                                if (cloudNode.NodeType == NodeType.File)
                                {
                                    success &= this.CompareFile(cloudNode as INEFSCloudFileNode);
                                }
                                else
                                {
                                    success &= this.CompareFolder(cloudNode as INEFSCloudFolderNode);
                                }
                            }
                            else
                                success = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One failing resource is logged and marks the pass unfinished, but the loop
                    // carries on with the rest.
                    success = false;
                    this.LogException(ex, "更新云端资源树发生异常，节点：{0}", res.ToStringEx(true));
                }
            }

            // Retries deferred resources while the retry can make progress. Example: 5 resources
            // with 2 deferred leads to a call with those 2; if both are deferred again, 2 equals 2
            // and the recursion stops, leaving them for a later fetch.
            if (cantSyncList.Count > 0 && cantSyncList.Count != resList.Count)
            {
                // The deferred set is copied because the recursive call clears cantSyncList, which
                // is the same object passed by ref, before reading its input.
                success &= this.UpdateInternal(new Dictionary<string, SResource>(cantSyncList), ref cantSyncList);
            }

            return success;
        }

        /// <summary>
        /// Finds a free name in the node's folder by appending a counter starting at 0. Example:
        /// with "plan.dwg" and "plan.dwg0" taken, "plan.dwg1" is returned. The counter goes after
        /// the whole name, extension included.
        /// </summary>
        private string GetTempName(INEFSCloudNode cloudNode)
        {
            var nextIndex = 0;
            var tempNameFormat = cloudNode.Name + "{0}";
            var result = string.Format(tempNameFormat, nextIndex);
            while (cloudNode.Parent.GetNodeByName<INEFSCloudNode>(result) != null)
            {
                nextIndex += 1;
                result = string.Format(tempNameFormat, nextIndex);
            }
            return result;
        }

        /// <summary>
        /// 检查服务器上是否已经删除了某些节点
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        private bool CheckDeleteNodeInternal(string folderId, List<string> cloudResIdList)
        {
            // Walks a snapshot of the id index, skipping the root. Stale links to local nodes that
            // no longer exist are cleared, and nodes absent from the server list are flagged
            // Deleted and compared, except filtered files, which are only logged.
            var success = true;
            // A snapshot is taken because comparing a deleted node can remove it and its children
            // from the index during the loop.
            var copyOfIDDic = this._idDic.ToList();
            INEFSLocalNode localNode;
            foreach (var map in copyOfIDDic)
            {
                // The root is never in the server's resource list, so without this check it would
                // be marked deleted.
                if (map.Key == this.Id)
                    continue;
                //本地文件不存在，但是还有云端关联，在此处进行异常处理
                if (this.LocalTree != null && this.LocalTree.Created && !string.IsNullOrEmpty(map.Value.LocalId) && map.Value.LocalNode == null && !this.LocalTree.GetNodeById(map.Value.LocalId, out localNode))
                {
                    // Clearing LocalId lets the node be matched again, for example by NewFolder
                    // merging it with a same-name local folder or by a new download.
                    this.LogInfo("检测到云端关联的本地节点被删除，重新识别云端文件，标识：{0}，路径：{1}", map.Value.Id, map.Value.Path);
                    map.Value.LocalId = string.Empty;
                }
                // The extra index check skips nodes removed earlier in this loop, such as children
                // of a deleted folder that was already removed from the tree.
                if (!cloudResIdList.Contains(map.Key) && this._idDic.ContainsKey(map.Key))
                {
                    if (map.Value.NodeType == NodeType.File)
                    {
                        // Filtered files are kept in the tree unchanged rather than being deleted.
                        if (FileFilter.Instance.ShallFilter(map.Value.Path))
                        {
                            this.LogInfo("出现需要过滤的节点，标识：{0}，路径：{1}", map.Value.Id, map.Value.Path);
                        }
                        else
                        {
                            map.Value.OperationCode = OperationCode.Deleted;
                            if (this.Controller.Created && this.Controller.Running)
                                success &= this.CompareFile(map.Value as INEFSCloudFileNode);
                            else
                                success = false;
                        }
                    }
                    else
                    {
                        map.Value.OperationCode = OperationCode.Deleted;
                        if (this.Controller.Created && this.Controller.Running)
                            success &= this.CompareFolder(map.Value as INEFSCloudFolderNode);
                        else
                            success = false;
                    }
                }
            }
            return success;
        }
        #endregion

        #region 比较节点
        /// <summary>
        /// Runs a full breadth-first compare when NeedCompare is set. Otherwise, at most once per
        /// AutoSyncInterval, it scans the id index for nodes with pending operation codes and
        /// compares only if one is found. The result folds into e.Synchronized and decides whether
        /// NeedCompare stays set.
        /// </summary>
        private void Compare(CancelSyncEventArgs e)
        {
            if (!this.NeedCompare)
            {
                // Example: with AutoSyncInterval 30000 and the last compare 10 seconds ago, no
                // scan runs and nothing is compared on this event.
                if ((DateTime.Now - this._lastCompareTime).TotalMilliseconds >= this.Controller.AutoSyncInterval)
                {
                    // Pending means any operation code other than None and ConflictBeenNoticed.
                    this.NeedCompare = this._idDic.Values.FirstOrDefault(p => p.OperationCode != OperationCode.None && p.OperationCode != OperationCode.ConflictBeenNoticed) != null;
                    this._lastCompareTime = DateTime.Now;
                }
                if (!this.NeedCompare)
                {
                    return;
                }
            }

            var completeAll = this.CompareInternal(e);
            // &= keeps a false set by other participants of this sync.
            e.Synchronized &= completeAll;
            // An incomplete pass leaves NeedCompare set, so the next Synchronize event runs the
            // full traversal again.
            this.NeedCompare = !completeAll;
            this._lastCompareTime = DateTime.Now;

            if (completeAll)
            {
                this.LogInfo("同步完成");
            }
            else
            {
                this.LogInfo("同步完成，但还有未完成操作");
            }
        }

        /// <summary>
        /// Compares the whole tree, starting at the root and descending into every folder.
        /// </summary>
        private bool CompareInternal(CancelSyncEventArgs e)
        {
            return this.BreadthFirstTraverseCloudTree(this, SearchOption.AllDirectories, e);
        }

        /// <summary>
        /// 广度优先遍历云端树
        /// </summary>
        /// <param name="cloudFolderNode"></param>
        /// <param name="searchOption"></param>
        /// <returns></returns>
        private bool BreadthFirstTraverseCloudTree(INEFSCloudFolderNode cloudFolderNode, SearchOption searchOption, CancelSyncEventArgs e)
        {
            // Processes one folder per dequeue. Queued cross-thread actions run between folders so
            // waiting callers are not held up by a long pass; cancellation returns false before
            // the next folder or child.
            var success = true;
            var queue = new ConcurrentQueue<INEFSCloudFolderNode>();
            queue.Enqueue(cloudFolderNode);

            while (queue.TryDequeue(out cloudFolderNode))
            {
                if (e.Token.IsCancellationRequested)
                {
                    return false;
                }
                this.HandleInvoke(e);
                // Children are copied before iterating because comparing can add, remove or move
                // nodes in this folder.
                var children = cloudFolderNode.ToArray();
                foreach (var child in children)
                {
                    if (e.Token.IsCancellationRequested)
                    {
                        return false;
                    }
                    // A child with no local node and neither Created nor Deleted set is treated as
                    // new, so an unlinked resource gets downloaded or created locally.
                    if (child.LocalNode == null && !child.OperationCode.HasFlag(OperationCode.Created) && !child.OperationCode.HasFlag(OperationCode.Deleted))
                    {
                        child.OperationCode |= OperationCode.Created;
                    }
                    if (child.NodeType == NodeType.Folder)
                    {
                        this.LogDebug("对比文件夹：{0}", child.Path);
                        success &= this.CompareFolder(child as INEFSCloudFolderNode);
                        // A folder is queued only if it is still indexed after its own compare; a
                        // deleted folder may already have been removed with its subtree.
                        if (searchOption == SearchOption.AllDirectories && this.IsChild(child))
                        {
                            queue.Enqueue(child as INEFSCloudFolderNode);
                        }
                    }
                    else if (child.NodeType == NodeType.File)
                    {
                        this.LogDebug("对比文件：{0}", child.Path);
                        success &= this.CompareFile(child as INEFSCloudFileNode);
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Brings the local folder in line with a cloud folder's pending operations. A linked
        /// folder is deleted, moved to the unsynced area, moved or renamed as the flags ask, unless
        /// local edits or local operations conflict; an unlinked folder is dropped from the tree,
        /// left alone or created locally. Returns false whenever work remains for a later pass.
        /// </summary>
        protected internal bool CompareFolder(INEFSCloudFolderNode cloudFolderNode)
        {
            var result = true;
            var localFolderNode = cloudFolderNode.LocalNode;
            if (localFolderNode != null)
            {
                // Any transfer or analysis for the folder is cancelled first. If any file inside
                // has local edits, the folder goes to the unsynced area instead of being deleted,
                // so those edits are kept.
                if (cloudFolderNode.OperationCode.HasFlag(OperationCode.Deleted))
                {
                    this.RemoveTask(localFolderNode);
                    if (this.CheckModified(localFolderNode))
                    {
                        this.LogInfo("检测到云端文件夹删除，但本地文件夹内文件已被修改，将移动到未同步：{0}", localFolderNode.Path);
                        result &= LocalMoveToNoSync(localFolderNode, MoveToNoSyncReason.Other);
                    }
                    else
                    {
                        this.LogInfo("检测到云端文件夹删除，执行删除操作，云端标识：{0}，本地路径：{1}", cloudFolderNode.Id, localFolderNode.Path);
                        result &= this.LocalDelete(localFolderNode);
                    }
                }
                else if (cloudFolderNode.AntiSpamStatus == ResourceAntiSpamStatus.Junk)
                {
                    // A folder the server marks as junk is moved to the unsynced area and its
                    // operation code reset to None.
                    this.LogInfo("云端反垃圾检查不通过，将移动到未同步，云端标识：{0}，路径：{1}", cloudFolderNode.Id, cloudFolderNode.Path);
                    this.RemoveTask(localFolderNode);
                    cloudFolderNode.OperationCode = OperationCode.None;
                    result &= LocalMoveToNoSync(localFolderNode, MoveToNoSyncReason.IsJunk);
                }
                else
                {
                    if (cloudFolderNode.OperationCode.HasFlag(OperationCode.Moved))
                    {
                        // Local moves or deletes of the same folder win for now; the move is
                        // retried on a later pass.
                        if (localFolderNode.OperationCode.HasFlag(OperationCode.Moved) || localFolderNode.OperationCode.HasFlag(OperationCode.Deleted))
                        {
                            result = false;
                            this.LogInfo("检测到云端文件夹移动，但本地文件夹发生移动或已被删除，本次不处理，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFolderNode.Id, localFolderNode.Path, cloudFolderNode.Path);
                        }
                        else if (this.CheckModifying(localFolderNode))
                        {
                            // A file being edited inside blocks the move; the failure is recorded
                            // for the user with a localized message and the move is retried later.
                            result = false;
                            SyncInfoContainer.Instance.AddFailedInfo(new FailedMoveOperationInfo(localFolderNode, cloudFolderNode.Path, OperationType.本地节点移动, this._rm.GetString("cloudMovedLocalEditedFolder"), BIMResponseCode.Other));
                            this.LogInfo("检测到云端文件夹移动，但本地文件夹内某个文件正被修改，本次不处理，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFolderNode.Id, localFolderNode.Path, cloudFolderNode.Path);
                        }
                        else if (cloudFolderNode.ParentId == localFolderNode.Parent.CloudId)
                        {
                            // The local folder already sits under the right parent, so only the
                            // Moved flag is cleared.
                            this.LogInfo("检测到云端文件夹移动，但本地节点已移动到对应位置，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFolderNode.Id, localFolderNode.Path, cloudFolderNode.Path);
                            cloudFolderNode.OperationCode &= ~OperationCode.Moved;
                        }
                        else if (cloudFolderNode.Parent.LocalNode != null && cloudFolderNode.Parent.LocalNode.Path.IndexOf(localFolderNode.Path + System.IO.Path.DirectorySeparatorChar) == 0)
                        {
                            // Moving a folder into its own subtree cannot be done as a local move.
                            // The trailing separator keeps a sibling such as "A2" from matching
                            // folder "A". With unsynced local edits inside, the move waits for
                            // those to upload.
                            if (this.CheckModified(localFolderNode))
                            {
                                result = false;
                                this.LogInfo("检测到父级向子级移动，但本地目录还有未同步的文件修改，待本地文件同步完成后再处理，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFolderNode.Id, localFolderNode.Path, cloudFolderNode.Path);
                            }
                            else
                            {
                                this.LogInfo("检测到父级向子级移动，删除本地目录，重新下载云端目录，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFolderNode.Id, localFolderNode.Path, cloudFolderNode.Path);
                                result &= this.MoveFolderToSubset(cloudFolderNode, localFolderNode);
                            }
                        }
                        else
                        {
                            this.LogInfo("检测到云端文件夹移动，移动本地文件夹，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFolderNode.Id, localFolderNode.Path, cloudFolderNode.Path);
                            result &= this.MoveNode(cloudFolderNode, localFolderNode);
                        }
                    }

                    if (cloudFolderNode.OperationCode.HasFlag(OperationCode.Renamed))
                    {
                        if (localFolderNode.OperationCode.HasFlag(OperationCode.Renamed) || localFolderNode.OperationCode.HasFlag(OperationCode.Deleted))
                        {
                            result = false;
                            this.LogInfo("检测到云端文件夹改名，但本地文件夹发生改名或已被删除，本次不处理，云端标识：{0}，原名称：{1}，新名称：{2}", cloudFolderNode.Id, localFolderNode.Name, cloudFolderNode.Name);
                        }
                        else if (this.CheckModifying(localFolderNode))
                        {
                            result = false;
                            SyncInfoContainer.Instance.AddFailedInfo(new FailedMoveOperationInfo(localFolderNode, cloudFolderNode.Path, OperationType.本地修改节点重命名, this._rm.GetString("cloudRenamedLocalEditedFolder"), BIMResponseCode.Other));
                            this.LogInfo("检测到云端文件夹改名，但本地文件夹内某个文件正被修改，本次不处理，云端标识：{0}，原名称：{1}，新名称：{2}", cloudFolderNode.Id, localFolderNode.Name, cloudFolderNode.Name);
                        }
                        else if (cloudFolderNode.Name.Equals(localFolderNode.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            // Names are compared ignoring case, so a change in letter case alone
                            // does not trigger a local rename.
                            this.LogInfo("检测到云端文件改名，但本地节点名称与云端已经一致，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFolderNode.Id, localFolderNode.Path, cloudFolderNode.Path);
                            cloudFolderNode.OperationCode &= ~OperationCode.Renamed;
                        }
                        else
                        {
                            this.LogInfo("检测到云端文件夹改名，改名本地文件夹，云端标识：{0}，原名称：{1}，新名称：{2}", cloudFolderNode.Id, localFolderNode.Name, cloudFolderNode.Name);
                            result &= this.RenameNode(cloudFolderNode, localFolderNode);
                        }
                    }

                    // The cloud folder is already linked, so nothing needs creating locally; the
                    // flag is cleared and false returned so the caller's pass counts as
                    // unfinished.
                    if (cloudFolderNode.OperationCode.HasFlag(OperationCode.Created))
                    {
                        this.LogInfo("检测到云端文件夹新建，但实际已关联本地，无需执行本地创建操作，云端标识：{0}，本地路径：{1}", cloudFolderNode.Id, localFolderNode.Path);
                        cloudFolderNode.OperationCode &= ~OperationCode.Created;
                        result = false;
                    }
                }
            }
            else if (cloudFolderNode.OperationCode.HasFlag(OperationCode.Deleted))
            {
                // A deleted cloud folder with no local copy is simply removed from the tree, along
                // with its indexed subtree.
                this.LogInfo("检测到云端文件夹删除，未与本地关联，云端标识：{0}，云端路径：{1}", cloudFolderNode.Id, cloudFolderNode.Path);
                result &= cloudFolderNode.Parent.Remove(cloudFolderNode);
            }
            else if (cloudFolderNode.AntiSpamStatus == ResourceAntiSpamStatus.Junk)
            {
                // Junk folders with no local copy are never created locally; clearing the code
                // stops them from being compared again.
                this.LogInfo("检测到云端垃圾文件夹，还未下载，未与本地关联，云端标识：{0}，云端路径：{1}", cloudFolderNode.Id, cloudFolderNode.Path);
                cloudFolderNode.OperationCode = OperationCode.None;
            }
            else if (cloudFolderNode.AntiSpamStatus != ResourceAntiSpamStatus.Junk)
            {
                // The check that follows is true whenever this branch is reached, since the Junk
                // case was handled above.
                if (cloudFolderNode.OperationCode.HasFlag(OperationCode.Created))
                {
                    this.LogInfo("检测到云端文件夹新增，云端标识：{0}，路径：{1}", cloudFolderNode.Id, cloudFolderNode.Path);
                    result &= this.NewFolder(cloudFolderNode);
                }
                else if (cloudFolderNode.OperationCode != OperationCode.None)
                {
                    // Any other flag on an unlinked folder cannot be applied locally, so it is
                    // logged and reset.
                    this.LogWarn("检测到无法处理的云端文件夹操作，操作代码：{0}，云端标识：{1}，云端路径：{2}", cloudFolderNode.OperationCode, cloudFolderNode.Id, cloudFolderNode.Path);
                    cloudFolderNode.OperationCode = OperationCode.None;
                }
            }
            return result;
        }

        /// <summary>
        /// Brings the local file in line with a cloud file's pending operations: delete or set
        /// aside, move, rename, download a new version, mirror the lock state, or create it. A file
        /// with pending work is reported to the controller as being analyzed for the duration of
        /// the call.
        /// </summary>
        protected internal bool CompareFile(INEFSCloudFileNode cloudFileNode)
        {
            var isFile = false;
            var path = string.Empty;
            try
            {
                // Files without pending work are not reported, so the analyzing and analyzed
                // callbacks only fire for files that need action.
                if (cloudFileNode.OperationCode != OperationCode.None && cloudFileNode.OperationCode != OperationCode.ConflictBeenNoticed)
                {
                    isFile = true;
                    path = cloudFileNode.Path;
                    this.Controller.OnFileAnalyzing(path);
                }
                var result = true;
                var localFileNode = cloudFileNode.LocalNode;
                if (localFileNode != null)
                {
                    // A local file with edits that are pending or in progress is moved to the
                    // unsynced area instead of deleted, so the edits are kept.
                    if (cloudFileNode.OperationCode.HasFlag(OperationCode.Deleted))
                    {
                        this.RemoveTask(localFileNode);
                        if (this.CheckModified(localFileNode))
                        {
                            this.LogInfo("检测到云端文件删除，但本地文件被修改，将移动到未同步：{0}", localFileNode.Path);
                            result &= LocalMoveToNoSync(localFileNode, MoveToNoSyncReason.Other);
                        }
                        else
                        {                          
                            this.LogInfo("检测到云端文件删除，将删除本地文件：{0}", localFileNode.Path);
                            result &= this.LocalDelete(localFileNode);
                        }
                    }
                    else if (cloudFileNode.AntiSpamStatus == ResourceAntiSpamStatus.Junk)
                    {
                        this.LogInfo("云端反垃圾检查不通过，将移动到未同步，云端标识：{0}，路径：{1}", cloudFileNode.Id, cloudFileNode.Path);
                        this.RemoveTask(localFileNode);
                        cloudFileNode.OperationCode = OperationCode.None;

                        result &= LocalMoveToNoSync(localFileNode, MoveToNoSyncReason.IsJunk);
                    }
                    else
                    {
                        if (cloudFileNode.OperationCode.HasFlag(OperationCode.Moved))
                        {
                            if (localFileNode.OperationCode.HasFlag(OperationCode.Moved) || localFileNode.OperationCode.HasFlag(OperationCode.Deleted))
                            {
                                result = false;
                                this.LogInfo("检测到云端文件移动，但本地文件发生移动或已被删除，本次不处理，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFileNode.Id, localFileNode.Path, cloudFileNode.Path);
                            }
                            else if (this.CheckModifying(localFileNode))
                            {
                                result = false;
                                SyncInfoContainer.Instance.AddFailedInfo(new FailedMoveOperationInfo(localFileNode, cloudFileNode.Path, OperationType.本地节点移动, this._rm.GetString("cloudMovedLocalEditedFile"), BIMResponseCode.Other));
                                this.LogInfo("检测到云端文件移动，但本地文件正被修改，本次不处理，本次不处理，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFileNode.Id, localFileNode.Path, cloudFileNode.Path);
                            }
                            else if (localFileNode.SyncStatus.HasFlag(SyncStatus.ToDownload))
                            {
                                // A move during a running download is skipped for now; the
                                // download's completion and a later pass finish the job.
                                result = false;
                                this.LogInfo("检测到云端文件移动，但本地文件正在下载，本次不处理，本次不处理，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFileNode.Id, localFileNode.Path, cloudFileNode.Path);
                            }
                            else if (cloudFileNode.ParentId == localFileNode.Parent.CloudId)
                            {
                                this.LogInfo("检测到云端文件移动，但本地节点已移动到对应位置，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFileNode.Id, localFileNode.Path, cloudFileNode.Path);
                                cloudFileNode.OperationCode &= ~OperationCode.Moved;
                            }
                            else
                            {
                                this.LogInfo("检测到云端文件移动，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFileNode.Id, localFileNode.Path, cloudFileNode.Path);
                                result &= this.MoveNode(cloudFileNode, localFileNode);
                            }
                        }

                        if (cloudFileNode.OperationCode.HasFlag(OperationCode.Renamed))
                        {
                            if (localFileNode.OperationCode.HasFlag(OperationCode.Renamed) || localFileNode.OperationCode.HasFlag(OperationCode.Deleted))
                            {
                                result = false;
                                this.LogInfo("检测到云端文件改名，但本地文件发生改名或已被删除，本次不处理，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFileNode.Id, localFileNode.Path, cloudFileNode.Path);
                            }
                            else if (this.CheckModifying(localFileNode))
                            {
                                result = false;
                                SyncInfoContainer.Instance.AddFailedInfo(new FailedMoveOperationInfo(localFileNode, cloudFileNode.Path, OperationType.本地修改节点重命名, this._rm.GetString("cloudRenamedLocalEditedFile"), BIMResponseCode.Other));
                                this.LogInfo("检测到云端文件改名，但本地文件正被修改，本次不处理，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFileNode.Id, localFileNode.Path, cloudFileNode.Path);
                            }
                            else if (localFileNode.SyncStatus.HasFlag(SyncStatus.ToDownload))
                            {
                                result = false;
                                this.LogInfo("检测到云端文件改名，但文件正在下载，本次不处理，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFileNode.Id, localFileNode.Path, cloudFileNode.Path);
                            }
                            else if (cloudFileNode.Name.Equals(localFileNode.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                this.LogInfo("检测到云端文件改名，但本地节点名称与云端已经一致，云端标识：{0}，原路径：{1}，新路径：{2}", cloudFileNode.Id, localFileNode.Path, cloudFileNode.Path);
                                cloudFileNode.OperationCode &= ~OperationCode.Renamed;
                            }
                            else
                            {
                                this.LogInfo("检测到云端文件改名，云端标识：{0}，原名称：{1}，新名称：{2}", cloudFileNode.Id, localFileNode.Name, cloudFileNode.Name);
                                result &= this.RenameNode(cloudFileNode, localFileNode);
                            }
                        }

                        if (cloudFileNode.OperationCode.HasFlag(OperationCode.Modified))
                        {
                            // Local deletion, pending local edits and equal content are checked in
                            // that order; only when all three fail is a new version downloaded.
                            if (localFileNode.OperationCode.HasFlag(OperationCode.Deleted))
                            {
                                result = false;
                                this.LogInfo("检测到云端文件修改，但本地文件已删除，本次不处理，云端标识：{0}，本地路径：{1}", cloudFileNode.Id, localFileNode.Path);
                            }
                            else if (localFileNode.OperationCode.HasFlag(OperationCode.Modifying) || localFileNode.OperationCode.HasFlag(OperationCode.Modified))
                            {
                                // A local edit waiting for upload holds back the cloud version
                                // until the upload side has finished.
                                result = false;
                                this.LogInfo("检测到云端文件修改，但本地文件已修改，待上行操作完成后再处理，云端标识：{0}，本地路径：{1}", cloudFileNode.Id, localFileNode.Path);
                            }
                            else if (localFileNode.MD5 == cloudFileNode.MD5 && cloudFileNode.Length == localFileNode.Length)
                            {
                                // Same size and MD5 means the content already matches, so only the
                                // local file times and version are brought in line and the
                                // Modified flag cleared, without downloading.
                                this.LogInfo("检测到云端文件修改，但与本地文件大小和MD5相同，直接修改本地文件版本和时间，云端标识：{0}，本地路径：{1}，版本：{2}->{3}", cloudFileNode.Id, localFileNode.Path, localFileNode.Version, cloudFileNode.Version);
                                ((RALRETOLocalNodeBase)localFileNode).SetFileTime(cloudFileNode.CreationTimeUtcTicks, cloudFileNode.LastWriteTimeUtcTicks);
                                localFileNode.Version = cloudFileNode.Version;
                                cloudFileNode.OperationCode &= ~OperationCode.Modified; //云端不修改
                            }
                            else
                            {
                                // false marks the task as a user-initiated download of a changed
                                // file rather than a new file.
                                result &= this.CheckAndDown(cloudFileNode, false);
                            }
                        }

                        // Lock state is mirrored on every compare of a linked file that is not
                        // deleted locally.
                        if (!localFileNode.OperationCode.HasFlag(OperationCode.Deleted))
                        {
                            if (!string.IsNullOrEmpty(cloudFileNode.Locker))
                            {
                                // A lock held by the current user on this machine leaves the local
                                // file writable.
                                if (!this.LockByCurrentUser(cloudFileNode))
                                {
                                    // A lock by someone else while local edits are pending or in
                                    // progress is a conflict; it is logged once and flagged
                                    // ConflictBeenNoticed so later passes stay quiet.
                                    if (localFileNode.OperationCode.HasFlag(OperationCode.Modifying) || localFileNode.OperationCode.HasFlag(OperationCode.Modified))
                                    {
                                        if (!localFileNode.OperationCode.HasFlag(OperationCode.ConflictBeenNoticed))
                                        {
                                            this.LogInfo("文件冲突，云端标识：{0}，本地路径：{1}，锁定者标识：{2}_{3}", cloudFileNode.Id, cloudFileNode.Path, cloudFileNode.Locker, cloudFileNode.LockerMac);
                                            localFileNode.OperationCode |= OperationCode.ConflictBeenNoticed;
                                        }
                                    }
                                    else if (!this.LocalFileIsLock(localFileNode))
                                    {
                                        // With no local edits, the local file is locked only if it
                                        // is not already read-only, so repeated passes do not redo
                                        // the operation.
                                        this.LogInfo("锁定文件，云端标识：{0}，本地路径：{1}，锁定者标识：{2}_{3}", cloudFileNode.Id, cloudFileNode.Path, cloudFileNode.Locker, cloudFileNode.LockerMac);
                                        result &= this.LocalLockFile(localFileNode);
                                    }
                                }
                            }
                            else if (this.LocalFileIsLock(localFileNode))
                            {
                                // The cloud lock was released, so a read-only local file is made
                                // writable again.
                                this.LogInfo("解锁文件，云端标识：{0}，本地路径：{1}", cloudFileNode.Id, cloudFileNode.Path);
                                result &= this.LocalUnLockFile(localFileNode);
                            }
                        }

                        // The file is already linked and in sync, so no download is needed; the
                        // Created flag is cleared and false returned to mark the pass unfinished.
                        if (cloudFileNode.OperationCode.HasFlag(OperationCode.Created) && localFileNode.SyncStatus == SyncStatus.Sync)
                        {
                            this.LogInfo("检测到云端文件新建，但实际已关联本地，无需执行本地创建操作，云端标识：{0}，本地路径：{1}", cloudFileNode.Id, localFileNode.Path);
                            cloudFileNode.OperationCode &= ~OperationCode.Created;
                            result = false;
                        }
                    }
                }
                else if (cloudFileNode.OperationCode.HasFlag(OperationCode.Deleted))
                {
                    this.LogInfo("检测到云端文件删除，未与本地关联，云端标识：{0}，云端路径：{1}", cloudFileNode.Id, cloudFileNode.Path);
                    // A deleted cloud file with no local copy is simply removed from the tree.
                    result &= cloudFileNode.Parent.Remove(cloudFileNode);
                }
                else if (cloudFileNode.AntiSpamStatus == ResourceAntiSpamStatus.Junk)
                {
                    this.LogInfo("检测到云端垃圾文件，还未下载，未与本地关联，云端标识：{0}，云端路径：{1}", cloudFileNode.Id, cloudFileNode.Path);
                    cloudFileNode.OperationCode = OperationCode.None;
                }
                else if (cloudFileNode.AntiSpamStatus != ResourceAntiSpamStatus.Junk)
                {
                    if (cloudFileNode.OperationCode.HasFlag(OperationCode.Created))
                    {
                        // New, not junk and unlinked: NewFile downloads it when the name is free
                        // locally.
                        result &= this.NewFile(cloudFileNode);
                    }
                    else if (cloudFileNode.OperationCode != OperationCode.None)
                    {
                        this.LogWarn("检测到无法处理的云端文件操作，操作代码：{0}，云端标识：{1}，云端路径：{2}", cloudFileNode.OperationCode, cloudFileNode.Id, cloudFileNode.Path);
                        cloudFileNode.OperationCode = OperationCode.None;
                    }
                }
                return result;
            }
            finally
            {
                if (isFile)
                    this.Controller.OnFileAnalyzed(path);
            }
        }

        /// <summary>
        /// Moves the local node under the local folder linked to the cloud node's new parent. A
        /// same-name node already there is renamed to a conflict or default name, deleted, or sent
        /// to the unsynced area, depending on its links and edits. Returns false when the target
        /// parent is not linked or a step fails.
        /// </summary>
        private bool MoveNode(INEFSCloudNode cloudNode, INEFSLocalNode localNode)
        {
            var result = true;
            var localParent = cloudNode.Parent.LocalNode;
            if (localParent != null)
            {
                //新路径上创建了新的节点
                var newPathNode = localParent.GetNodeByName<INEFSLocalNode>(localNode.Name);
                // The clash check uses the local node's current name, since only the parent
                // changes here; a rename is handled separately.
                if (newPathNode != null)
                {
                    if (this.CheckModifying(newPathNode))
                    {
                        result = false;
                        this.LogInfo("移动_目标父文件夹存在同名节点，但该节点或子节点正被修改，云端标识：{0}，操作标志：{1}，本地路径：{2}", newPathNode.CloudId, newPathNode.OperationCode, newPathNode.Path);
                    }
                    else
                    {
                        var newPathCloudNode = newPathNode.CloudNode;

                        // The occupant is linked to a live cloud node. A local rename or move of
                        // the occupant gives it a conflict name; a cloud rename or move gives it a
                        // default name; each step runs only if the previous one succeeded.
                        if (newPathCloudNode != null && !newPathCloudNode.OperationCode.HasFlag(OperationCode.Deleted))
                        {
                            this.LogInfo("移动_目标父文件夹存在同名节点，且已关联云端节点，云端标识：{0}，操作标志：{1}，本地路径：{2}，云端路径：{3}", newPathNode.CloudId, newPathNode.OperationCode, newPathNode.Path, newPathCloudNode.Path);

                            //新建节点已关联云端且不是未同步状态，则修改此节点为冲突名
                            if (newPathNode.OperationCode.HasFlag(OperationCode.Renamed))
                            {
                                result &= LocalRenameConflict(newPathNode);
                                if (result)
                                    result &= this.LocalMove(localNode, localParent);
                            }
                            else if (newPathNode.OperationCode.HasFlag(OperationCode.Moved))
                            {
                                result &= LocalRenameConflict(newPathNode);
                                if (result)
                                    result &= this.LocalMove(localNode, localParent);
                            }
                            //云端节点有改动时，修改新路径上的节点为系统默认命名
                            else if (newPathCloudNode.OperationCode.HasFlag(OperationCode.Renamed))
                            {
                                result &= LocalRenameNew(newPathNode);
                                if (result)
                                    result &= this.LocalMove(localNode, localParent);
                            }
                            else if (newPathCloudNode.OperationCode.HasFlag(OperationCode.Moved))
                            {
                                result &= LocalRenameNew(newPathNode);
                                if (result)
                                    result &= this.LocalMove(localNode, localParent);
                            }
                            else
                            {
                                // No flag explains the clash, so nothing is changed and result
                                // stays true.
                                Log.GetDefaultLog().Info("[CloudResourceTree]移动_在处理云端节点移动时进入未处理分支");
                            }
                        }
                        else if (newPathCloudNode != null || !string.IsNullOrEmpty(newPathNode.CloudId))
                        {
                            // The occupant is linked to a cloud node that is gone or deleted, so
                            // it is removed locally before the move.
                            this.LogInfo("移动_目标父文件夹存在同名节点，且已关联云端节点，但云端已删除该节点，先删除本地节点，再移动，云端标识：{0}，本地路径：{1}", newPathNode.CloudId, newPathNode.Path);
                            result &= this.LocalDelete(newPathNode);
                            if (result)
                                result &= this.LocalMove(localNode, localParent);
                        }
                        else
                        {
                            // An unlinked occupant is kept under a conflict name when it could be
                            // uploaded to this folder; otherwise it goes to the unsynced area and
                            // the user is notified.
                            var newNodeHasUploadAuthority = newPathNode is INEFSLocalFileNode ? cloudNode.Parent.AllowUpload : cloudNode.Parent.AllowCreateFolder;
                            if (newNodeHasUploadAuthority)
                            {
                                this.LogInfo("移动_目标父文件夹存在同名节点，为新建节点，将重命名为冲突名称，再执行移动操作，本地路径：{0}", newPathNode.Path);
                                result &= LocalRenameConflict(newPathNode);
                                if (result)
                                    result &= this.LocalMove(localNode, localParent);
                            }
                            else
                            {
                                this.LogInfo("移动_目标父文件夹存在同名节点，为新建节点，但无上传权限，将移动到未同步文件夹，再执行移动操作，本地路径：{0}", newPathNode.Path);
                                result &= LocalMoveToNoSync(newPathNode, MoveToNoSyncReason.NoCreatePermission);
                                if (result)
                                    result &= this.LocalMove(localNode, localParent);
                            }
                        }
                    }
                }
                else
                {
                    this.LogInfo("移动_移动文件或文件夹，云端标识：{0}，原路径：{1}，新路径：{2}", cloudNode.Id, localNode.Path, cloudNode.Path);
                    result &= this.LocalMove(localNode, localParent);
                }
            }
            else
            {
                result = false;
                this.LogInfo("移动_目标父文件夹未关联本地文件夹，下次同步，移动前：{0}，移动后：{1}", localNode.Path, cloudNode.Path);
            }

            return result;
        }

        /// <summary>
        /// Renames the local node to the cloud node's name. A local node already holding that name
        /// is handled as in MoveNode: conflict or default rename, delete when its cloud node is
        /// gone, or move to the unsynced area without permission. Returns false if any step fails.
        /// </summary>
        private bool RenameNode(INEFSCloudNode cloudNode, INEFSLocalNode localNode)
        {
            var result = true;
            // The clash is looked up in the local node's own folder, since only the name changes
            // here.
            var newNameNode = localNode.Parent.GetNodeByName<INEFSLocalNode>(cloudNode.Name);
            if (newNameNode != null)
            {
                if (this.CheckModifying(newNameNode))
                {
                    result = false;
                    this.LogInfo("改名_本地存在同名节点，但该节点或子节点正被修改，云端标识：{0}，操作标志：{1}，本地路径：{2}", newNameNode.CloudId, newNameNode.OperationCode, newNameNode.Path);
                }
                else
                {
                    var newNameCloudNode = newNameNode.CloudNode;

                    // Same ordering as for moves: local rename or move of the occupant comes
                    // before cloud rename or move, and conflict names are used for local changes,
                    // default names for cloud ones.
                    if (newNameCloudNode != null && !newNameCloudNode.OperationCode.HasFlag(OperationCode.Deleted))
                    {
                        this.LogInfo("改名_本地存在同名节点，且已关联云端节点，云端标识：{0}，操作标志：{1}，本地路径：{2}，云端路径：{3}", newNameNode.CloudId, newNameNode.OperationCode, newNameNode.Path, newNameCloudNode.Path);
                        //新建节点已关联云端且不是未同步状态，则修改此节点为冲突名
                        if (newNameNode.OperationCode.HasFlag(OperationCode.Renamed))
                        {
                            result &= LocalRenameConflict(newNameNode);
                            if (result)
                                result &= this.LocalRename(localNode, cloudNode);
                        }
                        else if (newNameNode.OperationCode.HasFlag(OperationCode.Moved))
                        {
                            result &= LocalRenameConflict(newNameNode);
                            if (result)
                                result &= this.LocalRename(localNode, cloudNode);
                        }
                        //云端节点有改动时，修改新路径上的节点为系统默认命名
                        else if (newNameCloudNode.OperationCode.HasFlag(OperationCode.Renamed))
                        {
                            result &= LocalRenameNew(newNameNode);
                            if (result)
                                result &= this.LocalRename(localNode, cloudNode);
                        }
                        else if (newNameCloudNode.OperationCode.HasFlag(OperationCode.Moved))
                        {
                            result &= LocalRenameNew(newNameNode);
                            if (result)
                                result &= this.LocalRename(localNode, cloudNode);
                        }
                        else
                        {
                            Log.GetDefaultLog().Info("[CloudResourceTree]改名_在处理云端节点改名时进入未处理分支");
                        }
                    }
                    else if (newNameCloudNode != null || !string.IsNullOrEmpty(newNameNode.CloudId))
                    {
                        // The occupant is linked to a cloud node that is gone or deleted, so it is
                        // removed locally before the rename.
                        this.LogInfo("改名_本地存在同名节点，且已关联云端节点，但云端已删除该节点，先删除本地节点，再改名，云端标识：{0}，本地路径：{1}", newNameNode.CloudId, newNameNode.Path);
                        result &= this.LocalDelete(newNameNode);
                        if (result)
                            result &= this.LocalRename(localNode, cloudNode);
                    }
                    else
                    {
                        // Folders need create-folder rights and files need upload rights in the
                        // target folder before an unlinked occupant is kept under a conflict name.
                        var newNodeHasUploadAuthority = newNameNode is INEFSLocalFileNode ? cloudNode.Parent.AllowUpload : cloudNode.Parent.AllowCreateFolder;
                        if (newNodeHasUploadAuthority)
                        {
                            this.LogInfo("改名_本地存在同名节点，为新建节点，将重命名为冲突名称，再执行改名操作，本地路径：{0}", newNameNode.Path);
                            result &= LocalRenameConflict(newNameNode);
                            if (result)
                                result &= this.LocalRename(localNode, cloudNode);
                        }
                        else
                        {
                            this.LogInfo("改名_本地存在同名节点，为新建节点，但无上传权限，将移动到未同步文件夹，再执行改名操作，本地路径：{0}", newNameNode.Path);
                            result &= LocalMoveToNoSync(newNameNode, MoveToNoSyncReason.NoCreatePermission);
                            if (result)
                                result &= this.LocalRename(localNode, cloudNode);
                        }
                    }
                }
            }
            else
            {
                this.LogInfo("改名，云端标识：{0}，本地路径：{1}，云端路径：{2}", cloudNode.Id, localNode.Path, cloudNode.Path);
                result &= this.LocalRename(localNode, cloudNode);
            }
            return result;
        }

        /// <summary>
        /// Handles a cloud folder moved into one of its own descendants. It collects every live
        /// cloud node linked inside the local folder, deletes the local folder without touching
        /// cloud nodes, then flags the collected nodes Created and compares them so they are
        /// recreated or downloaded in their new places.
        /// </summary>
        private bool MoveFolderToSubset(INEFSCloudFolderNode cloudFolderNode, INEFSLocalFolderNode localFolderNode)
        {
            var result = true;
            //检查操作影响到的资源
            var updateCloudNodes = new List<INEFSCloudNode>();
            INEFSLocalFolderNode folder = null;
            var pendingFolders = new ConcurrentQueue<INEFSLocalFolderNode>();
            // Breadth-first walk over the local subtree; folders are collected when their cloud
            // node is live, files when their linked cloud node is not flagged Deleted.
            pendingFolders.Enqueue(localFolderNode);
            while (pendingFolders.TryDequeue(out folder))
            {
                if (folder.CloudNode != null && !folder.CloudNode.OperationCode.HasFlag(OperationCode.Deleted))
                {
                    updateCloudNodes.Add(folder.CloudNode);
                }
                foreach (var child in folder)
                {
                    if (child.NodeType == NodeType.Folder)
                    {
                        pendingFolders.Enqueue(child as INEFSLocalFolderNode);
                    }
                    else if (child.CloudNode != null && !child.CloudNode.OperationCode.HasFlag(OperationCode.Deleted))
                    {
                        updateCloudNodes.Add(child.CloudNode);
                    }
                }
            }
            //要删除本地节点，又会导致本地监控到大批删除事件，先做一次删除，让监控局部临时失效后再进行操作，才能保证有好的性能
            if (this.OnlyLocalDelete(localFolderNode))
            {
                // Sorting by path ensures each folder is recreated before the files and folders
                // beneath it.
                updateCloudNodes = updateCloudNodes.OrderBy(p => p.Path).ToList();
                //下载所有文件，已存在的会校验版本号是否一致，一致则不下载
                foreach (var p in updateCloudNodes)
                {
                    // Overwrites every other flag with Created so the compare step treats the node
                    // as new.
                    p.OperationCode = OperationCode.Created;
                    if (p.NodeType == NodeType.Folder)
                    {
                        result &= this.CompareFolder(p as INEFSCloudFolderNode);
                    }
                    else
                    {
                        result &= this.CompareFile(p as INEFSCloudFileNode);
                    }
                }
            }
            else
            {
                // The local delete failed, so nothing is recreated and the move is retried later.
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Creates the local copy of a new cloud folder under its parent's linked local folder. A
        /// same-name unlinked local folder is adopted instead of created; an unlinked file is set
        /// aside first; a stale link is deleted first; a live linked node blocks creation until a
        /// later pass.
        /// </summary>
        private bool NewFolder(INEFSCloudFolderNode cloudFolderNode)
        {
            var result = true;
            var localParent = cloudFolderNode.Parent.LocalNode;
            if (localParent != null)
            {
                var newPathNode = localParent.GetNodeByName<INEFSLocalNode>(cloudFolderNode.Name);
                if (newPathNode != null)
                {
                    if (this.CheckModifying(newPathNode))
                    {
                        result = false;
                        this.LogInfo("新建文件夹_本地存在同名节点，但该节点或子节点正被修改，云端标识：{0}，操作标志：{1}，本地路径：{2}", newPathNode.CloudId, newPathNode.OperationCode, newPathNode.Path);
                    }
                    else
                    {
                        //文件夹
                        if (newPathNode.NodeType == NodeType.Folder && string.IsNullOrEmpty(newPathNode.CloudId))
                        {
                            //同名本地文件夹
                            cloudFolderNode.LocalId = newPathNode.Id;
                            // Adopts the local folder: the cloud node is linked to it and the
                            // local folder's creation time is set from the cloud, with
                            // DateTime.MinValue passed for the second time value.
                            this.LocalTree.FileWatcher.DirectoryTimeUpdate(newPathNode.Path, new DateTime(cloudFolderNode.CreationTimeUtcTicks, DateTimeKind.Utc), DateTime.MinValue);
                            // Both sides are reset to None because after the merge there is
                            // nothing left to do for either.
                            cloudFolderNode.OperationCode = OperationCode.None;
                            newPathNode.OperationCode = OperationCode.None;
                            this.LogInfo("新建文件夹_本地存在同名节点，且未关联到云端，合并之，本地标识：{0}，本地路径：{1}", newPathNode.Id, newPathNode.Path);
                        }
                        else if (string.IsNullOrEmpty(newPathNode.CloudId))
                        {
                            // An unlinked local file of that name is kept: under a conflict name,
                            // or in the unsynced folder when it may not be uploaded here.
                            this.LogInfo("新建文件夹_本地存在未关联的同名文件，改名或移到未同步后再创建文件夹，本地路径：{0}", newPathNode.Path);
                            result &= cloudFolderNode.Parent.AllowUpload ? LocalRenameConflict(newPathNode) : LocalMoveToNoSync(newPathNode, MoveToNoSyncReason.NoCreatePermission);
                            if (result)
                                result &= this.LocalNewFolder(cloudFolderNode);
                        }
                        else if (newPathNode.CloudNode == null || newPathNode.CloudNode.OperationCode.HasFlag(OperationCode.Deleted))
                        {
                            // The occupant's link points at nothing or at a deleted cloud node, so
                            // it is removed before creating the folder.
                            this.LogInfo("新建文件夹_本地存在同名文件或文件夹，且已关联到云端，但云端已删除，先删除本地文件夹，再创建新文件夹，云端标识：{0}，本地路径：{1}，云端路径：{2}", newPathNode.CloudId, newPathNode.Path, cloudFolderNode.Path);
                            result &= this.LocalDelete(newPathNode);
                            if (result)
                                result &= this.LocalNewFolder(cloudFolderNode);
                        }
                        //文件夹目录冲突
                        else if (newPathNode.NodeType == NodeType.Folder)
                        {
                            // The occupant is a folder linked to another live cloud node; creation
                            // waits until that node moves or is removed.
                            result = false;
                            this.LogInfo("新建文件夹_本地存在同名文件夹，且已关联到云端，下次同步，云端标识：{0}，本地路径：{1}，云端路径：{2}", newPathNode.CloudId, newPathNode.Path, cloudFolderNode.Path);
                        }
                        //文件名冲突
                        else
                        {
                            // A live linked file holds the name; it is left for the cloud side to
                            // resolve, and result stays false.
                            result = false;
                            this.LogInfo("新建文件夹_本地存在同名文件，且已关联到云端，请在云端处理，云端标识：{0}，本地路径：{1}，云端路径：{2}", newPathNode.CloudId, newPathNode.Path, cloudFolderNode.Path);
                        }
                    }
                }
                else
                {
                    this.LogInfo("新建文件夹，云端标识：{0}，云端路径：{1}", cloudFolderNode.Id, cloudFolderNode.Path);
                    result &= this.LocalNewFolder(cloudFolderNode);
                }
            }
            else
            {
                result = false;
                this.LogInfo("新建文件夹_父文件夹未关联本地文件夹，下次同步，云端标识：{0}，云端路径：{1}", cloudFolderNode.Id, cloudFolderNode.Path);
            }
            return result;
        }

        /// <summary>
        /// Downloads a new cloud file when its parent is linked locally and the name is free there.
        /// A same-name local node is left to the upload side and result stays true; an unlinked
        /// parent gives false.
        /// </summary>
        private bool NewFile(INEFSCloudFileNode cloudFileNode)
        {
            var result = true;
            var localParent = cloudFileNode.Parent.LocalNode;
            if (localParent != null)
            {
                var newPathNode = localParent.GetNodeByName<INEFSLocalNode>(cloudFileNode.Name);
                if (newPathNode == null)
                {
                    this.LogInfo("云端新文件下载，云端标识：{0}，云端路径：{1}", cloudFileNode.Id, cloudFileNode.Path);
                    result &= this.DownloadNew(cloudFileNode);
                }
                //以下情况属于暂停恢复后出现的情况，但已经关联云端节点一定是与服务器进行过一次同步
                else
                {
                    // The Created flag stays set in this case, so the file is looked at again on
                    // later passes.
                    this.LogInfo("云端新文件需要下载，但在本地检测到同名文件或目录，待上行同步处理，云端标识：{0}，云端路径：{1}", cloudFileNode.Id, cloudFileNode.Path);
                }
            }
            else
            {
                result = false;
                this.LogInfo("新建文件_本地父文件夹未关联本地文件夹，下次同步，云端标识：{0}，云端路径：{1}", cloudFileNode.Id, cloudFileNode.Path);
            }
            return result;
        }

        /// <summary>
        /// Runs the unlock-local-file operation. success is captured by the OnSuccess handler, so
        /// true is returned only if that handler ran before RunOperation returned.
        /// </summary>
        private bool LocalUnLockFile(INEFSLocalFileNode localFileNode)
        {
            bool success = false;
            var operation = OperationFactory.GetOperation(OperationType.解锁本地文件, LocalTree.FileWatcher, localFileNode, null);
            operation.OnSuccess += (object sender, OperationSuccEventArgs e) =>
            {
                success = true;
            };
            OperationFactory.RunOperation(operation);
            return success;
        }

        /// <summary>
        /// A file counts as locked locally when it exists and carries the read-only attribute; a
        /// missing file counts as unlocked.
        /// </summary>
        private bool LocalFileIsLock(INEFSLocalFileNode localFileNode)
        {
            if (!Microsoft.VisualBasic.FileIO.FileSystem.FileExists(localFileNode.Path))
            {
                return false;
            }

            return new System.IO.FileInfo(localFileNode.Path).IsReadOnly;
        }

        /// <summary>
        /// Runs the lock-local-file operation; as with unlocking, the result is true only if
        /// OnSuccess ran before RunOperation returned.
        /// </summary>
        private bool LocalLockFile(INEFSLocalFileNode localFileNode)
        {
            bool success = false;
            var operation = OperationFactory.GetOperation(OperationType.锁定本地文件, LocalTree.FileWatcher, localFileNode, null);
            operation.OnSuccess += (object sender, OperationSuccEventArgs e) =>
            {
                success = true;
            };
            OperationFactory.RunOperation(operation);
            return success;
        }

        /// <summary>
        /// Creates the local node for a cloud node under the parent's linked local folder and
        /// records the link through LocalId. Returns null, after logging, when the parent is not
        /// linked or creation throws.
        /// </summary>
        private INEFSLocalNode NewLocalNode(INEFSCloudNode cloudNode)
        {
            var pNode = cloudNode.Parent.LocalNode;
            if (pNode != null)
            {
                try
                {
                    var localNode = cloudNode.ToLocalNode();
                    pNode.Add(localNode);
                    // Setting LocalId after the node is added links the pair; the local id becomes
                    // the key in the tree's local-id index.
                    cloudNode.LocalId = localNode.Id;
                    return localNode;
                }
                catch (Exception ex)
                {
                    this.LogInfo("本地节点创建失败，云端标识：{0}，云端路径：{1}，原因：{2}", cloudNode.Id, cloudNode.Path, ex);
                }
            }
            else
            {
                this.LogInfo("本地节点创建失败（父节点未创建），云端标识：{0}，云端路径：{1}", cloudNode.Id, cloudNode.Path);
            }
            return null;
        }

        /// <summary>
        /// Creates the local node first so the download task has a local target; CheckAndDown reads
        /// it back through cloudFileNode.LocalNode.
        /// </summary>
        private bool DownloadNew(INEFSCloudFileNode cloudFileNode)
        {
            // A folder result fails the cast and is treated as a failure.
            var localFileNode = this.NewLocalNode(cloudFileNode) as INEFSLocalFileNode;
            if (localFileNode != null)
            {
                return this.CheckAndDown(cloudFileNode, true);
            }
            else
            {
                this.LogInfo("下载任务创建失败，云端标识：{0}，云端路径：{1}", cloudFileNode.Id, cloudFileNode.Path);
            }
            return false;
        }

        /// <summary>
        /// Reacts to the removal of an unfinished download. The local node linked to that cloud
        /// file is removed from the local tree on the synchronize thread, but only if it did not
        /// come from the file system, so placeholder nodes for never-finished downloads disappear
        /// while real files stay.
        /// </summary>
        private void FileTransferMgr_OnRemoveTask(object sender, FileTransferTaskEventArgs e)
        {
            // Finished tasks, uploads and null tasks are ignored.
            if (e.Task == null || e.Task.State == TransferState.完成 || e.Task.TaskType != TransferTaskType.Down)
            {
                return;
            }
            INEFSLocalFileNode localFileNode = null;
            if (this.LocalTree.GetNodeByCloudId(e.Task.FileNode.Id, out localFileNode))
            {
                // Asynchronous, because this handler may run on a transfer thread and must not
                // wait for the synchronize thread.
                this.InvokeToAsync(() =>
                {
                    if (!localFileNode.FromFileSystem)
                    {
                        if (localFileNode.Parent != null)
                            localFileNode.Parent.Remove(localFileNode);
                    }
                }, (ex) =>
                {
                    if (ex != null)
                    {
                        this.LogError("移除任务时移除节点发生异常，本地标识：{0}，本地路径：{1}，异常：{2}", localFileNode.Id, localFileNode.Path, ex);
                    }
                });
            }
        }

        private bool CheckAndDown(INEFSCloudFileNode cloudFileNode, bool isNew)
        {
            var result = false;
            //检查节点，该节点进入下载队列
            var task = FileTransferMgr.Instance.GetDownloadTask(cloudFileNode);
            // Treated as success, so repeated compares while a download runs do not queue it
            // twice.
            if (task != null)
            {
                this.LogInfo("下载进度：{0}，云端标识：{1}，云端路径：{2}", task.Progress.ToString("P2"), cloudFileNode.Id, cloudFileNode.Path);
                result = true;
            }
            else
            {
                this.LogInfo("检测到云端文件需要下载，云端标识：{0}，云端路径：{1}", cloudFileNode.Id, cloudFileNode.Path);
                var localFileNode = cloudFileNode.LocalNode;
                if (localFileNode != null)
                {
                    // Marks the local file so moves and renames are held back and the pending
                    // state is visible until the download completes.
                    localFileNode.SyncStatus |= SyncStatus.ToDownload;

                    // isNew selects the task's origin: a new file's download versus a changed
                    // file's download.
                    task = new FileDownloadTask(cloudFileNode, isNew ? TransferOperationType.任务新建 : TransferOperationType.用户发起);
                    task.OnComplete += (sender, e) =>
                    {
                        // Completion is handed to the synchronize thread so node and index changes
                        // happen on the same thread as compares; the transfer callback waits for
                        // it and sees any exception.
                        this.InvokeToSync(() =>
                        {
                            try
                            {
                                try
                                {
                                    localFileNode.BeginUpdate();
                                    // The version recorded by the transfer becomes the local
                                    // version; EndUpdate(true) below lets the change take effect.
                                    localFileNode.Version = ((RALRETOLocalFileNode)localFileNode).TransferVersion;
                                    localFileNode.SyncStatus &= ~SyncStatus.ToDownload;
                                }
                                finally
                                {
                                    localFileNode.EndUpdate(true);
                                }
                                // Only when the downloaded version is the current cloud version is
                                // Modified cleared; if the cloud moved on meanwhile, the flag
                                // stays and a new download follows on a later pass.
                                if (cloudFileNode.Version == localFileNode.Version)
                                {
                                    //修改标识为不需要修改
                                    cloudFileNode.OperationCode &= ~OperationCode.Modified;
                                }
                            }
                            catch (Exception)
                            {
                                // A failure sets NeedCompare so the next sync revisits the file,
                                // and the exception is still rethrown to the transfer side.
                                this.NeedCompare = true;
                                throw;
                            }
                        });
                    };
                    FileTransferMgr.Instance.AddDownloadTask(task);
                    result = true;
                }
                else
                {
                    this.LogInfo("本地节点创建失败，下载任务创建失败，下次重试，云端标识：{0}，云端路径：{1}", cloudFileNode.Id, cloudFileNode.Path);
                }
            }

            return result;
        }

        /// <summary>
        /// Moves a local node to the unsynced area. For reasons other than Other the user is
        /// notified first. On success, a lock this user holds on the cloud file is released and the
        /// node is dropped from the local tree, except for a file whose download is still queued,
        /// which stays with its conflict flags cleared.
        /// </summary>
        private bool LocalMoveToNoSync(INEFSLocalNode localNode, MoveToNoSyncReason reason)
        {
            bool success = false;

            if (reason != MoveToNoSyncReason.Other)
            {
                NotificationTrigger.NotifyUserForMoveToNoSync(localNode, reason);
            }
            var operation = OperationFactory.GetOperation(OperationType.本地移动节点到未同步, LocalTree.FileWatcher, localNode, null);
            operation.OnSuccess += (object sender, OperationSuccEventArgs e) =>
            {
                INEFSCloudFileNode cloudNode = null;
                // GetNodeById only finds file nodes here, since the out parameter is a file node
                // type; for folders cloudNode stays null.
                if (this.GetNodeById(localNode.CloudId, out cloudNode) && this.LockByCurrentUser(cloudNode))
                {
                    //解锁文件
                    this.UnLockFile(cloudNode);
                }
                if (localNode.NodeType == NodeType.File)
                {
                    //要移动的是无法上传的文件，可能导致客户端上传文件卡死
                    if (cloudNode == null || !FileTransferMgr.Instance.ContainsDownloadTask(cloudNode))
                    {
                        // With no running download the node has nowhere to be synced, so it leaves
                        // the local tree.
                        localNode.Parent.Remove(localNode);
                    }
                    else
                    {
                        //状态修改为需要同步
                        localNode.OperationCode &= ~(OperationCode.ConflictBeenNoticed | OperationCode.ConflictSync);
                    }
                }
                else
                {
                    //要移动的是文件夹，可能导致客户端卡死
                    localNode.Parent.Remove(localNode);
                }
                // Set inside the handler, so the method returns true only if OnSuccess ran before
                // RunOperation returned.
                success = true;
            };
            OperationFactory.RunOperation(operation);
            return success;
        }

        /// <summary>
        /// A lock belongs to this user only when both the user id and this machine's MAC address
        /// match, so the same user's lock from another machine counts as foreign.
        /// </summary>
        private bool LockByCurrentUser(INEFSCloudFileNode cloudFileNode)
        {
            return cloudFileNode.Locker == GlobalResources.CurrentUser.user_id && cloudFileNode.LockerMac == GlobalResources.GetMacAddress();
        }

        /// <summary>
        /// Releases the cloud lock and, on success, clears the node's lock state so the tree
        /// matches the server without waiting for the next fetch.
        /// </summary>
        private bool UnLockFile(INEFSCloudFileNode cloudFileNode)
        {
            var success = false;
            var operation = OperationFactory.GetOperation(OperationType.解锁云端文件, this.LocalTree.FileWatcher, cloudFileNode, null);
            operation.OnSuccess += (object sender, OperationSuccEventArgs e) =>
            {
                cloudFileNode.UnLock();
                success = true;
            };
            OperationFactory.RunOperation(operation);
            return success;
        }

        /// <summary>
        /// Renames the local node to the cloud name through an operation; on success the local tree
        /// node is renamed and the cloud node's Renamed flag cleared, so the pass stops retrying
        /// it.
        /// </summary>
        private bool LocalRename(INEFSLocalNode localNode, INEFSCloudNode cloudNode)
        {
            var success = false;
            var operation = OperationFactory.GetOperation(OperationType.本地修改节点重命名, this.LocalTree.FileWatcher, localNode, cloudNode);
            operation.OnSuccess += (object sender, OperationSuccEventArgs e) =>
            {
                localNode.Rename(cloudNode.Name);
                // Goes through the local node's linked cloud node, which is expected to be the
                // cloudNode passed in.
                localNode.CloudNode.OperationCode &= ~OperationCode.Renamed;
                success = true;
            };
            OperationFactory.RunOperation(operation);
            return success;
        }

        /// <summary>
        /// Renames a local node to a conflict name chosen by the operation, passed back in e.Tag.
        /// The tree records it as a new node under that name: files get a new node flagged Created
        /// and Modified so they are uploaded, folders get a new Created node that takes over the
        /// old children.
        /// </summary>
        private bool LocalRenameConflict(INEFSLocalNode localNode)
        {
            var success = false;
            var operation = OperationFactory.GetOperation(OperationType.本地修改节点名为冲突名, LocalTree.FileWatcher, localNode, null);
            operation.OnSuccess += (object sender, OperationSuccEventArgs e) =>
            {
                var parent = localNode.Parent;

                if (localNode.NodeType == NodeType.File)
                {
                    INEFSCloudNode cloudNode = null;
                    // If the old file's cloud node still has a download queued, the old local node
                    // is kept, with its conflict flags cleared, so the download has a target;
                    // otherwise it is removed.
                    var needCompareAgain = this.GetNodeById(localNode.CloudId, out cloudNode) && FileTransferMgr.Instance.ContainsDownloadTask(cloudNode as INEFSCloudFileNode);
                    //在本地进行状态重置
                    if (!needCompareAgain)
                    {
                        parent.Remove(localNode);
                    }
                    else
                    {
                        localNode.OperationCode &= ~OperationCode.ConflictSync;
                        localNode.OperationCode &= ~OperationCode.ConflictBeenNoticed;
                    }
                    //新节点
                    var newNode = new RALRETOLocalFileNode(this.LocalTree, CysaLiaLib.RALRETOWatcher.RALRETOFileInfo.Create(Microsoft.VisualBasic.FileIO.FileSystem.CombinePath(parent.Path, e.Tag as string)));
                    // Created plus Modified makes the renamed file look like a new local file with
                    // content to upload.
                    newNode.OperationCode |= OperationCode.Created | OperationCode.Modified;
                    parent.Add(newNode);
                }
                else
                {
                    //新节点
                    var newNode = new RALRETOLocalFolderNode(this.LocalTree, CysaLiaLib.RALRETOWatcher.RALRETODirectoryInfo.Create(Microsoft.VisualBasic.FileIO.FileSystem.CombinePath(parent.Path, e.Tag as string)));
                    newNode.OperationCode |= OperationCode.Created;
                    parent.Add(newNode);
                    // Children are copied out first because adding them to the new folder takes
                    // them out of the old one while it is being read.
                    var children = (localNode as INEFSLocalFolderNode).ToArray();
                    foreach (var child in children)
                    {
                        ((ICollection<INEFSLocalNode>)newNode).Add(child);
                    }
                    //在本地进行状态重置
                    parent.Remove(localNode);
                }
                success = true;
            };
            OperationFactory.RunOperation(operation);
            return success;
        }

        /// <summary>
        /// Renames a local node to another name chosen by the operation and passed back in e.Tag.
        /// Unlike a conflict rename, the node keeps its identity and link, and only its Renamed
        /// flag is cleared.
        /// </summary>
        private bool LocalRenameNew(INEFSLocalNode localNode)
        {
            var success = false;
            var operation = OperationFactory.GetOperation(OperationType.本地修改节点名为其他名称, LocalTree.FileWatcher, localNode, null);
            operation.OnSuccess += (object sender, OperationSuccEventArgs e) =>
            {
                localNode.Rename(e.Tag as string);
                localNode.OperationCode &= ~OperationCode.Renamed;
                success = true;
            };
            OperationFactory.RunOperation(operation);
            return success;
        }

        /// <summary>
        /// Moves a local node into the target local folder through an operation; on success the
        /// tree node is moved and the linked cloud node's Moved flag cleared.
        /// </summary>
        private bool LocalMove(INEFSLocalNode localSrcNode, INEFSLocalFolderNode localDesNode)
        {
            var success = false;
            var operation = OperationFactory.GetOperation(OperationType.本地节点移动, LocalTree.FileWatcher, localSrcNode, localDesNode);
            operation.OnSuccess += (object sender, OperationSuccEventArgs e) =>
            {
                localSrcNode.MoveTo(localDesNode);
                localSrcNode.CloudNode.OperationCode &= ~OperationCode.Moved;
                success = true;
            };
            OperationFactory.RunOperation(operation);
            return success;
        }

        /// <summary>
        /// Creates the local folder through an operation, then adds the matching local tree node
        /// and links it; clearing Created keeps the folder from being created twice.
        /// </summary>
        private bool LocalNewFolder(INEFSCloudFolderNode cloudFolderNode)
        {
            var success = false;
            var operation = OperationFactory.GetOperation(OperationType.本地新建文件夹, this.LocalTree.FileWatcher, cloudFolderNode, null);
            operation.OnSuccess += (object sender, OperationSuccEventArgs e) =>
            {
                this.NewLocalNode(cloudFolderNode);
                cloudFolderNode.OperationCode &= ~OperationCode.Created;
                success = true;
            };
            OperationFactory.RunOperation(operation);
            return success;
        }

        /// <summary>
        /// Deletes a local node and, on success, removes its cloud node from the cloud tree as
        /// well. A node with no cloud link first triggers a no-permission notice on its parent
        /// folder. A file still waiting for its first download that never reached the file system
        /// is only dropped from the tree and true is returned.
        /// </summary>
        private bool LocalDelete(INEFSLocalNode localNode)
        {
            bool success = false;

            //尝试向文件所在的文件夹弹出通知窗口(如果没有上传权限，那么不会创建实际意义上的本地节点，做此提示便于用户得知自己其实没有权限)
            if (string.IsNullOrWhiteSpace(localNode.CloudId) && localNode.Parent != null)
            {
                NotificationTrigger.Notify(NotifyCase.NoCreatPermission, localNode.Parent);
            }

            #region 处理未与cloud关联的下载一半的文件被意外删除
            if (localNode.NodeType == CysaLiaLib.Sync.NodeType.File)
            {
                var file = localNode as INEFSLocalFileNode;

                // Such a file never reached the file system, so there is nothing to delete on
                // disk; dropping the node keeps it from staying in the downloading state forever.
                if ((file.SyncStatus == SyncStatus.ToDownload) && !file.FromFileSystem)//下载中被意外删掉导致无法收到下载进度100%的消息从而一直处于下载中的状态
                {
                    if (localNode.Parent != null)
                    {
                        localNode.Parent.Remove(localNode);
                        CysaLiaLib.Utility.Log.GetDefaultLog().InfoFormat("文件[{0}]还未下载完就被删除", localNode.Name);
                    }
                    return true;
                }
            }
            #endregion

            var operation = OperationFactory.GetOperation(OperationType.本地节点删除, this.LocalTree.FileWatcher, localNode, null);
            operation.OnSuccess += (object sender, OperationSuccEventArgs e) =>
            {
                // The cloud node goes first, while localNode.CloudNode can still be followed.
                var cloudNodeOfLocalFile = localNode.CloudNode;
                if (cloudNodeOfLocalFile != null)
                {
                    cloudNodeOfLocalFile.Parent.Remove(cloudNodeOfLocalFile);
                }

                localNode.Parent.Remove(localNode);
                success = true;
            };
            OperationFactory.RunOperation(operation);

            return success;
        }

        /// <summary>
        /// Deletes a local folder like LocalDelete but leaves the cloud nodes in the tree, so
        /// MoveFolderToSubset can recreate them afterwards.
        /// </summary>
        private bool OnlyLocalDelete(INEFSLocalFolderNode localFolderNode)
        {
            bool success = false;
            var operation = OperationFactory.GetOperation(OperationType.本地节点删除, this.LocalTree.FileWatcher, localFolderNode, null);
            operation.OnSuccess += (object sender, OperationSuccEventArgs e) =>
            {
                localFolderNode.Parent.Remove(localFolderNode);
                success = true;
            };
            OperationFactory.RunOperation(operation);

            return success;
        }

        /// <summary>
        /// Reports whether a file cannot be opened for exclusive read-write access, or, for a
        /// folder, whether any file beneath it cannot; paths missing on disk count as unlocked.
        /// </summary>
        private bool CheckNodeLocked(INEFSLocalNode localNode)
        {
            if (localNode is INEFSLocalFileNode)
            {
                if (!Microsoft.VisualBasic.FileIO.FileSystem.FileExists(localNode.Path))
                {
                    return false;
                }
                try
                {
                    // Opening with FileShare.None fails while any other handle is open, and any
                    // exception here is read as locked.
                    using (var fileStream = System.IO.File.Open(localNode.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                    }
                    return false;
                }
                catch
                {
                    return true;
                }
            }
            else
            {
                if (!System.IO.Directory.Exists(localNode.Path))
                {
                    return false;
                }
                var children = (localNode as INEFSLocalFolderNode).ToArray();
                foreach (var child in children)
                {
                    if (this.CheckNodeLocked(child))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True if the file, or any file beneath the folder, is flagged Modifying, meaning an edit
        /// is still in progress; finished edits do not count.
        /// </summary>
        private bool CheckModifying(INEFSLocalNode localNode)
        {
            if (localNode is INEFSLocalFileNode)
            {
                return localNode.OperationCode.HasFlag(OperationCode.Modifying);
            }
            else
            {
                var children = (localNode as INEFSLocalFolderNode).ToArray();
                foreach (var child in children)
                {
                    if (this.CheckModifying(child))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Like CheckModifying but also counts finished edits not yet uploaded (Modified); a folder
        /// with no files returns false.
        /// </summary>
        private bool CheckModified(INEFSLocalNode localNode)
        {
            if (localNode is INEFSLocalFileNode)
            {
                return localNode.OperationCode.HasFlag(OperationCode.Modified) || localNode.OperationCode.HasFlag(OperationCode.Modifying);
            }
            else
            {
                var children = (localNode as INEFSLocalFolderNode).ToArray();
                foreach (var child in children)
                {
                    if (this.CheckModified(child))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Cancels any transfer task and pending file analysis for the local node, so a node about
        /// to be deleted or set aside is not still being uploaded, downloaded or hashed.
        /// </summary>
        private void RemoveTask(INEFSLocalNode localNode)
        {
            FileTransferMgr.Instance.RemoveTask(localNode);
            FileAnalyzer.Instance.Remove(localNode);
        }
        #endregion

        #region 执行事件

        private void CallEventHandler(NodeChangedEventType eventType, INEFSCloudNode cloudNode, string oldPath = "")
        {
            if (this.NodeChanged != null)
            {
                try
                {
                    // An empty oldPath means the old and new paths are the same.
                    this.NodeChanged.Invoke(this, new RALRETOTreeEventArgs(eventType, cloudNode.NodeType, cloudNode.Id, string.IsNullOrEmpty(oldPath) ? cloudNode.Path : oldPath, cloudNode.LocalNode == null ? string.Empty : cloudNode.LocalNode.Path, cloudNode.Path, cloudNode.OperationCode, cloudNode is INEFSCloudFileNode ? ((cloudNode as INEFSCloudFileNode).LocalNode == null ? SyncStatus.ToDownload : (cloudNode as INEFSCloudFileNode).LocalNode.SyncStatus) : SyncStatus.Sync, cloudNode.Locked));
                }
                catch (Exception ex)
                {
                    this.LogException(ex, "触发事件{0}发生异常", "SynchronizedChanged");
                }
            }
        }

        /// <summary>
        /// Persists a node's new operation code and raises the event, but only for nodes still
        /// indexed in this tree; removed nodes are ignored.
        /// </summary>
        public void OnNodeOperationCodeChanged<TFNode>(TFNode node) where TFNode : INEFSCloudNode
        {
            if (this.IsChild(node))
            {
                node.DbInsertOrUpdate();
                this.CallEventHandler(NodeChangedEventType.NodeOperationCodeChanged, node);
            }
        }

        /// <summary>
        /// Persists a file node's new lock state and raises the event, again only for nodes still
        /// indexed.
        /// </summary>
        public void OnFileNodeLockedChanged<TFNode>(TFNode node) where TFNode : INEFSCloudFileNode
        {
            if (this.IsChild(node))
            {
                node.DbInsertOrUpdate();
                this.CallEventHandler(NodeChangedEventType.FileNodeLockedChanged, node);
            }
        }

        /// <summary>
        /// Membership is checked by scanning all indexed nodes with the default equality of the
        /// node type; the cost grows with the size of the tree.
        /// </summary>
        public bool IsChild(INEFSCloudNode cloudNode)
        {
            if (cloudNode == null)
            {
                return false;
            }

            return this._idDic.Values.Contains(cloudNode);
        }

        /// <summary>
        /// A node that is not a cloud node becomes null under the cast and so is never a child.
        /// </summary>
        bool INEFSTree.IsChild(INEFSNode ralretoNode)
        {
            return this.IsChild(ralretoNode as INEFSCloudNode);
        }

        /// <summary>
        /// Registers a node and all its descendants in the indexes, persists each one and raises
        /// NodeAdded for each. Throws for null, for a node from another tree, and when the id, path
        /// or linked local id is already indexed. Files with an MD5 are also added to the MD5
        /// index.
        /// </summary>
        public void OnNodeAdded<TFNode>(TFNode node) where TFNode : INEFSCloudNode
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (!object.ReferenceEquals(node.Tree, this))
            {
                throw new ArgumentException("节点必须来自当前树", "node.Tree");
            }

            // Id is checked first; the same object added twice fails here.
            if (!this._idDic.TryAdd(node.Id, node))
            {
                throw new InvalidOperationException("已存在标识为：" + node.Id + "的节点");
            }

            if (!this._pathDic.TryAdd(node.Path, node))
            {
                throw new InvalidOperationException("已存在路径为：" + node.Path + "的节点");
            }

            // An empty LocalId means the node is not linked yet and is left out of the local-id
            // index.
            if (!string.IsNullOrEmpty(node.LocalId) && !this._localIdDic.TryAdd(node.LocalId, node))
            {
                throw new InvalidOperationException("已存在关联到本地标识：" + node.LocalId + "的节点");
            }

            node.DbInsertOrUpdate();
            this.CallEventHandler(NodeChangedEventType.NodeAdded, node);

            // Folders recurse into their current children, so adding a populated folder registers
            // its whole subtree with one call.
            if (node.NodeType == NodeType.Folder)
            {
                INEFSCloudFolderNode innerNode = node as INEFSCloudFolderNode;
                foreach (var p in innerNode)
                {
                    this.OnNodeAdded(p);
                }
            }
            else
            {
                var innerNode = node as INEFSCloudFileNode;
                if (!string.IsNullOrEmpty(innerNode.MD5))
                {
                    this.AddMD5(innerNode);
                }
            }
        }

        /// <summary>
        /// Moves a node's entry in the path index from oldPath to its current path, then persists
        /// it and raises NodePathChanged with the old path. Does nothing when the path did not
        /// change or the node is not indexed; throws if the old entry is missing or another object,
        /// or if the new path is taken.
        /// </summary>
        public void OnNodePathChanged<TFNode>(string oldPath, TFNode node) where TFNode : INEFSCloudNode
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (!object.ReferenceEquals(node.Tree, this))
            {
                throw new ArgumentException("节点必须来自当前树", "node.Tree");
            }
            // The guard order matters: unchanged paths return before the index is touched.
            if (oldPath == node.Path || !this.IsChild(node))
                return;

            INEFSCloudNode tmp = null;
            if (!this._pathDic.TryGetValue(oldPath, out tmp))
            {
                throw new InvalidOperationException("不存在路径为：" + oldPath + "的节点");
            }
            if (!object.ReferenceEquals(tmp, node))
            {
                throw new InvalidOperationException("路径为：" + oldPath + "的节点与指定节点不是同一个节点对象");
            }
            if (this._pathDic.ContainsKey(node.Path))
            {
                throw new InvalidOperationException("已存在路径为：" + node.Path + "的节点");
            }

            //更换映射
            if (!this._pathDic.TryRemove(oldPath, out tmp))
            {
                // Remove-then-add keeps one entry per node even when the path changed only in a
                // way the dictionary keys tell apart.
                throw new InvalidOperationException("移除路径为：" + oldPath + "的节点失败");
            }
            if (!this._pathDic.TryAdd(node.Path, node))
            {
                throw new InvalidOperationException("添加路径为：" + node.Path + "的节点失败");
            }

            // Persisted after the index update so storage reflects the path the tree now uses.
            node.DbInsertOrUpdate();
            this.CallEventHandler(NodeChangedEventType.NodePathChanged, node, oldPath);
        }

        /// <summary>
        /// Adds the file to the list for its MD5, creating the list when the hash is new; a file
        /// already in the list is not added twice.
        /// </summary>
        private void AddMD5(INEFSCloudFileNode fileNode)
        {
            this._md5Dic.AddOrUpdate(fileNode.MD5, (md5) =>
            {
                return new List<INEFSCloudFileNode>() { fileNode };
            }, (md5, list) =>
            {
                // Runs inside the dictionary's update callback; the existing list is modified in
                // place and returned.
                if (!list.Contains(fileNode))
                {
                    list.Add(fileNode);
                }
                return list;
            });
        }

        /// <summary>
        /// Takes the file out of the list for oldMd5 and drops the key once the list is empty, so
        /// GetNodeByMD5 does not report hashes no file carries.
        /// </summary>
        private void RemoveMD5(string oldMd5, INEFSCloudFileNode fileNode)
        {
            List<INEFSCloudFileNode> list = null;
            if (this._md5Dic.TryGetValue(oldMd5, out list))
            {
                list.Remove(fileNode);
                if (list.Count < 1)
                {
                    this._md5Dic.TryRemove(oldMd5, out list);
                }
            }
        }

        /// <summary>
        /// Moves a file node between MD5 lists when its hash changes and persists it. Throws for
        /// null or foreign nodes; does nothing for nodes not indexed or with an unchanged hash.
        /// Empty hashes are never indexed, so going from empty to a value only adds, and the
        /// reverse only removes.
        /// </summary>
        public void OnFileNodeMD5Changed(string oldMd5, INEFSCloudFileNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (!object.ReferenceEquals(node.Tree, this))
            {
                throw new ArgumentException("节点必须来自当前树", "node.Tree");
            }
            if (!this.IsChild(node))
                return;

            //节点md5为null
            if (oldMd5 == node.MD5)
                return;

            // Example: "" to a hash skips the removal and only adds the file under the new hash.
            if (!string.IsNullOrEmpty(oldMd5))
            {
                this.RemoveMD5(oldMd5, node);
            }
            if (!string.IsNullOrEmpty(node.MD5))
            {
                this.AddMD5(node);
            }

            node.DbInsertOrUpdate();
        }

        /// <summary>
        /// Removes a node and all its descendants from every index, deletes them from storage and
        /// raises NodeRemoved for each. Throws if the node is null, from another tree, or if any
        /// index entry is missing or holds another object. Files with an MD5 leave the MD5 index
        /// too.
        /// </summary>
        public void OnNodeRemoved<TFNode>(TFNode node) where TFNode : INEFSCloudNode
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (!object.ReferenceEquals(node.Tree, this))
            {
                throw new ArgumentException("节点必须来自当前树", "node.Tree");
            }

            INEFSCloudNode tmp = null;
            if (!this._idDic.TryGetValue(node.Id, out tmp))
            {
                throw new InvalidOperationException("不存在标识为：" + node.Id + "的节点");
            }
            if (!object.ReferenceEquals(tmp, node))
            {
                throw new InvalidOperationException("标识为：" + node.Id + "的节点与指定节点不是同一个节点对象");
            }
            if (!this._pathDic.TryGetValue(node.Path, out tmp))
            {
                throw new InvalidOperationException("不存在路径为：" + node.Path + "的节点");
            }
            if (!object.ReferenceEquals(tmp, node))
            {
                throw new InvalidOperationException("路径为：" + node.Path + "的节点与指定节点不是同一个节点对象");
            }
            // The local link is checked and removed before the id and path entries, so a mismatch
            // throws before those two indexes are changed.
            if (!string.IsNullOrEmpty(node.LocalId))
            {
                if (!this._localIdDic.TryGetValue(node.LocalId, out tmp))
                {
                    throw new InvalidOperationException("不存在与本地标识：" + node.LocalId + "关联的节点");
                }
                if (!object.ReferenceEquals(tmp, node))
                {
                    throw new InvalidOperationException("与本地标识：" + node.LocalId + "关联的节点与指定节点不是同一个节点对象");
                }
                if (!this._localIdDic.TryRemove(node.LocalId, out tmp))
                {
                    throw new InvalidOperationException("移除与本地标识：" + node.LocalId + "关联的节点失败");
                }
            }

            if (!this._idDic.TryRemove(node.Id, out tmp))
            {
                throw new InvalidOperationException("移除标识为：" + node.Id + "的节点失败");
            }
            if (!this._pathDic.TryRemove(node.Path, out tmp))
            {
                throw new InvalidOperationException("移除路径为：" + node.Path + "的节点失败");
            }

            // Storage is cleared after the indexes, and the event is raised while the node still
            // carries its path for listeners.
            node.DbDelete();
            this.CallEventHandler(NodeChangedEventType.NodeRemoved, node);

            // Children are removed after the parent, walking the folder's current children
            // recursively.
            if (node.NodeType == NodeType.Folder)
            {
                INEFSCloudFolderNode innerNode = node as INEFSCloudFolderNode;
                foreach (var p in innerNode)
                {
                    this.OnNodeRemoved(p);
                }
            }
            else
            {
                var innerNode = node as INEFSCloudFileNode;
                if (!string.IsNullOrEmpty(innerNode.MD5))
                {
                    this.RemoveMD5(innerNode.MD5, innerNode);
                }
            }
        }

        /// <summary>
        /// Records a newly set local link in the local-id index and persists the node. Throws if
        /// the node is null, foreign or has an empty LocalId, or if the local id is already linked
        /// to another cloud node; ignored for nodes not indexed.
        /// </summary>
        public void OnSetLocalNode(INEFSCloudNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (!object.ReferenceEquals(node.Tree, this))
            {
                throw new ArgumentException("节点必须来自当前树", "node.Tree");
            }
            if (!this.IsChild(node))
                return;

            if (string.IsNullOrEmpty(node.LocalId))
            {
                throw new InvalidOperationException("本地节点标识为空");
            }

            INEFSCloudNode tmp = null;
            // Linking the same pair again passes this check; TryAdd then fails and nothing is
            // written.
            if (this._localIdDic.TryGetValue(node.LocalId, out tmp) && !object.ReferenceEquals(tmp, node))
            {
                throw new InvalidOperationException("已存在关联到本地标识：" + node.LocalId + "的节点");
            }

            if (this._localIdDic.TryAdd(node.LocalId, node))
            {
                node.DbInsertOrUpdate();
            }
        }

        /// <summary>
        /// Removes the local-id entry for a link that was cleared and persists the formerly linked
        /// node. Throws for an empty id or when no node is linked to it.
        /// </summary>
        public void OnUnSetLocalNode(string oldLocalId)
        {
            if (string.IsNullOrEmpty(oldLocalId))
            {
                throw new InvalidOperationException("本地节点标识为空");
            }

            INEFSCloudNode tmp = null;
            if (!this._localIdDic.TryRemove(oldLocalId, out tmp))
            {
                throw new InvalidOperationException("未找到关联本地标识：" + oldLocalId + "的节点");
            }

            tmp.DbInsertOrUpdate();
        }

        /// <summary>
        /// Looks up a node by cloud id; returns false both when the id is unknown and when the node
        /// is not of the requested type, so callers can ask for a file or folder directly.
        /// </summary>
        public bool GetNodeById<TFNode>(string id, out TFNode node) where TFNode : INEFSCloudNode
        {
            node = default(TFNode);
            INEFSCloudNode tmpNode = null;
            if (this._idDic.TryGetValue(id, out tmpNode))
            {
                if (tmpNode is TFNode)
                {
                    node = (TFNode)tmpNode;
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Same as GetNodeById, keyed by linked local id.
        /// </summary>
        public bool GetNodeByLocalId<TFNode>(string localId, out TFNode node) where TFNode : INEFSCloudNode
        {
            node = default(TFNode);
            INEFSCloudNode tmpNode = null;
            if (this._localIdDic.TryGetValue(localId, out tmpNode))
            {
                if (tmpNode is TFNode)
                {
                    node = (TFNode)tmpNode;
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns a copy of the nodes with this MD5, so callers can enumerate it while the index
        /// changes; an unknown hash gives an empty array and false.
        /// </summary>
        public bool GetNodeByMD5(string md5, out IEnumerable<INEFSCloudFileNode> nodes)
        {
            List<INEFSCloudFileNode> list = null;
            if (this._md5Dic.TryGetValue(md5, out list))
            {
                nodes = list.ToArray();
                return true;
            }

            nodes = new INEFSCloudFileNode[0];
            return false;
        }

        /// <summary>
        /// Same as GetNodeById, keyed by full cloud path.
        /// </summary>
        public bool GetNodeByPath<TFNode>(string path, out TFNode node) where TFNode : INEFSCloudNode
        {
            node = default(TFNode);
            INEFSCloudNode tmpNode = null;
            if (this._pathDic.TryGetValue(path, out tmpNode))
            {
                if (tmpNode is TFNode)
                {
                    node = (TFNode)tmpNode;
                    return true;
                }
                return false;
            }
            return false;
        }
        #endregion

        #region 日志
        /// <summary>
        /// Prefixes messages with the type name and this tree's name before formatting; the other
        /// logging helpers follow the same pattern at their levels.
        /// </summary>
        private void LogInfo(string log, params object[] args)
        {

            CysaLiaLib.Utility.Log.GetDefaultLog().InfoFormat(string.Format("[{0}][{1}]：{2}", this.GetType().Name, this.Name, log), args);
        }

        private void LogDebug(string log, params object[] args)
        {
            CysaLiaLib.Utility.Log.GetDefaultLog().DebugFormat(string.Format("[{0}][{1}]：{2}", this.GetType().Name, this.Name, log), args);
        }

        private void LogWarn(string log, params object[] args)
        {
            CysaLiaLib.Utility.Log.GetDefaultLog().WarnFormat(string.Format("[{0}][{1}]：{2}", this.GetType().Name, this.Name, log), args);
        }

        private void LogError(string log, params object[] args)
        {
            CysaLiaLib.Utility.Log.GetDefaultLog().ErrorFormat(string.Format("[{0}][{1}]：{2}", this.GetType().Name, this.Name, log), args);

        }

        /// <summary>
        /// Formats the message with its arguments first and passes the exception separately, so the
        /// log keeps its stack trace.
        /// </summary>
        private void LogException(Exception exception, string log, params object[] args)
        {
            CysaLiaLib.Utility.Log.GetDefaultLog().Error(string.Format("[{0}][{1}]：{2}", this.GetType().Name, this.Name, string.Format(log, args)), exception);
        }
        #endregion

        /// <summary>
        /// Tears the tree down: raises NodeRemoved for the root if NodeAdded was raised, unhooks
        /// the controller, transfer and listener events, stops the listener, cancels queued
        /// cross-thread actions, clears NodeChanged subscribers, asks the event thread to stop and
        /// releases the database helper if one was created.
        /// </summary>
        public void Dispose()
        {
            if (this._callTreeRootNodeAddedEvent)
            {
                this._callTreeRootNodeAddedEvent = false;
                this.CallEventHandler(NodeChangedEventType.NodeRemoved, this);
            }
            if (this.Controller != null)
            {
                this.Controller.CreateTree -= ControllerCreateTree;
                this.Controller.Synchronize -= ControllerSynchronize;
            }
            FileTransferMgr.Instance.OnRemoveTask -= FileTransferMgr_OnRemoveTask;
            // The cloud listener started by a successful creation is stopped and let go.
            this._cloudListener.Stop();
            // Unhooked after Stop so late notifications no longer queue events.
            this._cloudListener.Notified -= CloudListener_Notified;
            // Callers still waiting for the synchronize thread are released.
            SyncInvokeAction invokeAction;
            while (this._syncInvoke.TryDequeue(out invokeAction))
            {
                invokeAction.Cancel();
            }
            // Subscribers are dropped so the tree no longer raises NodeChanged to them.
            this.NodeChanged = null;
            if (this._handleEventTask != null)
            {
                // NotifyStop asks the thread to end; HandleEvent also checks NeedStop before
                // running an update after a pause.
                this._handleEventTask.NotifyStop();
            }
            if (this._dbHelper != null)
            {
                this._dbHelper.Dispose();
            }
        }
    }
}
