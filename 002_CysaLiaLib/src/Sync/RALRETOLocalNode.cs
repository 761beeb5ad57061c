using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using CysaLiaLib.Db;
using CysaLiaLib.RALRETOWatcher;
using CysaLiaLib.Utility;
using CysaLiaLib.Entity;
using CysaLiaLib.Log;
using CysaLiaLib.Common;
using CysaLiaLib.Connection.BIM;
using Utility;
using IO = System.IO;
using Microsoft.VisualBasic.FileIO;

namespace CysaLiaLib.Sync
{
	/// <summary>
	/// 表示本地文件树节点的基类
	/// </summary>
	internal abstract class RALRETOLocalNodeBase : INEFSNodeBase, INEFSLocalNode
    {
        private INEFSLocalFolderNode _parent;
        private string _path = string.Empty;
        private OperationCode _operationCode;

        [DbColumn("cloudId")]
        public abstract string CloudId
        { get; set; }

        protected abstract INEFSCloudNode GetCloudNode();

        INEFSCloudNode INEFSLocalNode.CloudNode
		{
			get { return GetCloudNode(); }
		}

        /// <summary>
        /// Path compare ignores case, so a change in letter case alone is never applied and fires
        /// no path-changed event.
        /// </summary>
        public override string Path
        {
            get { return _path; }
            protected internal set
            {
                if (_path.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                ChangePath(value);
            }
        }

        public INEFSLocalFolderNode Parent
        {
            get { return _parent; }
            // Setting a parent also rebuilds Path from the parent's path and this node's Name, so
            // Name must be correct before Parent is set.
            protected internal set
            {
                if (_parent == value)
                {
                    return;
                }
                _parent = value;
                if (_parent != null)
                {
                    ParentId = _parent.Id;
                    Path = FileSystem.CombinePath(_parent.Path, Name);
                }
                else
                {
                    ParentId = string.Empty;
                }
            }
        }

        public RALRETOLocalTree Tree
        { get; protected set; }

        INEFSLocalTree INEFSLocalNode.Tree
		{
			get { return Tree; }
		}

        INEFSTree INEFSNode.Tree
		{
			get { return Tree; }
		}

        long INEFSLocalNode.CreationTimeUtcTicks
        {
            get { return CreationTimeUtcTicks; }
        }
        long INEFSLocalNode.LastWriteTimeUtcTicks
        {
            get { return LastWriteTimeUtcTicks; }
        }

        public override long CreationTimeUtcTicks
        {
            get
            {
                return Info.CreationTimeUtc.Ticks;
            }
        }

        public override long LastWriteTimeUtcTicks
        {
            get
            {
                return Info.LastWriteTimeUtc.Ticks;
            }
        }
        public override OperationCode OperationCode
        {
            get
            {
                return _operationCode;
            }
            set
            {
                if (_operationCode == value)
                {
                    return;
                }
                _operationCode = value;
                // When Deleted is combined with other flags, WaitUpload is cleared so a node
                // marked for deletion is not also uploaded; a plain Deleted value is kept as set.
                if (_operationCode != OperationCode.Deleted && _operationCode.HasFlag(OperationCode.Deleted))
                {
                    _operationCode &= ~OperationCode.WaitUpload;
                }
                Tree.OnNodeOperationCodeChanged(this);
            }
        }

        public RALRETOInfo Info { get; private set; }

        public bool FormFileSystem
        {
            get
            {
                return Info.FromFileSystem;
            }
        }

        public override string ProjectID
        {
            get
            {
                return Tree.ProjectInfo.prjId;
            }
        }

        public RALRETOLocalNodeBase(RALRETOLocalTree tree, string id, RALRETOInfo info)
            : base(tree, id)
        {
            Tree = tree;
            Info = info;
            Name = info.Name;
            Path = info.FullName;
        }

        /// <summary>
        /// The tree is notified only when the node is already in it, so path changes made while
        /// building or adding a node raise no event.
        /// </summary>
        protected virtual void ChangePath(string newPath)
        {
            string oldFullName = _path;
            _path = newPath;
            if (_path != oldFullName && Tree != null && Tree.IsChild(this))
            {
                Tree.OnNodePathChanged(oldFullName, this);
            }
        }

        public virtual void Update(RALRETOInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            // Update only refreshes info for the same path; a move or rename has to go through
            // Path first.
            if (info.FullName != Path)
            {
                throw new System.InvalidOperationException("路径不同，不能更新");
            }
            // Change is measured against the old Info before it is replaced, and the database is
            // written only when times or, for files, length differ.
            bool isChanged = IsInfoChanged(info);
            Info = info;
            if (isChanged)
            {
                DbInsertOrUpdate();
            }
        }

        private bool IsInfoChanged(RALRETOInfo info)
        {
            if (this.Info.InfoType == RALRETOInfoType.File)
                return (this.Info.CreationTimeUtc != info.CreationTimeUtc) || (this.Info.LastWriteTimeUtc != info.LastWriteTimeUtc) || (((RALRETOFileInfo)this.Info).Length != ((RALRETOFileInfo)info).Length);
            else
                return this.Info.CreationTimeUtc != info.CreationTimeUtc;
        }

        /// <summary>
        /// Cached times and the database are updated only if the file watcher reports the file time
        /// was set; on failure Info stays as it was.
        /// </summary>
        public void SetFileTime(long creationTimeUtcTicks, long lastWriteTimeUtcTicks)
        {
            if (Tree.FileWatcher.FileTimeUpdate(Path, new DateTime(creationTimeUtcTicks, DateTimeKind.Utc), new DateTime(lastWriteTimeUtcTicks, DateTimeKind.Utc)))
            {
                bool isChangTime = ((creationTimeUtcTicks != Info.CreationTimeUtc.Ticks) || (lastWriteTimeUtcTicks != Info.LastWriteTimeUtc.Ticks));
                Info.CreationTimeUtc = new DateTime(creationTimeUtcTicks, DateTimeKind.Utc);
                Info.LastWriteTimeUtc = new DateTime(lastWriteTimeUtcTicks, DateTimeKind.Utc);
                Info.CreationTime = Info.CreationTimeUtc.ToLocalTime();
                Info.LastWriteTime = Info.LastWriteTimeUtc.ToLocalTime();
                //更新文件信息入库
                if (isChangTime)
                {
                    DbInsertOrUpdate();
                }
            }
        }

        public void SetReadOnly(bool readOnly)
        {
            Tree.FileWatcher.FileReadOnly(Path, readOnly);
            if (readOnly)
            {
                Info.Attributes |= IO.FileAttributes.ReadOnly;
            }
            else
            {
                Info.Attributes &= ~IO.FileAttributes.ReadOnly;
            }
        }

        public abstract void MoveTo(INEFSLocalFolderNode folderNode);

        public abstract void Rename(string newName);

        public abstract INEFSCloudNode ToCloudNode();
    }

