using System;
using System.Collections.Generic;
using System.Linq;
using CysaLiaLib.Db;
using CysaLiaLib.RALRETOWatcher;
using CysaLiaLib.Entity;
using CysaLiaLib.Utility;
using Microsoft.VisualBasic.FileIO;
using CysaLiaLib.Utility.Wrappers;
using Utility;
using System.IO;

namespace CysaLiaLib.Sync
{
    /// <summary>
    /// Pairs a local file with at most one cloud file node; the link is kept on both sides and both
    /// trees are told of every change.
    /// </summary>
    [DbUpdate(TableType.LocalResource)]
    class RALRETOLocalFileNode : RALRETOLocalNodeBase, INEFSLocalFileNode
    {
        RALRETOLocalTree _tree;
        string _cloudId = string.Empty;
        string _md5 = string.Empty;
        long _version;
        SyncStatus _syncStatus;

        public override string CloudId
        {
            get { return _cloudId; }
            set
            {
                // Returns early only when the id is unchanged and the link state already matches
                // it: a non-empty id with a linked node, or an empty id with none.
                if( string.IsNullOrEmpty(value) == ( CloudNode == null ) && _cloudId == value )
                    return;
                if( !string.IsNullOrEmpty(value) )
                {
                    //当前本地节点有云端节点，尝试找云端节点
                    INEFSCloudFileNode fileNode;
                    if( Tree.CloudTree.GetNodeById(value, out fileNode) )
                        SetCloudNode(fileNode);
                    else
                    {
                        // The cloud node is not loaded yet, so only the id is kept and the tree is
                        // told it can resolve the link later.
                        _cloudId = value;
                        Tree.OnSetCloudNode(this);
                    }
                }
                else
                {
                    //当前本地节点无云端节点
                    SetCloudNode(null);
                }
            }
        }

        [DbColumn("size")]
        public long Length { get { return Info.Length; } }
        long INEFSFileNode.Length { get { return Length; } }

        [DbColumn("MD5")]
        public string MD5
        {
            get { return _md5; }
            set
            {
                if( _md5 == value )
                    return;
                var oldMD5 = _md5;
                _md5 = value;
                // The tree is only told of MD5 changes for nodes it actually contains, so nodes
                // not yet added stay out of its MD5 index.
                if( Tree.IsChild(this) )
                    Tree.OnFileNodeMD5Changed(oldMD5, this);
            }
        }
        string INEFSFileNode.MD5 { get { return MD5; } }

        [DbColumn("version")]
        public long Version
        {
            get { return _version; }
            set
            {
                if( _version == value )
                    return;
                _version = value;
                // Version changes are saved straight to the database; MD5 and SyncStatus instead
                // go through tree notifications.
                DbInsertOrUpdate();
            }
        }
        long INEFSFileNode.Version { get { return Version; } }

        [DbColumn("syncFlag")]
        public SyncStatus SyncStatus
        {
            get { return _syncStatus; }
            set 
            {
                if (_syncStatus == value)
                    return;

                _syncStatus = value;

                Tree.OnFileNodeSyncStatusChanged(this);
            }
        }

        public override NodeType NodeType { get { return NodeType.File; } }
        public virtual INEFSCloudFileNode CloudNode { get; private set; }

        public long TransferVersion { get; internal set; }
        public long TransferSize { get; internal set; }
        public string NOSName { get; internal set; }

        public bool DirectUpload { get; internal set; }

        public new RALRETOFileInfo Info { get { return (RALRETOFileInfo)base.Info; } }

        public RALRETOLocalFileNode(RALRETOLocalTree tree, RALRETOFileInfo info)
            : this(tree, CommonFunction.GetGUID(), info)
        { }

        public RALRETOLocalFileNode(RALRETOLocalTree tree, string id, RALRETOFileInfo info)
            : base(tree, id, info)
        { }

        #region INEFSLocalNode
        protected override INEFSCloudNode GetCloudNode()
        {
            return CloudNode;
        }
        #endregion

        #region INEFSLocalFileNode
        public override void MoveTo(INEFSLocalFolderNode folderNode)
        {
            if( folderNode == null )
                throw new ArgumentNullException("folderNode");
            if( folderNode.Tree == null )
                throw new ArgumentException("目标父节点必须已添加到资源树", "folderNode");
            if( Tree != null && Tree.Path != folderNode.Tree.Path )
                throw new ArgumentException("当前节点和目标父节点必须在同一同步目录下", "folderNode");
            folderNode.Add(this);
        }

