/*
 * Keeps a sync status for each resource path. The status comes from two sources: node-change
 * events raised by SyncController's local and cloud trees, and syncing counters that callers add
 * and remove. Init subscribes the two tree handlers. Each handler turns one node's operation code
 * and lock flag into a status, stores it in a concurrent map keyed by the local or the cloud full
 * name, and then raises resourceStatusChanged for each affected path. The queries combine the
 * three maps without a shared lock, using snapshots or single lookups, and keep the numerically
 * highest ResStatus when the same key has more than one entry. Enable must be true before Init and
 * before any counter call, or those calls do nothing.
 */
using CysaLiaLib.Controller;
using CysaLiaLib.Sync;
using CysaLiaLib.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CysaLiaLib.ResourcesStatus
{
    public class ResourcesStatus
    {
        /// <summary>
        /// The merge code compares these values as plain numbers, so a path's combined status ranks
        /// none &lt; synced &lt; syncing &lt; locked.
        /// </summary>
        [Flags]
        public enum ResStatus
        {
            none = 0,
            synced = 1,
            syncing = 2,
            locked = 3,
        }

        public ResourcesStatus() { }

        private static object locker = new object();

        public delegate void FileStatusChanged(string path);
        public delegate void AllStatusChanged();
        public event FileStatusChanged resourceStatusChanged;
        public event AllStatusChanged allStatusChanged;

        public bool Enable { get; set; }

        private static ResourcesStatus instance;
        /// <summary>
        /// Creates the shared instance on first use with double-checked locking, so concurrent
        /// first callers get the same object. The public constructor can still create other
        /// instances.
        /// </summary>
        public static ResourcesStatus Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                            instance = new ResourcesStatus();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Unsubscribing before subscribing keeps exactly one subscription to each event, even if
        /// Init runs several times.
        /// </summary>
        public void Init()
        {
            if (!Enable) return;

            SyncController.Instance.LocalNodeChanged -= OnLocalNodeChanged;
            SyncController.Instance.LocalNodeChanged += OnLocalNodeChanged;

            SyncController.Instance.CloudNodeChanged -= OnCloudNodeChanged;
            SyncController.Instance.CloudNodeChanged += OnCloudNodeChanged;
        }

        /// <summary>
        /// Local-tree events are stored under LocalFullName. A path change removes the old key,
        /// recomputes the status under the new key and notifies both paths, so listeners drop the
        /// old entry and refresh the new one.
        /// </summary>
        private void OnLocalNodeChanged(RALRETOTreeEventArgs args)
        {
            switch (args.EventType)
            {
                case NodeChangedEventType.NodeRemoved:
                    statusDictFromLocalResTree.TryRemove(args.LocalFullName, out _);
                    NotifyStatusChange(args.LocalFullName);
                    break;
                case NodeChangedEventType.NodePathChanged:
                    statusDictFromLocalResTree.TryRemove(args.OldFullName, out _);
                    GetSingleLocalNodeStatus(args, statusDictFromLocalResTree);
                    NotifyStatusChange(args.OldFullName);
                    NotifyStatusChange(args.LocalFullName);
                    break;
                case NodeChangedEventType.NodeAdded:
                case NodeChangedEventType.NodeOperationCodeChanged:
                case NodeChangedEventType.FileNodeSyncStatusChanged:
                case NodeChangedEventType.FileNodeLockedChanged:
                    GetSingleLocalNodeStatus(args, statusDictFromLocalResTree);
                    NotifyStatusChange(args.LocalFullName);
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Folders and files are routed to separate rules. For files, the local rule looks only at
        /// the operation code.
        /// </summary>
        private void GetSingleLocalNodeStatus(RALRETOTreeEventArgs args, ConcurrentDictionary<string, ResStatus> dict)
        {
            if (args.Type == NodeType.Folder)
            {
                GetSingleFolderLocalNodeStatus(args.OperationCode, args.LocalFullName, args.CloudFullName, dict);
            }
            else
            {
                GetSingleFileLocalNodeStatus(args.Locked, args.OperationCode, args.LocalFullName, args.CloudFullName, args.SyncStatus, dict);
            }
        }

        /// <summary>
        /// Mirrors the local handler but keys entries by CloudFullName. A cloud key only merges
        /// with a local key when the two strings are equal.
        /// </summary>
        private void OnCloudNodeChanged(RALRETOTreeEventArgs args)
        {
            switch (args.EventType)
            {
                case NodeChangedEventType.NodeRemoved:
                    statusDictFromCloudResTree.TryRemove(args.CloudFullName, out _);
                    NotifyStatusChange(args.CloudFullName);
                    break;
                case NodeChangedEventType.NodePathChanged:
                    statusDictFromCloudResTree.TryRemove(args.OldFullName, out _);
                    GetSingleCloudNodeStatus(args, statusDictFromCloudResTree);
                    NotifyStatusChange(args.OldFullName);
                    NotifyStatusChange(args.CloudFullName);
                    break;
                case NodeChangedEventType.NodeAdded:
                case NodeChangedEventType.NodeOperationCodeChanged:
                case NodeChangedEventType.FileNodeSyncStatusChanged:
                case NodeChangedEventType.FileNodeLockedChanged:
                    GetSingleCloudNodeStatus(args, statusDictFromCloudResTree);
                    NotifyStatusChange(args.CloudFullName);
                    break;
                default: break;
            }
        }

        private void GetSingleCloudNodeStatus(RALRETOTreeEventArgs args, ConcurrentDictionary<string, ResStatus> dict)
        {
            if (args.Type == NodeType.Folder)
            {
                GetSingleFolderCloudNodeStatus(args.OperationCode, args.CloudFullName, dict);
            }
            else
            {
                GetSingleFileCloudNodeStatus(args.Locked, args.OperationCode, args.CloudFullName, args.SyncStatus, dict);
            }
        }

        private object syncingDictLockOb = new object();
        /// <summary>
        /// Reference count per path of syncing marks set through AddSyncingStatus. Any count above
        /// zero reads as syncing, and zero reads as none.
        /// </summary>
        private ConcurrentDictionary<string, int> syncingDict = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Holds synced or syncing for every local node that has been reported, so a completed node
        /// stays in the map as synced.
        /// </summary>
        private ConcurrentDictionary<string, ResStatus> statusDictFromLocalResTree = new ConcurrentDictionary<string, ResStatus>();
        /// <summary>
        /// Holds only syncing or locked entries, because cloud nodes with no pending operation are
        /// removed from this map instead of being stored as synced.
        /// </summary>
        private ConcurrentDictionary<string, ResStatus> statusDictFromCloudResTree = new ConcurrentDictionary<string, ResStatus>();

        // 获取单个文件夹状态
        private void GetSingleFolderLocalNodeStatus(OperationCode operationCode, string path, string cloudPath, ConcurrentDictionary<string, ResStatus> dict)
        {
            // Any one of these six operation flags marks the folder as syncing. A node with none
            // of them counts as synced.
            if (operationCode.HasFlag(OperationCode.Created)
                || operationCode.HasFlag(OperationCode.Renamed)
                || operationCode.HasFlag(OperationCode.Moved)
                || operationCode.HasFlag(OperationCode.Deleted)
                || operationCode.HasFlag(OperationCode.Opened)
                || operationCode.HasFlag(OperationCode.Modified))
            {
                dict[path] = ResStatus.syncing;
            }
            else
            {
                dict[path] = ResStatus.synced;
            }
        }

        private void GetSingleFileLocalNodeStatus(bool isLocked, OperationCode operationCode, string path, string cloudPath, SyncStatus syncStatus, ConcurrentDictionary<string, ResStatus> dict)
        {
            // 文件操作
            if (operationCode.HasFlag(OperationCode.Created)
                || operationCode.HasFlag(OperationCode.Renamed)
                || operationCode.HasFlag(OperationCode.Moved)
                || operationCode.HasFlag(OperationCode.Deleted)
                || operationCode.HasFlag(OperationCode.Opened)
                || operationCode.HasFlag(OperationCode.Modified))
            {
                dict[path] = ResStatus.syncing;
            }
            else
            {
                dict[path] = ResStatus.synced;
            }
        }

        // 获取单个文件夹状态
        private void GetSingleFolderCloudNodeStatus(OperationCode operationCode, string cloudPath, ConcurrentDictionary<string, ResStatus> dict)
        {
            // 目录操作
            if (operationCode.HasFlag(OperationCode.Created)
                || operationCode.HasFlag(OperationCode.Renamed)
                || operationCode.HasFlag(OperationCode.Moved)
                || operationCode.HasFlag(OperationCode.Deleted)
                || operationCode.HasFlag(OperationCode.Opened)
                || operationCode.HasFlag(OperationCode.Modified))
            {
                // Cloud folders with no pending operation are removed from the map rather than
                // stored, so they fall back to whatever the local map or the syncing counter says.
                dict[cloudPath] = ResStatus.syncing;
            }
            else
            {
                dict.TryRemove(cloudPath, out _);
            }
        }

        private void GetSingleFileCloudNodeStatus(bool isLocked, OperationCode operationCode, string cloudPath, SyncStatus syncStatus, ConcurrentDictionary<string, ResStatus> dict)
        {
            // 文件操作
            if (isLocked)
            {
                dict[cloudPath] = ResStatus.locked;
                return;
            }
            if (operationCode.HasFlag(OperationCode.Created)
                || operationCode.HasFlag(OperationCode.Renamed)
                || operationCode.HasFlag(OperationCode.Moved)
                || operationCode.HasFlag(OperationCode.Deleted)
                || operationCode.HasFlag(OperationCode.Opened)
                || operationCode.HasFlag(OperationCode.Modified))
            {
                dict[cloudPath] = ResStatus.syncing;
            }
            else
            {
                dict.TryRemove(cloudPath, out _);
            }
        }

        #region 查询状态
        /// <summary>
        /// 获取全部资源原始状态，应该尽量调用而足够
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, ResStatus> GetAllResourcesRawStatus()
        {
            // Takes ToArray snapshots so that event handlers writing to the maps at the same time
            // cannot disturb the loops. Entries are then merged: local first, then cloud, then
            // counters, and a later source only replaces an earlier one when its value is higher.
            // For example, local synced (1) and cloud locked (3) give locked, and a counter of 2
            // (syncing) then leaves locked in place.
            var rawResult = new Dictionary<string, ResStatus>();

            var statusDictFromTree = statusDictFromLocalResTree.ToArray();
            var statusDictFromCloud = statusDictFromCloudResTree.ToArray();
            var syncingCounts = this.syncingDict.ToArray();
            foreach (var item in statusDictFromTree)
            {
                var status = item.Value;
                if (status != ResStatus.none)
                {
                    rawResult[item.Key] = status; // 可能存在覆盖的情况
                }
            }
            foreach (var item in statusDictFromCloud)
            {
                var status = item.Value;
                if (status != ResStatus.none)
                {
                    var stateOld = ResStatus.none;
                    if (rawResult.TryGetValue(item.Key, out stateOld))
                    {
                        if (status > stateOld)
                            rawResult[item.Key] = status;
                    }
                    else
                    {
                        rawResult[item.Key] = status;
                    }
                }
            }
            foreach (var item in syncingCounts)
            {
                // A counter left at zero after removals contributes nothing here.
                var status = item.Value > 0 ? ResStatus.syncing : ResStatus.none;
                if (status != ResStatus.none)
                {
                    var stateOld = ResStatus.none;
                    if (rawResult.TryGetValue(item.Key, out stateOld))
                    {
                        if (status > stateOld)
                            rawResult[item.Key] = status;
                    }
                    else
                    {
                        rawResult[item.Key] = status;
                    }
                }
            }
            return rawResult;
        }

        /// <summary>
        /// A maxCount of zero or less means no limit. Local syncing entries are collected first,
        /// then cloud entries not already listed, so with maxCount 2 and two local syncing paths
        /// the cloud map is never read. Syncing counters are not consulted.
        /// </summary>
        public List<string> GetAllSyncingResourceFromTree(int maxCount = 0)
        {
            var syncings = new List<string>();
            var statusDictFromTree = statusDictFromLocalResTree.ToArray();
            foreach (var item in statusDictFromTree)
            {
                if (item.Value == ResStatus.syncing)
                {
                    syncings.Add(item.Key);
                    if (maxCount > 0 && syncings.Count >= maxCount)
                        return syncings;
                }
            }
            var statusDictFromCloud = statusDictFromCloudResTree.ToArray();
            foreach (var item in statusDictFromCloud)
            {
                if (item.Value == ResStatus.syncing
                    && !syncings.Contains(item.Key))
                {
                    syncings.Add(item.Key);
                    if (maxCount > 0 && syncings.Count >= maxCount)
                        return syncings;
                }
            }
            return syncings;
        }

        /// <summary>
        /// Checks only the two tree maps. A path marked only through AddSyncingStatus does not make
        /// this return true.
        /// </summary>
        public bool HasSyncingResourceFromTree()
        {
            return statusDictFromLocalResTree.Values.Contains(ResStatus.syncing)
                || statusDictFromCloudResTree.Values.Contains(ResStatus.syncing);
        }

        /// <summary>
        /// 获取单个资源状态，应该尽量不使用
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public ResStatus GetResourceRawStatus(string path)
        {
            // Paths outside the root, and every path while the root is unset, report none without
            // a lookup. Otherwise the result is the highest of the counter, local and cloud
            // values. For example, counter 1 (syncing) and local synced give syncing.
            if (!IsInBimDisk(path)) return ResStatus.none;

            var result = ResStatus.none;
            var syncingstatus = 0;
            if (this.syncingDict.TryGetValue(path, out syncingstatus))
            {
                result = syncingstatus > 0 ? ResStatus.syncing : ResStatus.none;
            }

            var dictStatus = ResStatus.none;
            if (this.statusDictFromLocalResTree.TryGetValue(path, out dictStatus))
            {
                if (dictStatus > result)
                {
                    result = dictStatus;
                }
            }
            dictStatus = ResStatus.none;
            if (this.statusDictFromCloudResTree.TryGetValue(path, out dictStatus))
            {
                if (dictStatus > result)
                {
                    result = dictStatus;
                }
            }
            return result;
        }

        private bool IsInBimDisk(string path)
        {
            var root = GlobalResources.RootPath;
            if (string.IsNullOrEmpty(root)) return false;

            // A separator is appended to both strings so that the test matches whole folder names.
            // With root "C:\Disk", the path "C:\Disk" becomes "C:\Disk\" and matches, but
            // "C:\Disk2\a" becomes "C:\Disk2\a\" and does not.
            var separator = System.IO.Path.DirectorySeparatorChar.ToString();
            if (!root.EndsWith(separator)) root = root + separator;
            if (!path.EndsWith(separator)) path = path + separator;
            return path.StartsWith(root);
        }

        /// <summary>
        /// Each call adds one to the path's counter, so two overlapping callers leave it at 2 and
        /// the path stays syncing until both remove their mark.
        /// </summary>
        public void AddSyncingStatus(string path, object sender)
        {
            if (!Enable) return;
            if (string.IsNullOrEmpty(path)) return;
            syncingDict.AddOrUpdate(path, 1, (key, value) =>
            {
                // 可能第一次增加value就是2
                value += 1;
                return value;
            });
            NotifyStatusChange(path);
        }

        public void RemoveSyncingStatus(string path, object sender)
        {
            if (!Enable) return;
            if (string.IsNullOrEmpty(path)) return;

            int value = 0;
            // A path that has no counter is left unchanged, but listeners are still notified.
            if (this.syncingDict.TryGetValue(path, out value))
            {
                if (value <= 1)
                {
                    // Removed only while the count is still the one read, so an add in between
                    // is decremented instead of lost.
                    if (!((ICollection<KeyValuePair<string, int>>)this.syncingDict).Remove(new KeyValuePair<string, int>(path, value)))
                        syncingDict.AddOrUpdate(path, 0, (key, count) => count - 1);
                }
                else
                {
                    // Counts above one are decremented atomically, so the entry stays in the map
                    // and still reads as syncing. For example, 2 becomes 1, and the next removal
                    // then takes the conditional-remove path.
                    syncingDict.AddOrUpdate(path, 0, (key, count) =>
                    {
                        count -= 1;
                        return count;
                    });
                }
            }
            NotifyStatusChange(path);
        }

        /// <summary>
        /// Handlers run synchronously on the thread that caused the change, which may be a tree
        /// event thread or a caller of the counter methods. The path may be either a local or a
        /// cloud full name.
        /// </summary>
        private void NotifyStatusChange(string path)
        {
            resourceStatusChanged?.Invoke(path);
        }
        #endregion
    }
}