    /// <summary>
    /// 表示本地文件树的目录节点
    /// </summary>
    [DbUpdate(TableType.LocalResource)]
    internal class RALRETOLocalFolderNode : RALRETOLocalNodeBase, INEFSLocalFolderNode
    {
        private string _cloudId = string.Empty;

        public override string CloudId
        {
            get { return _cloudId; }
            set
            {
                // Returns early only when the id is unchanged and the link state already agrees
                // with it, so a stale link or missing link is still repaired for the same id.
                if (string.IsNullOrEmpty(value) == (CloudNode == null) && _cloudId == value)
                {
                    return;
                }
                if (!string.IsNullOrEmpty(value))
                {
                    INEFSCloudFolderNode cloudNode;
                    if (Tree.CloudTree.GetNodeById(value, out cloudNode))
                    {
                        SetCloudNode(cloudNode);
                        return;
                    }
                    _cloudId = value;
                    Tree.OnSetCloudNode(this);
                    return;
                }
                SetCloudNode(null);
            }
        }
        string INEFSLocalNode.CloudId
        {
            get { return CloudId; }
            set { CloudId = value; }
        }

        public virtual INEFSCloudFolderNode CloudNode { get; private set; }

        public int Count
        {
            get
            {
                return _childDic.Count;
            }
        }

        public override NodeType NodeType
        {
            get { return NodeType.Folder; }
        }

        protected internal ConcurrentDictionary<string, INEFSLocalNode> _childDic = new ConcurrentDictionary<string, INEFSLocalNode>();

        public RALRETOLocalFolderNode(RALRETOLocalTree tree, RALRETODirectoryInfo info)
            : this(tree, CommonFunction.GetGUID(), info)
        {
        }