        public override void Rename(string newName)
        {
            if( string.IsNullOrEmpty(newName) )
                throw new ArgumentNullException("newName");
            // The comparison ignores case, so a rename that only changes letter case is skipped.
            if( Name.Equals(newName, StringComparison.OrdinalIgnoreCase) )
                return;
            var parentNode = Parent as RALRETOLocalFolderNode;
            if( parentNode == null )
            {
                Name = newName;
                Path = FileSystem.CombinePath(FileSystem.GetParentPath(Path), newName);
            }
            else
            {
                // Checked before the child is removed, so a name clash throws without changing the
                // dictionary.
                if( parentNode.GetNodeByName<INEFSLocalNode>(newName) != null )
                    throw new InvalidOperationException(String.Format("已存在名称为[{0}]的文件或目录", newName));

                try
                {
                    INEFSLocalNode n;
                    //调用TryRemove前，都要注意保证线程同步
                    parentNode._childDic.TryRemove(RALRETOLocalFolderNode.GetKey(this), out n);
                    Name = newName;
                    Path = FileSystem.CombinePath(parentNode.Path, newName);
                }
                finally
                {
                    // Runs in finally so the node always goes back into its parent, even if
                    // setting the name or path throws.
                    parentNode._childDic.TryAdd(RALRETOLocalFolderNode.GetKey(this), this);
                }
            }
        }
        #endregion

        private void SetCloudNode(INEFSCloudFileNode cloudNode)
        {
            var tree = Tree;
            if( tree == null )
                throw new InvalidOperationException("当前节点未添加到本地树，无法关联云端节点");
            if( cloudNode == null )
            {
                //当前本地节点欲取消关联云端节点
                var oldCloudNode = CloudNode;
                var oldCloudId = CloudId;
                // The fields are cleared before the other side is cleared; when the cloud node's
                // LocalId setter calls back here, the early-return check then stops the loop.
                _cloudId = String.Empty;
                CloudNode = null;

                if( !String.IsNullOrEmpty(oldCloudId) )
                    tree.OnUnSetCloudNode(oldCloudId);

                if( oldCloudNode != null )
                    oldCloudNode.LocalId = String.Empty;
            }
            else
            {
                //当前本地节点欲关联云端节点
                var cloudTree = cloudNode.Tree as RALRETOCloudTree;
                // Both nodes must belong to the linked pair of trees, and each side may hold only
                // one partner.
                if( cloudTree == null || cloudTree.LocalTree != tree )
                    throw new ArgumentException("关联的云端节点必须来自当前本地树关联的云端树", "cloudNode");
                if( cloudNode.LocalNode != null && cloudNode.LocalNode != this )
                    throw new ArgumentException("已经关联了本地节点的云端节点不能再关联其他本地节点", "cloudNode");
                if( CloudNode != null && CloudNode != cloudNode )
                    throw new InvalidOperationException("已经关联了云端节点的本地节点不能再关联其他云端节点");

                CloudNode = cloudNode;
                _cloudId = cloudNode.Id;
                tree.OnSetCloudNode(this);

                // Sets the other side's link only if it is not already set, which ends the two
                // setters calling each other.
                if( cloudNode.LocalNode != this )
                    cloudNode.LocalId = Id;
            }
        }

        public override INEFSCloudNode ToCloudNode()
        {
            return ((INEFSLocalFileNode)this).ToCloudNode();
        }

        INEFSCloudFileNode INEFSLocalFileNode.ToCloudNode()
        {
            return new RALRETOCloudFileNode(Tree.CloudTree, GetSResource());
        }

        private SResource GetSResource()
        {
            var newSource = new SResource
            {
                antispamStatus = ResourceAntiSpamStatus.Pass,
                localCreateTs = CreationTimeUtcTicks,
                localModifyTs = LastWriteTimeUtcTicks,
                md5 = MD5,
                resName = Name,
                resType = ResourceType.File,
                roleCd = UInt16.MaxValue,
                version = (int)Version,
                size = Length 
            };
            return newSource;
        }
    }

    [DbUpdate(TableType.CloudResource)]
    class RALRETOCloudFileNode : RALRETOCloudNodeBase, INEFSCloudFileNode
    {
        string _localId = String.Empty;

        public override string LocalId
        {
            get { return _localId; }
            set
            {
                if( string.IsNullOrEmpty(value) == ( LocalNode == null ) && _localId == value )
                    return;
                if( !string.IsNullOrEmpty(value) )
                {
                    //当前云端节点有本地节点，尝试找本地节点
                    INEFSLocalFileNode fileNode;
                    if( Tree.LocalTree.GetNodeById(value, out fileNode) )
                        SetLocalNode(fileNode);
                    else
                    {
                        _localId = value;
                        Tree.OnSetLocalNode(this);
                    }
                }
                else
                {
                    //当前云端节点无本地节点
                    SetLocalNode(null);
                }
            }
        }

