/*
 * Carries local changes up to the server. Watcher callbacks queue LocalWatcherEvent items and,
 * when no pass holds _upwardLock, apply them at once. DealWatcherEvent turns each event into node
 * additions, updates, moves and OperationCode flags. SynchronizeLocalChanges, under the same lock,
 * drains the queue and walks the tree breadth-first, and SyncNode sends each node's delete, new
 * folder, move, rename, lock or file analysis through the operation factory. Analysis results and
 * finished uploads are applied through InvokeToAsync under _upwardLock, so they do not run in the
 * middle of a pass.
 */
namespace CysaLiaLib.Sync
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using CysaLiaLib.Common;
    using CysaLiaLib.Connection.BIM;
    using CysaLiaLib.PublicInformModules;
    using CysaLiaLib.RALRETOWatcher;
    using CysaLiaLib.Sync.FileTransfer;
    using CysaLiaLib.Utility;

    /// <summary>
    /// The upward half of the local tree: the watcher's events become operation flags on the
    /// nodes, and each synchronize pass sends the flagged changes to the server.
    /// </summary>
    internal partial class RALRETOLocalTree
    {
        /// <summary>
        /// Flags meaning the file's bytes must be sent. A new file gets both, and Analyze ignores a
        /// file that has neither.
        /// </summary>
        private const OperationCode LocalChanges = OperationCode.Created | OperationCode.Modified;

        /// <summary>
        /// Filled from watcher callbacks. An event leaves the queue only after it is handled or its
        /// handler throws, so one whose Deal returns false stays at the head.
        /// </summary>
        private ConcurrentQueue<INEFSLocalWatcherEvent> _watcherEvents = new ConcurrentQueue<INEFSLocalWatcherEvent>();
        /// <summary>
        /// Held for a whole synchronize pass, each event drain and each async result, so on one
        /// tree these take turns.
        /// </summary>
        private readonly object _upwardLock = new object();

        #region 监控事件
        /// <summary>
        /// One watcher event; the tree handles it on the synchronize thread.
        /// </summary>
        private class LocalWatcherEvent : INEFSLocalWatcherEvent
        {
            private readonly RALRETOLocalTree _tree;

            public WatcherEventType EventType { get; private set; }
            public string OldPath { get; private set; }
            public string Path { get; private set; }
            public DateTime Time { get; private set; }
            public INEFSLocalTree Tree { get { return _tree; } }

            /// <summary>
            /// Looked up on each read, by the old path for a rename or move, so it is null once the
            /// tree no longer has that path.
            /// </summary>
            public INEFSLocalNode Node
            {
                get
                {
                    INEFSLocalNode node;
                    _tree.GetNodeByPath(OldPath ?? Path, out node);
                    return node;
                }
            }

            public LocalWatcherEvent(RALRETOLocalTree tree, WatcherEventType eventType, string oldPath, string path)
            {
                _tree = tree;
                EventType = eventType;
                OldPath = oldPath;
                Path = path;
                Time = DateTime.Now;
            }

            public bool Deal()
            {
                return _tree.DealWatcherEvent(this);
            }
        }

        /// <summary>
        /// The sync root's own tree holds no project content: it takes no events.
        /// </summary>
        partial void AttachWatcher()
        {
            if (Controller is RALRETORootSyncController)
                return;
            FileWatcher.FileCreated += OnFileCreated;
            FileWatcher.FileChanged += OnFileChanged;
            FileWatcher.FilePropertyChanged += OnFilePropertyChanged;
            FileWatcher.FileDeleted += OnFileDeleted;
            FileWatcher.FileRenamed += OnFileRenamed;
            FileWatcher.FileMoved += OnFileMoved;
            FileWatcher.DirectoryCreated += OnDirectoryCreated;
            FileWatcher.DirectoryDeleted += OnDirectoryDeleted;
            FileWatcher.DirectoryRenamed += OnDirectoryRenamed;
            FileWatcher.DirectoryMoved += OnDirectoryMoved;
        }

        /// <summary>
        /// Unsubscribes all ten handlers, even for a tree that AttachWatcher skipped; removing a
        /// handler that was never added has no effect.
        /// </summary>
        partial void DetachWatcher()
        {
            FileWatcher.FileCreated -= OnFileCreated;
            FileWatcher.FileChanged -= OnFileChanged;
            FileWatcher.FilePropertyChanged -= OnFilePropertyChanged;
            FileWatcher.FileDeleted -= OnFileDeleted;
            FileWatcher.FileRenamed -= OnFileRenamed;
            FileWatcher.FileMoved -= OnFileMoved;
            FileWatcher.DirectoryCreated -= OnDirectoryCreated;
            FileWatcher.DirectoryDeleted -= OnDirectoryDeleted;
            FileWatcher.DirectoryRenamed -= OnDirectoryRenamed;
            FileWatcher.DirectoryMoved -= OnDirectoryMoved;
        }

        private void OnFileCreated(object sender, RALRETOLocalWatcherFileEventArgs e) { Enqueue(WatcherEventType.FileCreated, null, e.Info.FullName); }
        private void OnFileChanged(object sender, RALRETOLocalWatcherFileChangedEventArgs e) { Enqueue(WatcherEventType.FileChanged, null, e.Info.FullName); }
        /// <summary>
        /// A property change is queued as UnKnow, which refreshes the node's info but sets no
        /// flags.
        /// </summary>
        private void OnFilePropertyChanged(object sender, RALRETOLocalWatcherFilePropertyChengedEventArgs e) { Enqueue(WatcherEventType.UnKnow, null, e.Info.FullName); }
        private void OnFileDeleted(object sender, RALRETOLocalWatcherFileEventArgs e) { Enqueue(WatcherEventType.FileDeleted, null, e.Info.FullName); }
        private void OnFileRenamed(object sender, RALRETOLocalWatcherFileRenamedEventArgs e) { Enqueue(WatcherEventType.FileRenamed, e.OldFileInfo.FullName, e.Info.FullName); }
        private void OnFileMoved(object sender, RALRETOLocalWatcherFileMovedEventArgs e) { Enqueue(WatcherEventType.FileMoved, e.OldFileInfo.FullName, e.Info.FullName); }
        private void OnDirectoryCreated(object sender, RALRETOLocalWatcherDirectoryEventArgs e) { Enqueue(WatcherEventType.FolderCreated, null, e.Info.FullName); }
        private void OnDirectoryDeleted(object sender, RALRETOLocalWatcherDirectoryEventArgs e) { Enqueue(WatcherEventType.FolderDeleted, null, e.Info.FullName); }
        private void OnDirectoryRenamed(object sender, RALRETOLocalWatcherDirectoryRenamedEventArgs e) { Enqueue(WatcherEventType.FolderRenamed, e.OldDirectoryInfo.FullName, e.Info.FullName); }
        private void OnDirectoryMoved(object sender, RALRETOLocalWatcherDirectoryMovedEventArgs e) { Enqueue(WatcherEventType.FolderMoved, e.OldDirectoryInfo.FullName, e.Info.FullName); }

        /// <summary>
        /// Events are handled at once unless a pass is running (then that pass or the next one
        /// takes them), so a file edited while the sync is stopped is already known as edited when
        /// it resumes.
        /// </summary>
        private void Enqueue(WatcherEventType eventType, string oldPath, string path)
        {
            _watcherEvents.Enqueue(new LocalWatcherEvent(this, eventType, oldPath, path));
            // TryEnter does not wait, and Monitor is re-entrant, so an event raised on the thread
            // already running a pass is also drained here at once.
            if (Monitor.TryEnter(_upwardLock))
            {
                try
                {
                    DealWatcherEvents();
                }
                finally
                {
                    Monitor.Exit(_upwardLock);
                }
            }
            // Controller.RunNow is called whether or not the drain ran, so events left queued and
            // flags just set are picked up by a pass.
            Controller.RunNow();
        }

        private void DealWatcherEvents()
        {
            INEFSLocalWatcherEvent watcherEvent;
            // Peek first and dequeue after handling. An event whose Deal returns false stops the
            // loop and is retried on the next drain; one that throws is logged and dropped.
            while (_watcherEvents.TryPeek(out watcherEvent))
            {
                try
                {
                    if (!watcherEvent.Deal())
                        break;
                }
                catch (Exception ex)
                {
                    LogError("处理本地监控事件失败，路径：{0}，{1}", ((LocalWatcherEvent)watcherEvent).Path, ex);
                }
                _watcherEvents.TryDequeue(out watcherEvent);
            }
        }

        /// <summary>
        /// Turns one event into node changes and flags. A change of a node never sent to the
        /// server keeps it new: only its local state changes.
        /// </summary>
        private bool DealWatcherEvent(LocalWatcherEvent e)
        {
            string path = e.Path;
            INEFSLocalNode node;
            switch (e.EventType)
            {
                case WatcherEventType.FileCreated:
                case WatcherEventType.FolderCreated:
                case WatcherEventType.FileChanged:
                case WatcherEventType.UnKnow:
                    if (GetNodeByPath(path, out node))
                    {
                        node.Update(node.NodeType == NodeType.File ? RALRETOFileInfo.Create(path) : RALRETODirectoryInfo.Create(path));
                        if (node.NodeType == NodeType.File && e.EventType != WatcherEventType.UnKnow)
                        {
                            // A file still held open by a program is being edited; the edit is
                            // sent once it is closed.
                            node.OperationCode = (node.OperationCode & ~OperationCode.Deleted)
                                | (UtilityHelper.IsOccupied(path) ? OperationCode.Opened | OperationCode.Modifying : OperationCode.Modified);
                        }
                        return true;
                    }
                    // An unknown path becomes a new node if AddNode accepts it.
                    AddNode(path, e.EventType == WatcherEventType.FolderCreated);
                    return true;
                case WatcherEventType.FileDeleted:
                case WatcherEventType.FolderDeleted:
                    if (GetNodeByPath(path, out node))
                        MarkDeleted(node);
                    return true;
                default:
                    // Every other type, the renames and moves, goes through DealMove, which finds
                    // the node by the old path.
                    return DealMove(e.OldPath, path, e.EventType == WatcherEventType.FolderRenamed || e.EventType == WatcherEventType.FolderMoved);
            }
        }

        private INEFSLocalNode AddNode(string path, bool isFolder)
        {
            RALRETOLocalFolderNode parent;
            // A filtered file name, a parent folder the tree does not hold, or a name the parent
            // already has yields null and adds nothing.
            if ((!isFolder && FileFilter.Instance.ShallFilter(path)) || !GetNodeByPath(System.IO.Path.GetDirectoryName(path), out parent)
                || parent.GetNodeByName<INEFSLocalNode>(System.IO.Path.GetFileName(path)) != null)
                return null;
            RALRETOLocalNodeBase node = isFolder
                ? new RALRETOLocalFolderNode(this, RALRETODirectoryInfo.Create(path))
                : new RALRETOLocalFileNode(this, RALRETOFileInfo.Create(path));
            ((ICollection<INEFSLocalNode>)parent).Add(node);
            // A new folder needs only creating in the cloud; a new file is also flagged Modified
            // so that Analyze picks up its bytes.
            node.OperationCode |= isFolder ? OperationCode.Created : LocalChanges;
            return node;
        }

        /// <summary>
        /// A node the server never had is only dropped; a synced one waits for the server.
        /// </summary>
        private void MarkDeleted(INEFSLocalNode node)
        {
            // A path that exists again on disk, as a file or a folder, is not treated as deleted,
            // so a delete followed by a recreate is never sent.
            if (File.Exists(node.Path) || Directory.Exists(node.Path))
                return;
            // An empty CloudId means the server never had the node, so it is taken out of the
            // tree, the analyzer and the upload queue with nothing sent.
            if (string.IsNullOrEmpty(node.CloudId))
            {
                RemoveLocal(node);
                return;
            }
            node.OperationCode |= OperationCode.Deleted;
        }

        private void RemoveLocal(INEFSLocalNode node)
        {
            FileAnalyzer.Instance.Remove(node);
            FileTransferMgr.Instance.RemoveUploadTask(node);
            // The analyzer and upload queue are cleared in every case; the parent's list is
            // changed only when IsChild holds and a parent exists.
            if (IsChild(node) && node.Parent != null)
                node.Parent.Remove(node);
        }

        /// <summary>
        /// A rename or move onto a name the tree holds (an editor saving through a temporary file)
        /// changes that file; from or to an unknown place it is a creation or a deletion.
        /// </summary>
        private bool DealMove(string oldPath, string path, bool isFolder)
        {
            INEFSLocalNode node, target;
            RALRETOLocalFolderNode newParent;
            GetNodeByPath(oldPath, out node);
            // For example, an editor writes a.tmp and renames it onto a.doc: a.tmp's node, if
            // tracked, goes through MarkDeleted, and a.doc is refreshed and becomes Modified with
            // any Deleted flag cleared.
            if (GetNodeByPath(path, out target) && !ReferenceEquals(node, target))
            {
                if (node != null)
                    MarkDeleted(node);
                if (target.NodeType == NodeType.File)
                {
                    target.Update(RALRETOFileInfo.Create(path));
                    target.OperationCode = (target.OperationCode & ~OperationCode.Deleted) | OperationCode.Modified;
                }
                return true;
            }
            // If the source node is unknown or the destination folder is not in the tree, this is
            // handled as a delete at the old path plus a create at the new one.
            if (node == null || !GetNodeByPath(System.IO.Path.GetDirectoryName(path), out newParent))
            {
                if (node != null)
                    MarkDeleted(node);
                AddNode(path, isFolder);
                return true;
            }
            string newName = System.IO.Path.GetFileName(path);
            // Names are compared without case, so a rename that only changes case leaves the node
            // as it is.
            if (!node.Name.Equals(newName, StringComparison.OrdinalIgnoreCase))
            {
                node.Rename(newName);
                // Renamed and Moved are flagged only for nodes the server has; a node that was
                // never synced just changes in the tree and is still sent as new.
                if (!string.IsNullOrEmpty(node.CloudId))
                    node.OperationCode |= OperationCode.Renamed;
            }
            if (!ReferenceEquals(node.Parent, newParent))
            {
                node.MoveTo(newParent);
                if (!string.IsNullOrEmpty(node.CloudId))
                    node.OperationCode |= OperationCode.Moved;
            }
            return true;
        }
        #endregion

        #region 上行同步
        /// <summary>
        /// Handles the watcher's events, then walks the tree from the root down and sends every
        /// pending local change. A folder's content waits until the folder is in the cloud.
        /// </summary>
        internal void SynchronizeLocalChanges(CancelSyncEventArgs e)
        {
            // Returns before taking the lock, leaving e.Synchronized as the caller set it.
            if (CloudTree == null || !Created)
                return;
            lock (_upwardLock)
                SynchronizeLocalChangesInternal(e);
        }

        private void SynchronizeLocalChangesInternal(CancelSyncEventArgs e)
        {
            DealWatcherEvents();
            // Events are drained even before the cloud tree exists, so flags stay current; the
            // pass then reports that it is not synchronized.
            if (!CloudTree.Created)
            {
                e.Synchronized = false;
                return;
            }

            bool done = true;
            // Each folder's children are copied with ToArray before the loop, so handlers that add
            // or remove nodes during the walk do not break the enumeration.
            var folders = new Queue<INEFSLocalFolderNode>();
            folders.Enqueue(this);
            while (folders.Count > 0)
            {
                foreach (var node in folders.Dequeue().ToArray())
                {
                    // On cancellation the walk stops at once; flags already cleared stay cleared,
                    // and the rest wait for a later pass.
                    if (e.Token.IsCancellationRequested)
                    {
                        e.Synchronized = false;
                        return;
                    }
                    try
                    {
                        if (SyncNode(node, ref done) && node.NodeType == NodeType.Folder && IsChild(node))
                            folders.Enqueue((INEFSLocalFolderNode)node);
                    }
                    catch (Exception ex)
                    {
                        // One node's failure is logged and marks the pass incomplete, but the walk
                        // goes on.
                        done = false;
                        LogError("上行同步失败，路径：{0}，{1}", node.Path, ex);
                    }
                }
            }
            // The &= keeps any false set earlier; the pass also counts as unfinished while any
            // upload task for a node of this tree remains.
            e.Synchronized &= done && !FileTransferMgr.Instance.GetAllTasks().Any(p => p.TaskType == TransferTaskType.Up && IsChild(p.FileNode as INEFSLocalNode));
        }

        /// <summary>
        /// Sends the node's own change; returns whether its content can be walked.
        /// </summary>
        private bool SyncNode(INEFSLocalNode node, ref bool done)
        {
            OperationCode code = node.OperationCode;
            INEFSCloudNode cloudNode = node.CloudNode;
            // Only an unflagged node counts as done here and lets its content be walked; any
            // pending flag waits until the cloud tree resolves the id.
            if (!string.IsNullOrEmpty(node.CloudId) && cloudNode == null)
            {
                // Linked to a cloud node that the cloud tree does not hold yet.
                done &= code == OperationCode.None;
                return code == OperationCode.None;
            }
            // A delete takes priority over every other flag and ends the node's handling; done is
            // cleared whatever CloudDelete returns.
            if (code.HasFlag(OperationCode.Deleted))
            {
                done = false;
                CloudDelete(node);
                return false;
            }
            // With no cloud node, a folder is created first and its content waits; a file goes to
            // analysis, which decides whether it is uploaded as new.
            if (cloudNode == null)
            {
                if (node.NodeType == NodeType.Folder)
                {
                    done = false;
                    CloudNewFolder((RALRETOLocalFolderNode)node);
                    return false;
                }
                // done stays true only when Analyze reports no pending work, for example a file
                // with neither Created nor Modified.
                done &= !Analyze((RALRETOLocalFileNode)node);
                return false;
            }
            // The move runs before the rename; a failed move skips the rename and the file steps,
            // and keeps a folder's content from being walked.
            if (code.HasFlag(OperationCode.Moved))
            {
                done = false;
                if (!CloudMove(node))
                    return false;
            }
            // The flags are read again because the move step may have changed them.
            if (node.OperationCode.HasFlag(OperationCode.Renamed))
            {
                done = false;
                if (!CloudRename(node))
                    return false;
            }
            if (node.NodeType == NodeType.File)
            {
                var fileNode = (RALRETOLocalFileNode)node;
                // The lock step runs for a file that is open here or whose cloud file is locked by
                // anyone; CloudLock decides whether to lock, unlock or do nothing.
                if (fileNode.OperationCode.HasFlag(OperationCode.Opened) || fileNode.CloudNode.Locked)
                    done &= !CloudLock(fileNode);
                // Analyze reports an open file as pending, so its bytes wait until CloudLock finds
                // it closed and sets Modified.
                done &= !Analyze(fileNode);
            }
            return true;
        }

        private bool CloudDelete(INEFSLocalNode node)
        {
            INEFSCloudNode cloudNode = node.CloudNode;
            if (cloudNode == null)
            {
                RemoveLocal(node);
                return true;
            }
            if (!cloudNode.AllowDelete)
            {
                // The cloud keeps it: it comes back from the cloud.
                NotificationTrigger.Notify(node.NodeType == NodeType.File ? NotifyCase.RecoverFileDelete : NotifyCase.RecoverFolderDelete, node.Parent);
                RemoveLocal(node);
                // Flagging the cloud node Created is what brings it back; the local node is
                // dropped first.
                cloudNode.OperationCode |= OperationCode.Created;
                return false;
            }
            // On success both sides drop the node: the local node is removed and the cloud node is
            // flagged Deleted.
            return RunOperation(OperationFactory.GetOperation(OperationType.云端删除节点, FileWatcher, cloudNode), e =>
            {
                RemoveLocal(node);
                cloudNode.OperationCode |= OperationCode.Deleted;
            });
        }

        private bool CloudNewFolder(RALRETOLocalFolderNode node)
        {
            var cloudParent = node.Parent.CloudNode;
            if (cloudParent == null)
                return false;
            // A same-named cloud folder with no local node is adopted instead of a duplicate being
            // created; Created is cleared and nothing is sent.
            var sameName = cloudParent.GetNodeByName<INEFSCloudNode>(node.Name) as INEFSCloudFolderNode;
            if (sameName != null && sameName.LocalNode == null)
            {
                node.CloudId = sameName.Id;
                node.OperationCode &= ~OperationCode.Created;
                return true;
            }
            // Without permission to create folders in the cloud parent, the folder is moved out of
            // sync and leaves the tree.
            if (!cloudParent.AllowCreateFolder)
                return MoveToNoSync(node, MoveToNoSyncReason.NoCreatePermission);
            return RunOperation(OperationFactory.GetOperation(OperationType.云端新建节点, FileWatcher, node, cloudParent), e =>
            {
                // The success tag is the registered Resource, and its resId becomes the node's
                // CloudId.
                node.CloudId = ((Resource)e.Tag).resId;
                node.OperationCode &= ~OperationCode.Created;
            });
        }

        private bool CloudMove(INEFSLocalNode node)
        {
            INEFSCloudNode cloudNode = node.CloudNode;
            var cloudParent = node.Parent.CloudNode;
            if (cloudParent == null)
                return false;
            // A node whose cloud parent id already matches its local parent's cloud id needs no
            // move.
            if (cloudNode.ParentId == cloudParent.Id)
            {
                node.OperationCode &= ~OperationCode.Moved;
                return true;
            }
            // When the cloud forbids moving out of the old parent or into the new one, the node is
            // moved back locally to the folder linked to the cloud node's parent. If that folder
            // has no local node, nothing happens and Moved stays set.
            if (!cloudNode.AllowMoveOut || !cloudParent.AllowMoveIn)
            {
                // Refused: the node goes back where the cloud has it.
                var oldParent = cloudNode.Parent.LocalNode;
                if (oldParent == null)
                    return false;
                NotificationTrigger.Notify(node.NodeType == NodeType.File ? NotifyCase.RecoverFileMove : NotifyCase.RecoverFolderMove, oldParent);
                return RunOperation(OperationFactory.GetOperation(OperationType.本地节点移动, FileWatcher, node, oldParent), e =>
                {
                    node.MoveTo(oldParent);
                    node.OperationCode &= ~OperationCode.Moved;
                });
            }
            return RunOperation(OperationFactory.GetOperation(OperationType.云端移动节点, FileWatcher, cloudNode, node),
                e => node.OperationCode &= ~OperationCode.Moved);
        }

        private bool CloudRename(INEFSLocalNode node)
        {
            INEFSCloudNode cloudNode = node.CloudNode;
            // Names are compared exactly here, so a case-only difference that did reach this point
            // is still sent.
            if (cloudNode.Name == node.Name)
            {
                node.OperationCode &= ~OperationCode.Renamed;
                return true;
            }
            // If the rename is refused, the local node takes back the cloud name.
            if (!cloudNode.AllowRename)
            {
                NotificationTrigger.Notify(NotifyCase.RecoverRename, node.Parent);
                return RunOperation(OperationFactory.GetOperation(OperationType.本地修改节点重命名, FileWatcher, node, cloudNode), e =>
                {
                    node.Rename(cloudNode.Name);
                    node.OperationCode &= ~OperationCode.Renamed;
                });
            }
            return RunOperation(OperationFactory.GetOperation(OperationType.云端节点改名, FileWatcher, cloudNode, node),
                e => node.OperationCode &= ~OperationCode.Renamed);
        }

        /// <summary>
        /// A file open in a program locks its cloud file; closed, the lock this client holds is
        /// released and the edit is sent.
        /// </summary>
        private bool CloudLock(RALRETOLocalFileNode node)
        {
            var cloudNode = node.CloudNode;
            bool opened = node.OperationCode.HasFlag(OperationCode.Opened);
            // An open file that still exists and is no longer occupied counts as closed: Opened
            // and Modifying become Modified, so Analyze then sends the edit.
            if (opened && File.Exists(node.Path) && !UtilityHelper.IsOccupied(node.Path))
            {
                node.OperationCode = (node.OperationCode & ~(OperationCode.Opened | OperationCode.Modifying)) | OperationCode.Modified;
                opened = false;
            }
            // This client holds the lock only when both the user id and the MAC address match the
            // cloud node's locker fields.
            bool lockedByMe = cloudNode.Locker == GlobalResources.CurrentUser.user_id && cloudNode.LockerMac == GlobalResources.GetMacAddress();
            // Returns true only when a lock or unlock succeeded. For example, an open file whose
            // cloud file is unlocked gets locked, true is returned and SyncNode leaves the pass
            // unfinished.
            if (opened && !cloudNode.Locked)
                return RunOperation(OperationFactory.GetOperation(OperationType.锁定云端文件, FileWatcher, cloudNode), e => cloudNode.Lock());
            if (!opened && lockedByMe)
                return RunOperation(OperationFactory.GetOperation(OperationType.解锁云端文件, FileWatcher, cloudNode), e => cloudNode.UnLock());
            // An open file that is already locked by anyone, or a closed file locked by someone
            // else, needs nothing here.
            return false;
        }

        private bool MoveToNoSync(INEFSLocalNode node, MoveToNoSyncReason reason)
        {
            NotificationTrigger.NotifyUserForMoveToNoSync(node, reason);
            return RunOperation(OperationFactory.GetOperation(OperationType.本地移动节点到未同步, FileWatcher, node), e => RemoveLocal(node));
        }

        /// <summary>
        /// The operation's failure is listed, and unlisted once it succeeds, by OperationFactory.RunOperation.
        /// </summary>
        private static bool RunOperation(ISyncOperation operation, Action<OperationSuccEventArgs> onSuccess)
        {
            // success becomes true only if OnSuccess fired before OperationFactory.RunOperation
            // returned; the handler runs onSuccess first.
            bool success = false;
            operation.OnSuccess += (s, e) =>
            {
                onSuccess(e);
                success = true;
            };
            OperationFactory.RunOperation(operation);
            return success;
        }
        #endregion

        #region 文件分析与上传
        /// <summary>
        /// Queues a new or changed file for analysis; returns whether work is pending.
        /// </summary>
        private bool Analyze(RALRETOLocalFileNode node)
        {
            OperationCode code = node.OperationCode;
            // With neither Created nor Modified there is nothing to analyze and no pending work.
            if ((code & LocalChanges) == OperationCode.None)
                return false;
            // A file that is open or being written, or already in the analyzer or upload queue,
            // counts as pending, but nothing new is queued, so a file is not queued twice.
            if ((code & (OperationCode.Modifying | OperationCode.Opened)) != OperationCode.None
                || FileAnalyzer.Instance.Contains(node) || FileTransferMgr.Instance.ContainsUploadTask(node))
                return true;
            if (!File.Exists(node.Path))
            {
                // A file gone from disk goes through MarkDeleted, which drops it or flags it
                // Deleted unless the path has come back.
                MarkDeleted(node);
                return true;
            }
            // A new file waits until its folder is in the cloud.
            if (node.CloudNode == null && node.Parent.CloudNode == null)
                return true;
            // The path is captured now, so the callback logs and reports the path the file had
            // when it was queued.
            string path = node.Path;
            Controller.OnFileAnalyzing(path);
            FileAnalyzer.Instance.Add(node, (localNode, cloudNode, result, md5, version, ex) =>
            {
                Controller.OnFileAnalyzed(path);
                if (result == FileAnalyzeResult.失败)
                    LogError("文件分析失败，路径：{0}，{1}", path, ex);
                // For 暂不处理 and 失败 the node's flags are left set, so a later pass may queue the
                // file again.
                if (result == FileAnalyzeResult.暂不处理 || result == FileAnalyzeResult.失败)
                    return;
                // The result is applied through InvokeToAsync and under _upwardLock, so it does
                // not run in the middle of a pass or an event drain.
                InvokeToAsync(() => { lock (_upwardLock) OnAnalyzed(node, cloudNode, result, md5, version); }, error =>
                {
                    if (error != null)
                        LogError("处理文件分析结果失败，路径：{0}，{1}", path, error);
                });
            });
            return true;
        }

        private void OnAnalyzed(RALRETOLocalFileNode node, INEFSCloudFileNode cloudNode, FileAnalyzeResult result, string md5, long version)
        {
            // A node that left the tree while it was being analyzed is ignored.
            if (!IsChild(node))
                return;
            switch (result)
            {
                case FileAnalyzeResult.直接上传:
                    if (cloudNode == null)
                    {
                        // An earlier analysis of this node may have queued it, or its upload linked it, already.
                        if (node.Parent.CloudNode == null || !string.IsNullOrEmpty(node.CloudId) || FileTransferMgr.Instance.ContainsUploadTask(node))
                            return;
                        if (!node.Parent.CloudNode.AllowUpload)
                        {
                            MoveToNoSync(node, MoveToNoSyncReason.NoCreatePermission);
                            return;
                        }
                        Upload(node, TransferOperationType.UploadNew);
                        return;
                    }
                    // Here the cloud file exists, so this is an update; without upload permission
                    // nothing is sent and the flags stay set.
                    if (!cloudNode.AllowUpload)
                        return;
                    if (node.CloudNode == null)
                        node.CloudId = cloudNode.Id;
                    // The analyzed version is stored before the upload, and FileUploadTask copies
                    // it into TransferVersion.
                    node.Version = version;
                    Upload(node, TransferOperationType.UpdateCloud);
                    return;
                case FileAnalyzeResult.合并:
                    // The content matches the cloud, so the node is linked and takes the version
                    // and MD5, using the cloud's MD5 when the analyzer gave none. Created and
                    // Modified are cleared in one BeginUpdate/EndUpdate batch, and nothing is
                    // sent.
                    node.BeginUpdate();
                    try
                    {
                        if (node.CloudNode == null)
                            node.CloudId = cloudNode.Id;
                        node.Version = version;
                        node.MD5 = string.IsNullOrEmpty(md5) ? cloudNode.MD5 : md5;
                        node.OperationCode &= ~LocalChanges;
                    }
                    finally
                    {
                        node.EndUpdate(true);
                    }
                    // Same bytes as an older version: the newer one comes down.
                    if (cloudNode.Version != version)
                        cloudNode.OperationCode |= OperationCode.Modified;
                    return;
                case FileAnalyzeResult.冲突:
                    Conflict(node, cloudNode);
                    return;
            }
        }

        /// <summary>
        /// The local edit is kept under the conflict name and uploaded as a new file; the cloud
        /// file comes down again under its own name.
        /// </summary>
        private void Conflict(RALRETOLocalFileNode node, INEFSCloudFileNode cloudNode)
        {
            RunOperation(OperationFactory.GetOperation(OperationType.本地修改节点名为冲突名, FileWatcher, node), e =>
            {
                node.BeginUpdate();
                try
                {
                    // Clearing CloudId unties the renamed node from the cloud file. Version 0 and
                    // Created, Modified and ConflictSync then make SyncNode and Analyze treat it
                    // as a new file.
                    node.CloudId = string.Empty;
                    node.Rename((string)e.Tag);
                    node.Version = 0;
                    node.OperationCode = LocalChanges | OperationCode.ConflictSync;
                }
                finally
                {
                    node.EndUpdate(true);
                }
                if (cloudNode != null)
                    cloudNode.OperationCode |= OperationCode.Created;
            });
        }

        private void Upload(RALRETOLocalFileNode node, TransferOperationType transferType)
        {
            var task = new FileUploadTask(node, transferType);
            // The handlers are attached before the task is queued, so an upload that ends quickly
            // still reports.
            task.OnComplete += (s, e) => InvokeToAsync(() => { lock (_upwardLock) CommitUpload(node, task); }, error =>
            {
                if (error != null)
                    LogError("上传完成后更新节点失败，路径：{0}，{1}", node.Path, error);
            });
            task.OnFail += (s, e) =>
            {
                // A refusal by the server ends the task; other failures are retried.
                if (task.State == TransferState.主动移除)
                    SyncInfoContainer.Instance.AddFailedInfo(new FailedUploadInfo(node, transferType, e.Exception));
            };
            // CommitUpload clears both WaitUpload and ToUpload; after a failure they stay set.
            node.OperationCode |= OperationCode.WaitUpload;
            node.SyncStatus |= SyncStatus.ToUpload;
            FileTransferMgr.Instance.AddUploadTask(task);
        }

        /// <summary>
        /// Links the node to the resource the server registered. An edit made while the bytes
        /// were on their way stays pending.
        /// </summary>
        private void CommitUpload(RALRETOLocalFileNode node, FileUploadTask task)
        {
            // A FailedUploadInfo for the same node and type, built with a null exception, is
            // passed to RemoveFailedInfo to clear a failure listed earlier.
            SyncInfoContainer.Instance.RemoveFailedInfo(new FailedUploadInfo(node, task.TransferType, null));
            Resource resource = task.ResInfo;
            if (resource == null || !IsChild(node))
                return;
            node.BeginUpdate();
            try
            {
                if (node.CloudId != resource.resId)
                {
                    node.CloudId = string.Empty;
                    node.CloudId = resource.resId;
                }
                node.Version = resource.version;
                node.MD5 = task.MD5;
                OperationCode done = OperationCode.Created | OperationCode.ConflictSync | OperationCode.WaitUpload;
                // Modified is cleared only when the file on disk still hashes to the uploaded MD5.
                // A file saved again during the upload keeps Modified and is sent on a later pass.
                if (File.Exists(node.Path) && UtilityHelper.GetFileMD5(node.Path) == task.MD5)
                    done |= OperationCode.Modified;
                node.OperationCode &= ~done;
                node.SyncStatus &= ~SyncStatus.ToUpload;
            }
            finally
            {
                node.EndUpdate(true);
            }
        }

        /// <summary>
        /// An upload the server refused, listed with the failed operations.
        /// </summary>
        private class FailedUploadInfo : FailedOperationInfo
        {
            /// <summary>
            /// A new-file upload is listed as 云端新建节点 and an update as 云端文件更新, the same types
            /// FileUploadTask registers with.
            /// </summary>
            public FailedUploadInfo(INEFSNode node, TransferOperationType transferType, Exception ex)
                : base(node, transferType == TransferOperationType.UploadNew ? OperationType.云端新建节点 : OperationType.云端文件更新, ex)
            {
            }
        }
        #endregion
    }
}
