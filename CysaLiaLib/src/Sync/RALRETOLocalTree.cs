/*
 * Keeps an in-memory mirror of one project folder, with indices by id, path, cloud id and MD5, and
 * runs queued work on the synchronize thread. The constructor hooks the controller's CreateTree
 * and Synchronize events, creates the watcher and indexes the root. On CreateTree the tree loads
 * database rows first, then scans the disk, and starts the watcher only if that finished. Nodes
 * report their changes through the On* methods, which update the indices, persist the node and
 * raise NodeChanged. Dispose unhooks everything and cancels actions still waiting in the queue.
 */
namespace CysaLiaLib.Sync
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using CysaLiaLib.Connection.BIM;
    using CysaLiaLib.Db;
    using CysaLiaLib.PublicInformModules;
    using CysaLiaLib.RALRETOWatcher;
    using CysaLiaLib.Utility;

    /// <summary>
    /// The local side of a project: the project folder is the root node, and the tree owns the
    /// watcher and the id, path, cloud-id and MD5 indices of every node below it. It is loaded
    /// from the database and then from the disk, so changes made while the client was not running
    /// show as Created, Modified or Deleted.
    /// </summary>
    [DbUpdate(TableType.LocalProject)]
    internal partial class RALRETOLocalTree : RALRETOLocalFolderNode, INEFSLocalTree
    {
        /// <summary>
        /// Node id to node. IsChild also checks reference equality against this index, so a
        /// different object with the same id does not count as part of the tree.
        /// </summary>
        private ConcurrentDictionary<string, INEFSLocalNode> _idDic = new ConcurrentDictionary<string, INEFSLocalNode>();
        /// <summary>
        /// Path to node, compared case-insensitively. Two nodes whose paths differ only in case
        /// collide here, and OnNodeAdded then throws.
        /// </summary>
        private ConcurrentDictionary<string, INEFSLocalNode> _pathDic = new ConcurrentDictionary<string, INEFSLocalNode>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cloud id to local node. Writes use the indexer, so the last node assigned a cloud id
        /// wins the entry.
        /// </summary>
        private ConcurrentDictionary<string, INEFSLocalNode> _cloudIdDic = new ConcurrentDictionary<string, INEFSLocalNode>();
        /// <summary>
        /// MD5 to every file node with that hash. Each list is locked on its own, and an entry is
        /// dropped once its list is empty.
        /// </summary>
        private ConcurrentDictionary<string, List<INEFSLocalFileNode>> _md5Dic = new ConcurrentDictionary<string, List<INEFSLocalFileNode>>();
        /// <summary>
        /// Actions from InvokeToSync and InvokeToAsync wait here until HandleInvoke runs them on
        /// the synchronize thread.
        /// </summary>
        private ConcurrentQueue<SyncInvokeAction> _syncInvoke = new ConcurrentQueue<SyncInvokeAction>();

        string INEFSTree.Id => Id;
        string INEFSLocalTree.Id => Id;

        public RALRETOSyncController Controller { get; private set; }
        INEFSSyncController INEFSTree.Controller => Controller;

        public RALRETOCloudTree CloudTree => Controller.CloudTree;
        INEFSCloudTree INEFSLocalTree.CloudTree => CloudTree;

        public INEFSLocalWatcher FileWatcher { get; private set; }

        public Project ProjectInfo => Controller.ProjectInfo;

        public bool Creating { get; private set; }

        public bool Created { get; private set; }

        public bool Updating { get; internal set; }

        [DbColumn(DbColName.PROJECT_ROLE)]
        public int ProjectRoleCode
        {
            // Is 0 when the controller has no project (the sync root) or the project carries no
            // member info.
            get { return ProjectInfo != null && ProjectInfo.memberInfo != null ? ProjectInfo.memberInfo.roleCd : 0; }
        }

        public event EventHandler<RALRETOTreeEventArgs> NodeChanged;

        /// <summary>
        /// The tree is stable across restarts: its id is the project id (the root path for the
        /// sync root, which has no project).
        /// </summary>
        public RALRETOLocalTree(RALRETOSyncController controller, RALRETODirectoryInfo rootInfo)
            : base(null, controller.ProjectInfo != null ? controller.ProjectInfo.prjId : rootInfo.FullName, rootInfo)
        {
            // Must be set before OnNodeAdded below, which rejects any node whose Tree is not this
            // instance.
            Tree = this;
            Controller = controller;
            Controller.CreateTree += ControllerCreateTree;
            Controller.Synchronize += ControllerSynchronize;
            // The watcher is only created here; it is started in ControllerCreateTree once loading
            // succeeds with a database.
            FileWatcher = new RALRETOLocalWatcher(rootInfo.FullName);
            AttachWatcher();
            // Puts the root into the id and path indices, writes it and raises NodeAdded,
            // recursing over any children it already holds.
            OnNodeAdded(this);
        }

        /// <summary>
        /// Subscribes the tree to its watcher's events.
        /// </summary>
        partial void AttachWatcher();

        partial void DetachWatcher();

        #region 创建树
        private void ControllerCreateTree(object sender, CancelSyncEventArgs e)
        {
            // Creation runs at most once; later CreateTree events return here once either the
            // controller or this tree is marked created.
            if (Controller.Created || Created)
                return;
            // The finally block resets Creating even when loading throws, so the flag cannot stay
            // set.
            Creating = true;
            try
            {
                // Without a database the tree counts as created with nothing loaded. With one, a
                // cancelled load leaves Created false, so the next CreateTree event retries.
                Created = !Controller.DbEnabled || CreateInternal(e);
            }
            finally
            {
                Creating = false;
            }
            // A tree without a database never starts its watcher.
            if (Created && Controller.DbEnabled)
                FileWatcher.Start();
        }

        private bool CreateInternal(CancelSyncEventArgs e)
        {
            List<ResourceInfo> rows;
            using (var db = Entity.FactorySet.ComFactory.CreateDBHelper())
            {
                // Every stored row of this project is read in one query, including the root's own
                // row, which LoadRows skips.
                rows = db.GetAllResourcesOfProject(Id);
                // A project folder missing when the tree was built (a new root) holds none of the
                // rows: they are dropped, not taken as files the user deleted.
                if (!Info.Exists)
                {
                    rows.ForEach(row => db.DeleteResource(row.id));
                    rows.Clear();
                }
            }
            // Root info is refreshed from the disk only after the existence check above, so that
            // check reflects the folder as it was when the tree was built.
            Update(RALRETODirectoryInfo.Create(Path));
            if (e.Token.IsCancellationRequested)
                return false;
            // Rows load before the disk scan, so ScanDisk marks as Created only entries the
            // database did not know. In the reverse order, every file on the disk would count as
            // new.
            LoadRows(rows, e);
            if (e.Token.IsCancellationRequested)
                return false;
            ScanDisk(this, e);
            return !e.Token.IsCancellationRequested;
        }

        /// <summary>
        /// Rows sorted by path put each parent before its children. A row without its parent, or
        /// with a sibling of the same name, is dropped from the database.
        /// </summary>
        private void LoadRows(List<ResourceInfo> rows, CancelSyncEventArgs e)
        {
            var gone = new List<RALRETOLocalNodeBase>();
            using (var db = Entity.FactorySet.ComFactory.CreateDBHelper())
            {
                // Ordinal order puts a parent's path before any path that extends it, for example
                // "A" before "A\b", so the parent is already in the tree when its child's row
                // comes up.
                foreach (var row in rows.Where(p => p.id != Id).OrderBy(p => p.path, StringComparer.Ordinal))
                {
                    if (e.Token.IsCancellationRequested)
                        return;
                    RALRETOLocalFolderNode parent;
                    // GetNodeById only succeeds for a folder node, so a row whose parent id names
                    // a file is dropped as well.
                    if (string.IsNullOrEmpty(row.parentId) || !GetNodeById(row.parentId, out parent) || parent.GetNodeByName<INEFSLocalNode>(row.name) != null)
                    {
                        LogError("本地数据库节点无法加载，删除之，父标识：{0}，标识：{1}，名称：{2}", row.parentId, row.id, row.name);
                        db.DeleteResource(row.id);
                        continue;
                    }
                    // The child's path comes from the parent node's path plus the row name; the
                    // row's stored path is only used for sorting.
                    string path = Microsoft.VisualBasic.FileIO.FileSystem.CombinePath(parent.Path, row.name);
                    RALRETOLocalNodeBase node;
                    if (row.type == (int)NodeType.Folder)
                    {
                        // A folder missing from the disk still gets a node, built from
                        // non-existing info, so that it can be flagged below.
                        node = new RALRETOLocalFolderNode(this, row.id, Directory.Exists(path) ? RALRETODirectoryInfo.Create(path) : new RALRETODirectoryInfo(path, false));
                    }
                    else
                    {
                        var fileInfo = RALRETOFileInfo.Create(path);
                        if (!fileInfo.Exists)
                        {
                            // A file missing from the disk keeps the stored times (as UTC ticks)
                            // and the stored size, so events and later comparisons still see the
                            // last known values.
                            fileInfo = new RALRETOFileInfo(path, false)
                            {
                                CreationTimeUtc = new DateTime(row.ctimeLocal, DateTimeKind.Utc),
                                LastWriteTimeUtc = new DateTime(row.mtimeLocal, DateTimeKind.Utc),
                                Length = row.size
                            };
                        }
                        node = new RALRETOLocalFileNode(this, row.id, fileInfo);
                    }
                    // Every field is taken from the row between BeginUpdate and EndUpdate(false).
                    // The finally block keeps the two calls paired even if adding to the parent
                    // throws.
                    node.BeginUpdate();
                    try
                    {
                        node.OperationCode = (OperationCode)row.operationFlag;
                        var fileNode = node as RALRETOLocalFileNode;
                        if (fileNode != null)
                        {
                            fileNode.MD5 = row.MD5 ?? string.Empty;
                            fileNode.Version = row.version;
                            fileNode.SyncStatus = (SyncStatus)row.syncFlag;
                        }
                        node.CloudId = row.cloudId ?? string.Empty;
                        ((ICollection<INEFSLocalNode>)parent).Add(node);
                    }
                    finally
                    {
                        node.EndUpdate(false);
                    }

                    // What changed while the client was not running.
                    if (!node.Info.Exists)
                    {
                        // Missing nodes are handled only after every row is loaded, so a missing
                        // folder already holds its children when it is removed or flagged.
                        gone.Add(node);
                    }
                    else if (node.NodeType == NodeType.File && (node as RALRETOLocalFileNode).SyncStatus == SyncStatus.Sync
                        && ((node as RALRETOLocalFileNode).Length != row.size || node.LastWriteTimeUtcTicks != row.mtimeLocal))
                    {
                        // Only a file that was in sync gets Modified, and only when its disk size
                        // or write time differs from the row. For example, a stored size of 100
                        // and 120 on the disk sets the flag.
                        node.OperationCode |= OperationCode.Modified;
                    }
                }
            }

            // A node never linked to the cloud, or a file whose download never reached the disk,
            // is only dropped; a synced one gone from the disk was deleted by the user.
            foreach (var node in gone)
            {
                // A node in this list may already be out of the tree, for example when a missing
                // folder earlier in path order was removed together with its subtree.
                if (!IsChild(node))
                    continue;
                var fileNode = node as RALRETOLocalFileNode;
                if (string.IsNullOrEmpty(node.CloudId) || (fileNode != null && fileNode.SyncStatus.HasFlag(SyncStatus.ToDownload)))
                    ((ICollection<INEFSLocalNode>)node.Parent).Remove(node);
                else
                    node.OperationCode |= OperationCode.Deleted;
            }
        }

        /// <summary>
        /// Files and folders on the disk that the tree does not hold yet are added as Created.
        /// </summary>
        private void ScanDisk(RALRETOLocalFolderNode folder, CancelSyncEventArgs e)
        {
            // A folder known only from the database has nothing on the disk to scan.
            if (!Directory.Exists(folder.Path))
                return;
            foreach (var dir in Directory.GetDirectories(folder.Path))
            {
                if (e.Token.IsCancellationRequested)
                    return;
                // A directory that already has a node is not added again, but the scan still
                // descends into it.
                var child = folder.GetNodeByName<INEFSLocalNode>(System.IO.Path.GetFileName(dir));
                if (child == null)
                {
                    var node = new RALRETOLocalFolderNode(this, RALRETODirectoryInfo.Create(dir));
                    folder.Add(node);
                    node.OperationCode |= OperationCode.Created;
                    child = node;
                }
                // When the name belongs to a file node, the directory on the disk is not descended
                // into.
                if (child is RALRETOLocalFolderNode)
                    ScanDisk((RALRETOLocalFolderNode)child, e);
            }
            foreach (var file in Directory.GetFiles(folder.Path))
            {
                if (e.Token.IsCancellationRequested)
                    return;
                // The file filter applies only to files; directories are always considered.
                if (FileFilter.Instance.ShallFilter(file) || folder.GetNodeByName<INEFSLocalNode>(System.IO.Path.GetFileName(file)) != null)
                    continue;
                var node = new RALRETOLocalFileNode(this, RALRETOFileInfo.Create(file));
                folder.Add(node);
                node.OperationCode |= OperationCode.Created;
            }
        }

        /// <summary>
        /// Nodes loaded before their cloud twin kept only its id; once both trees are loaded the
        /// links are made on both sides.
        /// </summary>
        internal void LinkCloudNodes()
        {
            // Works on a snapshot of the nodes, since relinking updates the tree's indices while
            // the loop runs.
            foreach (var node in _idDic.Values.ToArray())
            {
                if (ReferenceEquals(node, this) || string.IsNullOrEmpty(node.CloudId) || node.CloudNode != null)
                    continue;
                try
                {
                    // Assigning the same value runs the CloudId setter again, which, per the
                    // summary above, makes the link on both sides. A failure is logged for that
                    // node and the loop goes on with the rest.
                    node.CloudId = node.CloudId;
                }
                catch (Exception ex)
                {
                    LogError("关联云端节点失败，本地路径：{0}，云端标识：{1}，{2}", node.Path, node.CloudId, ex);
                }
            }
        }
        #endregion

        #region 同步
        private void ControllerSynchronize(object sender, CancelSyncEventArgs e)
        {
            // Queued actions run before local changes are synchronized in the same round.
            HandleInvoke(e);
            SynchronizeLocalChanges(e);
        }

        private void HandleInvoke(CancelSyncEventArgs e)
        {
            SyncInvokeAction action;
            while (_syncInvoke.TryDequeue(out action))
            {
                // Cancellation is checked after each action, so the actions left over stay queued
                // for the next round, or are cancelled by Dispose.
                action.Invoke();
                if (e.Token.IsCancellationRequested)
                    return;
            }
        }

        /// <summary>
        /// Runs the action on the synchronize thread and blocks until it has run there; what it
        /// threw is thrown here.
        /// </summary>
        internal void InvokeToSync(Action action)
        {
            var invokeAction = new SyncInvokeAction(action);
            _syncInvoke.Enqueue(invokeAction);
            // RunNow asks the controller for a round now. Because Wait blocks until the
            // synchronize thread runs the action, this must not be called from that thread.
            Controller.RunNow();
            invokeAction.Wait();
            if (invokeAction.Exception != null)
                throw invokeAction.Exception;
        }

        internal void InvokeToAsync(Action action, Action<Exception> callback)
        {
            var invokeAction = new SyncInvokeAction(action);
            // The callback is attached before the action is queued, so it is in place even if the
            // synchronize thread runs the action at once.
            invokeAction.AsyncWait(callback);
            _syncInvoke.Enqueue(invokeAction);
            Controller.RunNow();
        }
        #endregion

        #region 节点索引
        public bool IsChild(INEFSLocalNode node)
        {
            INEFSLocalNode tmp;
            return node != null && _idDic.TryGetValue(node.Id, out tmp) && ReferenceEquals(tmp, node);
        }

        bool INEFSTree.IsChild(INEFSNode node)
        {
            return IsChild(node as INEFSLocalNode);
        }

        public bool GetNodeById<TFNode>(string id, out TFNode node) where TFNode : INEFSLocalNode
        {
            return GetNode(_idDic, id, out node);
        }

        public bool GetNodeByPath<TFNode>(string path, out TFNode node) where TFNode : INEFSLocalNode
        {
            return GetNode(_pathDic, path, out node);
        }

        public bool GetNodeByCloudId<TFNode>(string cloudId, out TFNode node) where TFNode : INEFSLocalNode
        {
            return GetNode(_cloudIdDic, cloudId, out node);
        }

        private static bool GetNode<TFNode>(ConcurrentDictionary<string, INEFSLocalNode> dic, string key, out TFNode node) where TFNode : INEFSLocalNode
        {
            node = default(TFNode);
            INEFSLocalNode tmp;
            // A null key, a missing key or a node of another type all give false and leave node at
            // its default value.
            if (key != null && dic.TryGetValue(key, out tmp) && tmp is TFNode)
            {
                node = (TFNode)tmp;
                return true;
            }
            return false;
        }

        public bool GetNodeByMD5(string md5, out IEnumerable<INEFSLocalFileNode> nodes)
        {
            List<INEFSLocalFileNode> list;
            if (md5 != null && _md5Dic.TryGetValue(md5, out list))
            {
                // The copy is taken under the list's lock, so the caller enumerates a snapshot
                // while AddMD5 and RemoveMD5 keep changing the list.
                lock (list)
                    nodes = list.ToArray();
                return true;
            }
            // On a miss the caller gets an empty array, never null.
            nodes = new INEFSLocalFileNode[0];
            return false;
        }

        public void OnNodeAdded<TFNode>(TFNode node) where TFNode : INEFSLocalNode
        {
            if (node == null)
                throw new ArgumentNullException("node");
            if (!ReferenceEquals(node.Tree, this))
                throw new ArgumentException("节点必须来自当前树", "node.Tree");
            // The node is indexed by id first, then by path. On a path clash the id entry is
            // rolled back, so both indices stay consistent before the exception is thrown.
            if (!_idDic.TryAdd(node.Id, node))
                throw new InvalidOperationException("已存在标识为：" + node.Id + "的节点");
            if (!_pathDic.TryAdd(node.Path, node))
            {
                INEFSLocalNode tmp;
                _idDic.TryRemove(node.Id, out tmp);
                throw new InvalidOperationException("已存在路径为：" + node.Path + "的节点");
            }
            if (!string.IsNullOrEmpty(node.CloudId))
                _cloudIdDic[node.CloudId] = node;

            DbWrite(node);
            CallEventHandler(NodeChangedEventType.NodeAdded, node);

            if (node.NodeType == NodeType.Folder)
            {
                // Each parent is written and announced before its children, recursively, so a
                // handler sees a folder before what it holds.
                foreach (var child in (INEFSLocalFolderNode)node)
                    OnNodeAdded(child);
            }
            else
            {
                var fileNode = (INEFSLocalFileNode)node;
                if (!string.IsNullOrEmpty(fileNode.MD5))
                    AddMD5(fileNode);
            }
        }

        public void OnNodeRemoved<TFNode>(TFNode node) where TFNode : INEFSLocalNode
        {
            if (node == null)
                throw new ArgumentNullException("node");
            INEFSLocalNode tmp;
            if (!_idDic.TryGetValue(node.Id, out tmp) || !ReferenceEquals(tmp, node))
                throw new InvalidOperationException("不存在标识为：" + node.Id + "的节点");
            // The path and cloud id entries are removed only when they still point at this node,
            // so an entry already taken over by another node survives.
            _idDic.TryRemove(node.Id, out tmp);
            if (_pathDic.TryGetValue(node.Path, out tmp) && ReferenceEquals(tmp, node))
                _pathDic.TryRemove(node.Path, out tmp);
            if (!string.IsNullOrEmpty(node.CloudId) && _cloudIdDic.TryGetValue(node.CloudId, out tmp) && ReferenceEquals(tmp, node))
                _cloudIdDic.TryRemove(node.CloudId, out tmp);

            // Deletion goes straight to the node, not through DbWrite, so it is not gated on
            // DbEnabled.
            node.DbDelete();
            CallEventHandler(NodeChangedEventType.NodeRemoved, node);

            if (node.NodeType == NodeType.Folder)
            {
                foreach (var child in (INEFSLocalFolderNode)node)
                    OnNodeRemoved(child);
            }
            else
            {
                var fileNode = (INEFSLocalFileNode)node;
                if (!string.IsNullOrEmpty(fileNode.MD5))
                    RemoveMD5(fileNode.MD5, fileNode);
            }
        }

        public void OnNodePathChanged<TFNode>(string oldPath, TFNode node) where TFNode : INEFSLocalNode
        {
            if (node == null)
                throw new ArgumentNullException("node");
            // Nothing happens when the path is unchanged or the node is not in this tree.
            if (oldPath == node.Path || !IsChild(node))
                return;
            INEFSLocalNode tmp;
            if (_pathDic.TryGetValue(oldPath, out tmp) && ReferenceEquals(tmp, node))
                _pathDic.TryRemove(oldPath, out tmp);
            // The old key is removed first, so a rename that changes only case, such as "a.txt" to
            // "A.txt", succeeds even though the index ignores case. A clash is an error only when
            // the existing entry belongs to another node.
            if (!_pathDic.TryAdd(node.Path, node) && !ReferenceEquals(_pathDic[node.Path], node))
                throw new InvalidOperationException("已存在路径为：" + node.Path + "的节点");

            DbWrite(node);
            CallEventHandler(NodeChangedEventType.NodePathChanged, node, oldPath);
        }

        public void OnNodeOperationCodeChanged<TFNode>(TFNode node) where TFNode : INEFSLocalNode
        {
            if (!IsChild(node))
                return;
            DbWrite(node);
            CallEventHandler(NodeChangedEventType.NodeOperationCodeChanged, node);
        }

        public void OnFileNodeSyncStatusChanged(INEFSLocalFileNode node)
        {
            if (!IsChild(node))
                return;
            DbWrite(node);
            CallEventHandler(NodeChangedEventType.FileNodeSyncStatusChanged, node);
        }

        public void OnFileNodeMD5Changed(string oldMd5, INEFSLocalFileNode node)
        {
            // The node moves between MD5 lists, from oldMd5 to the new MD5; empty values are never
            // indexed. No NodeChanged event is raised for this.
            if (!IsChild(node) || oldMd5 == node.MD5)
                return;
            if (!string.IsNullOrEmpty(oldMd5))
                RemoveMD5(oldMd5, node);
            if (!string.IsNullOrEmpty(node.MD5))
                AddMD5(node);
            DbWrite(node);
        }

        public void OnSetCloudNode(INEFSLocalNode node)
        {
            if (!IsChild(node) || string.IsNullOrEmpty(node.CloudId))
                return;
            // Overwrites whatever node held this cloud id. The event is raised only once the cloud
            // node has been resolved, and it reuses the NodeOperationCodeChanged type.
            _cloudIdDic[node.CloudId] = node;
            DbWrite(node);
            if (node.CloudNode != null)
                CallEventHandler(NodeChangedEventType.NodeOperationCodeChanged, node);
        }

        public void OnUnSetCloudNode(string cloudId)
        {
            INEFSLocalNode tmp;
            // Removes the entry whichever node holds it, then persists that node.
            if (_cloudIdDic.TryRemove(cloudId, out tmp))
                DbWrite(tmp);
        }

        private void AddMD5(INEFSLocalFileNode node)
        {
            // The Contains check keeps a node from being listed twice under the same hash.
            var list = _md5Dic.GetOrAdd(node.MD5, md5 => new List<INEFSLocalFileNode>());
            lock (list)
            {
                if (!list.Contains(node))
                    list.Add(node);
            }
        }

        private void RemoveMD5(string md5, INEFSLocalFileNode node)
        {
            List<INEFSLocalFileNode> list;
            if (_md5Dic.TryGetValue(md5, out list))
            {
                lock (list)
                {
                    list.Remove(node);
                    // The empty list is dropped while its lock is still held.
                    if (list.Count < 1)
                        _md5Dic.TryRemove(md5, out list);
                }
            }
        }

        /// <summary>
        /// The project row itself is written only where the controller keeps a database.
        /// </summary>
        private void DbWrite(INEFSLocalNode node)
        {
            if (Controller.DbEnabled)
                node.DbInsertOrUpdate();
        }

        private void CallEventHandler(NodeChangedEventType eventType, INEFSLocalNode node, string oldPath = "")
        {
            // The handler is copied first, so a concurrent unsubscribe cannot null it between the
            // check and the call.
            var handler = NodeChanged;
            if (handler == null)
                return;
            try
            {
                var fileNode = node as INEFSLocalFileNode;
                var cloudNode = node.CloudNode;
                // With no old path given, the current path is reported as the old path. The cloud
                // path is empty when the node is unlinked, and a folder reports SyncStatus.Sync.
                // An exception thrown by the handler is logged and never reaches the caller.
                handler(this, new RALRETOTreeEventArgs(eventType, node.NodeType, node.Id, string.IsNullOrEmpty(oldPath) ? node.Path : oldPath,
                    node.Path, cloudNode == null ? string.Empty : cloudNode.Path, node.OperationCode,
                    fileNode == null ? SyncStatus.Sync : fileNode.SyncStatus, cloudNode != null && cloudNode.Locked));
            }
            catch (Exception ex)
            {
                LogError("触发事件{0}发生异常：{1}", eventType, ex);
            }
        }
        #endregion

        private void LogError(string log, params object[] args)
        {
            // The message is passed as an argument to the first Format call, so its placeholders
            // survive unchanged and the logger fills them from args.
            CysaLiaLib.Utility.Log.GetDefaultLog().ErrorFormat(string.Format("[{0}][{1}]：{2}", GetType().Name, Name, log), args);
        }

        public void Dispose()
        {
            // The controller events are unhooked first, so no new create or synchronize round
            // reaches this tree while the watcher is stopped.
            Controller.CreateTree -= ControllerCreateTree;
            Controller.Synchronize -= ControllerSynchronize;
            DetachWatcher();
            FileWatcher.Stop();
            FileWatcher.Dispose();
            SyncInvokeAction invokeAction;
            // Each action still queued is cancelled instead of run.
            while (_syncInvoke.TryDequeue(out invokeAction))
                invokeAction.Cancel();
            // Drops every NodeChanged subscriber.
            NodeChanged = null;
        }
    }
}