        [DbColumn("lockMAN")]
        public string Locker
        {
            get 
            {
                // An unlocked file has no lockedOperator, so the lock fields read as empty
                // strings.
                if (ResourceInfo.lockedOperator == null)
                    return string.Empty;
                return ResourceInfo.lockedOperator.userId; 
            }
        }
        [DbColumn("lockMAC")]
        public string LockerMac
        {
            get
            {
                if (ResourceInfo.lockedOperator == null)
                    return string.Empty;
                return ResourceInfo.lockedOperator.macAddr;
            }
        }
        public bool LockByOther
        {
            get 
            {
                var locker = Locker;
                var lockerMac = LockerMac;
                // Counts as locked by another only when both user id and MAC are known and either
                // differs from this user and machine.
                if (string.IsNullOrEmpty(locker) || string.IsNullOrEmpty(lockerMac))
                    return false;
                return locker != GlobalResources.CurrentUser.user_id ||
                    LockerMac != GlobalResources.GetMacAddress();
            }
        }

        public virtual INEFSLocalFileNode LocalNode { get; private set; }

        [DbColumn("size")]
        public long Length { get { return ResourceInfo.size; } }

        [DbColumn("MD5")]
        public string MD5 { get { return ResourceInfo.md5; } }

        [DbColumn("version")]
        public long Version { get { return ResourceInfo.version; } }

        public override bool Visible
        {
            get 
            {
                // Casts Parent to RALRETOCloudFolderNode, so a file's parent is assumed always to be
                // a cloud folder.
                return Parent != null &&
                    ((RALRETOCloudFolderNode)Parent).HasAuthority(Authority.Download);
            }
        }

        public override bool AllowMoveOut
        {
            get
            {
                return Parent != null &&
                    !LockByOther &&
                    Parent.AllowMoveIn;
            }
        }

        public override bool AllowUpload
        {
            get 
            {
                return Parent != null && 
                    !LockByOther &&
                    Parent.AllowUpload;
            }
        }

        public override bool AllowDownload
        {
            get 
            {
                return Parent != null && 
                    Parent.AllowDownload;
            }
        }

        public override bool AllowDelete
        {
            get 
            {
                return Parent != null &&
                   !LockByOther && 
                   ((RALRETOCloudFolderNode)Parent).HasAuthority(Authority.Delete);
            }
        }

        public override bool AllowRename
        {
            get 
            {
                return Parent != null && 
                    !LockByOther && 
                    ((RALRETOCloudFolderNode)Parent).HasAuthority(Authority.Rename);
            }
        }

        public override bool Locked
        {
            get { return ResourceInfo.lockedOperator != null; }
        }

        public override NodeType NodeType
        {
            get { return NodeType.File; }
        }

        public RALRETOCloudFileNode(RALRETOCloudTree tree, SResource info)
            : base(tree, info)
        { }

        #region INEFSCloudNode
        protected override INEFSLocalNode GetLocalNode()
        {
            return LocalNode;
        }
        #endregion

        #region INEFSCloudFileNode
        public void UnLock()
        {
            var isLock = ResourceInfo.lockedOperator != null;

            // Clears lockedOperators while the check above reads lockedOperator; the event is
            // raised only if a lock was there before.
            ResourceInfo.lockedOperators = null;

            if (isLock)
                Tree.OnFileNodeLockedChanged(this);
        }

        public void Lock()
        {
            var current = GlobalResources.CurrentUser.user_id;
            var macAddr = GlobalResources.GetMacAddress();
            // Takes the lock only when no one holds it; if this user on this machine already holds
            // it, nothing changes and no event is raised.
            if (ResourceInfo.lockedOperators == null || ResourceInfo.lockedOperators.Count < 1)
            {
                ResourceInfo.lockedOperators = new List<OperatorInfo>(new[]{new OperatorInfo(){
                    userId = current, platform = "PC",macAddr = macAddr } });
                Tree.OnFileNodeLockedChanged(this);
            }
            else
            {
                var lockedUser = ResourceInfo.lockedOperators.First();
                // The first entry in the list is treated as the holder of the lock.
                if (lockedUser.userId != current || lockedUser.macAddr != macAddr)
                    throw new InvalidOperationException("文件已被其他人锁定");
            }
        }

        public override void MoveTo(INEFSCloudFolderNode folderNode)
        {
            if( folderNode == null )
                throw new ArgumentNullException("folderNode");
            if( folderNode.Tree == null )
                throw new ArgumentException("目标父节点必须已添加到资源树", "folderNode");
            if( Tree != null && Tree.Path != folderNode.Tree.Path )
                throw new ArgumentException("当前节点和目标父节点必须在同一同步目录下", "folderNode");
            folderNode.Add(this);
        }