        public RALRETOLocalFolderNode(RALRETOLocalTree tree, string id, RALRETODirectoryInfo info)
            : base(tree, id, info)
        {

        }

        /// <summary>
        /// Child paths are rebuilt from this folder's new path, which cascades down the whole
        /// subtree through each child's own ChangePath.
        /// </summary>
        protected override void ChangePath(string newPath)
        {
            base.ChangePath(newPath);
            foreach (RALRETOLocalNodeBase node in this)
            {
                node.Path = FileSystem.CombinePath(Path, node.Name);
            }
        }

        protected override INEFSCloudNode GetCloudNode()
        {
            return CloudNode;
        }

        public new RALRETODirectoryInfo Info
        {
            get
            {
                return (RALRETODirectoryInfo)base.Info;
            }
        }

        public TNode GetNodeByName<TNode>(string name)
            where TNode : INEFSNode
        {
            INEFSLocalNode node;
            if (_childDic.TryGetValue(GetKey(name), out node))
            {
                try
                {
                    return (TNode)node;
                }
                catch
                {
                }
            }
            return default(TNode);
        }

        private void SetCloudNode(INEFSCloudFolderNode cloudNode)
        {
            RALRETOLocalTree localTree = Tree;
            if (localTree == null)
            {
                throw new System.InvalidOperationException("当前节点未添加到本地树，无法关联云端节点");
            }
            // Unlinking clears both sides: the local id and node here, the tree's record for the
            // old id, and the old cloud node's LocalId.
            if (cloudNode == null)
            {
                INEFSCloudFolderNode oldCloudNode = CloudNode;
                string cloudId = CloudId;
                _cloudId = string.Empty;
                CloudNode = null;
                if (!string.IsNullOrEmpty(cloudId))
                {
                    localTree.OnUnSetCloudNode(cloudId);
                }
                if (oldCloudNode != null)
                {
                    oldCloudNode.LocalId = string.Empty;
                }
            }
            else
            {
                RALRETOCloudTree cloudTree = cloudNode.Tree as RALRETOCloudTree;
                // A cloud folder may only be linked when it belongs to the cloud tree paired with
                // this local tree; the cast check lets the tree's root node itself pass.
                if ((object)localTree != this && (cloudTree == null || cloudTree.LocalTree != localTree))
                {
                    throw new ArgumentException("关联的云端节点必须来自当前本地树关联的云端树", "cloudNode");
                }
                if (cloudNode.LocalNode != null && cloudNode.LocalNode != this)
                {
                    throw new ArgumentException("已经关联了本地节点的云端节点不能再关联其他本地节点", "cloudNode");
                }
                if (CloudNode != null && CloudNode != cloudNode)
                {
                    throw new System.InvalidOperationException("已经关联了云端节点的本地节点不能再关联其他云端节点");
                }
                // Links both ways; the cloud node's LocalId is set only when it does not already
                // point here, which stops its own setter from calling back in a loop.
                CloudNode = cloudNode;
                _cloudId = cloudNode.Id;
                localTree.OnSetCloudNode(this);
                if (cloudNode.LocalNode != this)
                {
                    cloudNode.LocalId = Id;
                }
            }
        }

        public override void MoveTo(INEFSLocalFolderNode folderNode)
        {
            INEFSLocalTree tree = Tree;
            if (tree == null)
            {
                throw new System.InvalidOperationException("当前节点未添加到本地树，无法移动节点");
            }
            if (folderNode == null)
            {
                throw new ArgumentNullException("folderNode");
            }
            INEFSLocalTree newParentTree = folderNode.Tree;
            if (newParentTree == null)
            {
                throw new ArgumentException("目标父节点必须已添加到资源树", "folderNode.Tree");
            }
            if (tree != newParentTree)
            {
                throw new ArgumentException("当前节点和目标父节点必须在同一同步目录下", "folderNode");
            }
            string oldPath = Path;
            folderNode.Add(this);
        }