        public override void Rename(string newName)
        {
            if( string.IsNullOrEmpty(newName) )
                throw new ArgumentNullException("newName");
            if( Name.Equals(newName, StringComparison.OrdinalIgnoreCase) )
                return;
            var parentNode = Parent as RALRETOCloudFolderNode;
            if( parentNode == null )
            {
                Name = newName;
                Path = FileSystem.CombinePath(FileSystem.GetParentPath(Path), newName);
            }
            else
            {
                if( parentNode.GetNodeByName<INEFSCloudNode>(newName) != null )
                    throw new InvalidOperationException(String.Format("已存在名称为[{0}]的文件或目录", newName));

                try
                {
                    INEFSCloudNode n;
                    //调用TryRemove前，都要注意保证线程同步
                    parentNode._childDic.TryRemove(RALRETOCloudFolderNode.GetKey(this), out n);
                    Name = newName;
                    Path = FileSystem.CombinePath(parentNode.Path, newName);
                }
                finally
                {
                    parentNode._childDic.TryAdd(RALRETOCloudFolderNode.GetKey(this), this);
                }
            }
        }
        #endregion

        private void SetLocalNode(INEFSLocalFileNode localNode)
        {
            var tree = Tree;
            if( tree == null )
                throw new InvalidOperationException("当前节点未添加到云端树，无法关联本地节点");
            if( localNode == null )
            {
                //当前云端节点欲取消关联本地节点
                var oldLocalNode = LocalNode;
                var oldLocalId = LocalId;
                _localId = String.Empty;
                LocalNode = null;

                if( !String.IsNullOrEmpty(oldLocalId) )
                    tree.OnUnSetLocalNode(oldLocalId);

                if( oldLocalNode != null )
                    oldLocalNode.CloudId = String.Empty;
            }
            else
            {
                //当前云端节点欲关联本地节点
                var localTree = localNode.Tree as RALRETOLocalTree;
                if( localTree == null || localTree.CloudTree != tree )
                    throw new ArgumentException("关联的本地节点必须来自当前云端树关联的本地树", "cloudNode");
                if( localNode.CloudNode != null && localNode.CloudNode != this )
                    throw new ArgumentException("已经关联了云端节点的本地节点不能再关联其他云端节点", "localNode");
                if( LocalNode != null && LocalNode != localNode )
                    throw new InvalidOperationException("已经关联了云端节点的本地节点不能再关联其他云端节点");

                LocalNode = localNode;
                _localId = localNode.Id;
                tree.OnSetLocalNode(this);

                if( localNode.CloudNode != this )
                    localNode.CloudId = Id;
            }
        }

        /// <summary>
        /// 更新资源信息
        /// </summary>
        /// <param name="resource">更新后的资源信息，名称，文件ID及父目录必须和当前的节点一致</param>
        public override void Update(SResource resource)
        {
            if( resource == null )
                throw new ArgumentNullException("resource");
            // Update accepts only a newer copy of the same resource; renames and moves go through
            // Rename and MoveTo, so id, parent and name must match.
            if( resource.resId != Id )
                throw new InvalidOperationException("标识不同，不能更新");
            if( resource.pResId != ParentId )
                throw new InvalidOperationException("父标识不同，不能更新");
            if( resource.resName != Name )
                throw new InvalidOperationException("名称不同，不能更新");

            var oldMD5 = MD5;
            // Lock state and MD5 are read before base.Update so that events fire only for values
            // that actually changed.
            var _oldIsLock = Locked;
            base.Update(resource);
            if(_oldIsLock != Locked)
                Tree.OnFileNodeLockedChanged(this);
            if( oldMD5 != MD5 && Tree.IsChild(this) )
                Tree.OnFileNodeMD5Changed(oldMD5, this);
        }

        public override INEFSLocalNode ToLocalNode()
        {
            return ((INEFSCloudFileNode)this).ToLocalNode();
        }

        INEFSLocalFileNode INEFSCloudFileNode.ToLocalNode()
        {
            return new RALRETOLocalFileNode(Tree.LocalTree, GetRALRETOFileInfo());
        }

        private RALRETOFileInfo GetRALRETOFileInfo()
        {
            // Builds local file info from the cloud timestamps, read as UTC ticks; the last access
            // time is taken from the modify time.
            var newInfo = new RALRETOFileInfo(this.Path, true)
            {
                Attributes = FileAttributes.Normal,
                CreationTimeUtc = new DateTime(ResourceInfo.localCreateTs, DateTimeKind.Utc),
                IsReadOnly = false,
                LastAccessTimeUtc = new DateTime(ResourceInfo.localModifyTs, DateTimeKind.Utc),
                LastWriteTimeUtc = new DateTime(ResourceInfo.localModifyTs, DateTimeKind.Utc),
                Length= ResourceInfo.size
            };
            // Only CreationTime is set to local time here; the same line runs three times.
            newInfo.CreationTime = newInfo.CreationTimeUtc.ToLocalTime();
            newInfo.CreationTime = newInfo.CreationTimeUtc.ToLocalTime();
            newInfo.CreationTime = newInfo.CreationTimeUtc.ToLocalTime();

            return newInfo;
        }
    }
}