        public override void Rename(string newName)
        {
            if (string.IsNullOrEmpty(newName))
            {
                throw new ArgumentNullException("newName");
            }
            if (Name.Equals(newName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // A folder without a parent (the root) is renamed in place with no sibling check.
            RALRETOLocalFolderNode parentNode = Parent as RALRETOLocalFolderNode;
            if (parentNode == null)
            {
                Name = newName;
                Path = FileSystem.CombinePath(FileSystem.GetParentPath(Path), newName);
                return;
            }
            if (parentNode.GetNodeByName<INEFSLocalNode>(newName) != null)
            {
                throw new System.InvalidOperationException(string.Format("已存在名称为[{0}]的文件或目录", newName));
            }
            try
            {
                INEFSLocalNode node;
                // Children are keyed by upper-cased name, so the entry is removed under the old
                // key and re-added under the new key; the finally block puts the node back even if
                // the path update throws.
                parentNode._childDic.TryRemove(GetKey(this), out node);
                Name = newName;
                Path = FileSystem.CombinePath(parentNode.Path, newName);
            }
            finally
            {
                parentNode._childDic.TryAdd(GetKey(this), this);
            }
        }

        /// <summary>
        /// 在此目录下添加一个子目录
        /// </summary>
        /// <param name="folderNode">要添加的本地目录节点</param>
        /// <exception cref="System.InvalidOperationException" />
        /// <exception cref="System.ArgumentException" />
        public void Add(RALRETOLocalFolderNode folderNode)
        {
            AddInternal(folderNode);
        }

        /// <summary>
        /// 在此目录下添加一个子文件
        /// </summary>
        /// <param name="fileNode">要添加的本地文件节点</param>
        /// <exception cref="System.InvalidOperationException" />
        /// <exception cref="System.ArgumentException" />
        public void Add(RALRETOLocalFileNode fileNode)
        {
            AddInternal(fileNode);
        }

        private void AddInternal(RALRETOLocalNodeBase node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            RALRETOLocalTree tree = Tree;
            if (tree == null)
            {
                throw new System.InvalidOperationException("当前目录未添加到任何本地树，不能添加子文件或目录");
            }
            RALRETOLocalTree nodeTree = node.Tree;
            // A node already in the tree is moved: it is taken out of its old parent's dictionary
            // and added here between BeginUpdate and EndUpdate, and EndUpdate learns whether
            // anything actually moved.
            if (nodeTree.IsChild(node))
            {
                if (nodeTree != tree)
                {
                    throw new ArgumentException("不同树下的节点不能移动", "folderNode");
                }
                // Name clash is checked up front so the node is not detached from its old parent
                // before the add can fail.
                if (GetNodeByName<INEFSLocalNode>(node.Name) != null)
                {
                    throw new System.InvalidOperationException("已存在同名文件或目录，移动失败");
                }
                bool isMoved = false;
                try
                {
                    node.BeginUpdate();
                    INEFSLocalNode fe;
                    if (node.Parent != null && ((RALRETOLocalFolderNode)(object)node.Parent)._childDic.TryRemove(GetKey(node.Name), out fe))
                    {
                        node.Parent = null;
                        isMoved = true;
                    }
                    if (_childDic.TryAdd(GetKey(node), node))
                    {
                        node.Parent = this;
                        isMoved = true;
                    }
                    else
                    {
                        throw new System.InvalidOperationException("已存在同名文件或目录，移动失败");
                    }
                }
                finally
                {
                    node.EndUpdate(isMoved);
                }
            }
            else
            {
                if (nodeTree != tree)
                {
                    throw new System.InvalidOperationException("当前目录与要添加的节点不在同一棵树，不能添加");
                }
                // A new node is added to the dictionary before Parent is set, so the tree is told
                // about it only after its path and parent id are final.
                if (_childDic.TryAdd(GetKey(node), node))
                {
                    node.Parent = this;
                    tree.OnNodeAdded(node);
                }
                else
                {
                    throw new System.InvalidOperationException("已存在同名文件或目录，添加失败");
                }
            }
        }

        /// <summary>
        /// 在此目录下删除一个子目录
        /// </summary>
        /// <param name="folderNode">要移除的本地目录节点</param>
        /// <exception cref="System.InvalidOperationException" />
        /// <exception cref="System.ArgumentException" />
        public bool Remove(RALRETOLocalFolderNode folderNode)
        {
            return RemoveInternal(folderNode);
        }
        /// <summary>
        /// 在此目录下删除一个子文件
        /// </summary>
        /// <param name="fileNode">要移除的本地文件节点</param>
        /// <exception cref="System.InvalidOperationException" />
        /// <exception cref="System.ArgumentException" />
        public bool Remove(RALRETOLocalFileNode fileNode)
        {
            return RemoveInternal(fileNode);
        }

        private bool RemoveInternal(RALRETOLocalNodeBase node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            INEFSLocalNode fileNode = null;
            if (_childDic.TryGetValue(GetKey(node), out fileNode) && node == fileNode)
            {
                // Folders are emptied first so every descendant is unlinked and reported removed
                // before this node is.
                if (node.NodeType == NodeType.Folder)
                {
                    (node as INEFSLocalFolderNode).Clear();
                }
                // Clearing the cloud id here also clears the back link on the cloud node before
                // the node leaves the tree.
                node.CloudId = string.Empty;
                _childDic.TryRemove(GetKey(node), out fileNode);
                node.Parent = null;
                Tree.OnNodeRemoved(node);
                return true;
            }
            else
            {
                // A node missing from this folder, or a different node under the same name, throws
                // rather than returning false.
                throw new InvalidOperationException(string.Format("找不到节点，移除失败，路径：{0}，本地标识：{1}", node.Path, node.Id));
            }
        }

        public void Clear()
        {
            // Removes each child through the interface so files and folders go through the same
            // unlink and notify steps as a single remove.
            foreach (var child in _childDic.Values)
            {
                (this as ICollection<INEFSLocalNode>).Remove(child);
            }
        }

        public bool Contains(INEFSLocalFolderNode folderNode)
        {
            return (this as ICollection<INEFSLocalNode>).Contains(folderNode);
        }

        public bool Contains(INEFSLocalFileNode fileNode)
        {
            return (this as ICollection<INEFSLocalNode>).Contains(fileNode);
        }

        #region ICollection<INEFSNode> 成员

        bool ICollection<INEFSLocalNode>.Contains(INEFSLocalNode node)
        {
            return _childDic.Values.Contains(node);
        }

        void ICollection<INEFSLocalNode>.Add(INEFSLocalNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (node.NodeType == NodeType.File)
            {
                Add(node as RALRETOLocalFileNode);
            }
            else if (node.NodeType == NodeType.Folder)
            {
                Add(node as RALRETOLocalFolderNode);
            }
            else
            {
                throw new ArgumentException("不能添加类型为" + node.NodeType + "的节点", "node");
            }
        }

        void ICollection<INEFSLocalNode>.CopyTo(INEFSLocalNode[] array, int arrayIndex)
        {
            _childDic.Values.CopyTo(array, arrayIndex);
        }

        bool ICollection<INEFSLocalNode>.Remove(INEFSLocalNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (node.NodeType == NodeType.File)
            {
                return Remove(node as RALRETOLocalFileNode);
            }
            else if (node.NodeType == NodeType.Folder)
            {
                return Remove(node as RALRETOLocalFolderNode);
            }
            else
            {
                throw new ArgumentException("不能删除类型为" + node.NodeType + "的节点", "node");
            }
        }

        System.Collections.Generic.IEnumerator<INEFSLocalNode> System.Collections.Generic.IEnumerable<INEFSLocalNode>.GetEnumerator()
        {
            return _childDic.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _childDic.Values.GetEnumerator();
        }

        bool ICollection<INEFSLocalNode>.IsReadOnly
        {
            get { return false; }
        }

        #endregion

        public override INEFSCloudNode ToCloudNode()
        {
            return (this as INEFSLocalFolderNode).ToCloudNode();
        }

        INEFSCloudFolderNode INEFSLocalFolderNode.ToCloudNode()
        {
            return new RALRETOCloudFolderNode(Tree.CloudTree, GetSResource());
        }

        /// <summary>
        /// Builds a fresh cloud folder resource from this local folder's name and UTC times, marked
        /// as passed anti-spam and with role code 65535.
        /// </summary>
        private SResource GetSResource()
        {
            SResource sResource = new SResource()
            {
                antispamStatus = ResourceAntiSpamStatus.Pass,
                localCreateTs = CreationTimeUtcTicks,
                localModifyTs = LastWriteTimeUtcTicks,
                resName = Name,
                resType = ResourceType.Folder,
                roleCd = 65535
            };
            return sResource;
        }

        public static string GetKey(INEFSNode node)
        {
            return GetKey(node.Name);
        }

        /// <summary>
        /// Upper-casing makes child lookup case-insensitive, so "Plans" and "PLANS" cannot both
        /// exist under one folder.
        /// </summary>
        public static string GetKey(string name)
        {
            return name.ToUpper();
        }
    }
}
