/*
 * Local file-tree nodes mirror files and folders on disk, and each one can be linked by id to a
 * node of the cloud tree. RALRETOLocalNodeBase holds the shared parent, path, timestamps and
 * operation code, and reports path and operation-code changes to its RALRETOLocalTree.
 * RALRETOLocalFolderNode keeps its children in a dictionary keyed by upper-cased name, and
 * RALRETOLocalFileNode adds MD5, version and sync status. The link is kept on both sides: setting
 * CloudId on a local node, or LocalId on a RALRETOCloudFileNode, resolves the other node by id,
 * checks that the two trees are paired and writes the reverse id back. Adding, moving, renaming
 * and removing children all go through the folder node, so that its dictionary, the child's Parent
 * and Path, and the tree's notifications stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using CysaLiaLib.Db;
using CysaLiaLib.RALRETOWatcher;
using CysaLiaLib.Utility;
using CysaLiaLib.Entity;
using CysaLiaLib.Common;
using CysaLiaLib.Connection.BIM;
using Utility;
using SysIO = System.IO;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace CysaLiaLib.Sync
{
	/// <summary>
	/// 表示本地文件树节点的基类
	/// </summary>
	internal abstract class RALRETOLocalNodeBase : INEFSNodeBase, INEFSLocalNode
    {
        /// <summary>
        /// Backing field for Parent. Setting it through the property also rewrites ParentId and,
        /// when the parent is not null, Path.
        /// </summary>
        private INEFSLocalFolderNode _parent;
        private string _path = string.Empty;
        /// <summary>
        /// A flag set. The OperationCode setter may mask it before storing it, so it can differ
        /// from the value that was assigned.
        /// </summary>
        private OperationCode _operationCode;

        [DbColumn("cloudId")]
        public abstract string CloudId
        { get; set; }

        protected abstract INEFSCloudNode GetCloudNode();

        /// <summary>
        /// Explicit interface view of the cloud link. Each subclass supplies its own typed
        /// CloudNode through GetCloudNode.
        /// </summary>
        INEFSCloudNode INEFSLocalNode.CloudNode
		{
			get { return GetCloudNode(); }
		}

        /// <summary>
        /// Setting a value equal to the current path apart from case returns early. So a case-only
        /// change never reaches ChangePath, and neither the tree nor a folder's children see it.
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

        /// <summary>
        /// Setting Parent copies the parent's Id into ParentId and rebuilds Path from the parent's
        /// path and this Name. For example, a parent path of D:\Sync\Docs and the Name a.txt give
        /// D:\Sync\Docs\a.txt. Setting it to null only clears ParentId and leaves Path as it was.
        /// </summary>
        public INEFSLocalFolderNode Parent
        {
            get { return _parent; }
            protected internal set
            {
                // Reassigning the current parent returns here, so Path is not rebuilt. AddInternal
                // and RemoveInternal set Parent to null first, so the next assignment does go
                // through.
                if (_parent == value)
                {
                    return;
                }
                _parent = value;
                if (_parent != null)
                {
                    ParentId = _parent.Id;
                    // The path is assigned through the Path property, so a real change runs
                    // ChangePath. For folders, that also re-paths every descendant.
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

        /// <summary>
        /// Both tick values are read from Info on every call, so they follow Update and SetFileTime
        /// without any cached copy.
        /// </summary>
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
                // When Deleted is combined with other flags, WaitUpload is dropped. For example,
                // Deleted|WaitUpload is stored as Deleted, and Deleted|Moved|WaitUpload as
                // Deleted|Moved. A plain Deleted value is stored as it is.
                if (_operationCode != OperationCode.Deleted && _operationCode.HasFlag(OperationCode.Deleted))
                {
                    _operationCode &= ~OperationCode.WaitUpload;
                }
                // Tree is used without a null check, so a node must belong to a tree before its
                // operation code is changed. The tree is told only when the assigned value differs
                // from the stored one.
                Tree.OnNodeOperationCodeChanged(this);
            }
        }

        public RALRETOInfo Info { get; private set; }

        public bool FromFileSystem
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
                // The project id comes from the owning tree's ProjectInfo, so all nodes of one
                // tree share it.
                return Tree.ProjectInfo.prjId;
            }
        }

        /// <summary>
        /// Tree and Info are set before Path, because assigning Path runs ChangePath, which needs
        /// Tree. _path starts empty, so this first assignment goes through unless FullName is
        /// itself empty. In the folder subclass the overridden ChangePath also runs from here; its
        /// _childDic already exists, because C# runs a derived class's field initializers before
        /// the base constructor.
        /// </summary>
        public RALRETOLocalNodeBase(RALRETOLocalTree tree, string id, RALRETOInfo info)
            : base(tree, id)
        {
            Tree = tree;
            Info = info;
            Name = info.Name;
            Path = info.FullName;
        }

        /// <summary>
        /// Stores the new path first, then reports the old path along with the node to the tree.
        /// The report happens only if the path differs with case counted and the node is currently
        /// part of the tree, so nodes still under construction or already detached stay silent.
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
            // Update only refreshes info for the same path, compared ignoring case as the Path
            // setter does; a move or rename has to go through Path first.
            if (!info.FullName.Equals(Path, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.InvalidOperationException("路径不同，不能更新");
            }
            // The change is judged before Info is replaced. The new info is always stored, but
            // only a real change is written to the database.
            bool isChanged = IsInfoChanged(info);
            Info = info;
            if (isChanged)
            {
                DbInsertOrUpdate();
            }
        }

        /// <summary>
        /// A file counts as changed when its creation time, last write time or length differ. A
        /// folder counts as changed only when its creation time differs, so a folder's write time
        /// alone never causes a database write. When the current info is a file, the new info must
        /// also be a RALRETOFileInfo, or the cast throws.
        /// </summary>
        private bool IsInfoChanged(RALRETOInfo info)
        {
            if (this.Info.InfoType == RALRETOInfoType.File)
                return (this.Info.CreationTimeUtc != info.CreationTimeUtc) || (this.Info.LastWriteTimeUtc != info.LastWriteTimeUtc) || (((RALRETOFileInfo)this.Info).Length != ((RALRETOFileInfo)info).Length);
            else
                return this.Info.CreationTimeUtc != info.CreationTimeUtc;
        }

        /// <summary>
        /// The file watcher applies the times on disk first. Info is touched only when the watcher
        /// reports success, and then the UTC times and their local-time copies are all updated.
        /// </summary>
        public void SetFileTime(long creationTimeUtcTicks, long lastWriteTimeUtcTicks)
        {
            if (Tree.FileWatcher.FileTimeUpdate(Path, new DateTime(creationTimeUtcTicks, DateTimeKind.Utc), new DateTime(lastWriteTimeUtcTicks, DateTimeKind.Utc)))
            {
                // Computed before Info is overwritten. The database is written only if at least
                // one tick value actually changed, so setting the same times again costs no write.
                bool isTimeChanged = ((creationTimeUtcTicks != Info.CreationTimeUtc.Ticks) || (lastWriteTimeUtcTicks != Info.LastWriteTimeUtc.Ticks));
                Info.CreationTimeUtc = new DateTime(creationTimeUtcTicks, DateTimeKind.Utc);
                Info.LastWriteTimeUtc = new DateTime(lastWriteTimeUtcTicks, DateTimeKind.Utc);
                Info.CreationTime = Info.CreationTimeUtc.ToLocalTime();
                Info.LastWriteTime = Info.LastWriteTimeUtc.ToLocalTime();
                //更新文件信息入库
                if (isTimeChanged)
                {
                    DbInsertOrUpdate();
                }
            }
        }

        /// <summary>
        /// The watcher call comes first, and then Info's ReadOnly bit is set or cleared. For
        /// example, Archive|ReadOnly with false becomes Archive. Nothing is written to the database
        /// here.
        /// </summary>
        public void SetReadOnly(bool readOnly)
        {
            Tree.FileWatcher.FileReadOnly(Path, readOnly);
            if (readOnly)
            {
                Info.Attributes |= SysIO.FileAttributes.ReadOnly;
            }
            else
            {
                Info.Attributes &= ~SysIO.FileAttributes.ReadOnly;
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
        /// <summary>
        /// Holds the linked cloud folder's id. The id can be set while CloudNode is still null,
        /// when the cloud folder has not been loaded yet.
        /// </summary>
        private string _cloudId = string.Empty;

        public override string CloudId
        {
            get { return _cloudId; }
            set
            {
                // This returns early only when nothing would change: the id is the same, and the
                // link state matches it. That means an empty id with no CloudNode, or a non-empty
                // id with a CloudNode. A known id whose node is still unresolved falls through and
                // tries the lookup again.
                if (string.IsNullOrEmpty(value) == (CloudNode == null) && _cloudId == value)
                {
                    return;
                }
                if (!string.IsNullOrEmpty(value))
                {
                    INEFSCloudFolderNode cloudNode;
                    // The id is looked up in the cloud tree paired with this node's local tree. A
                    // hit links both sides through SetCloudNode.
                    if (Tree.CloudTree.GetNodeById(value, out cloudNode))
                    {
                        SetCloudNode(cloudNode);
                        return;
                    }
                    // Not loaded yet: an old link is dropped and only the id is kept.
                    if (CloudNode != null)
                    {
                        SetCloudNode(null);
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

        /// <summary>
        /// Set only by SetCloudNode, which keeps it consistent with _cloudId.
        /// </summary>
        public virtual INEFSCloudFolderNode CloudNode { get; private set; }

        public int Count
        {
            get
            {
                // Counts direct children only, not descendants.
                return _childDic.Count;
            }
        }

        public override NodeType NodeType
        {
            get { return NodeType.Folder; }
        }

        /// <summary>
        /// Children are keyed by GetKey(name), which is the upper-cased name, so a.txt and A.TXT
        /// collide. The field is protected internal so that the file node's Rename can re-key
        /// itself here.
        /// </summary>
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
        /// After the folder's own path changes, each child's Path is rebuilt from the new folder
        /// path, and sub-folders recurse in turn. For example, renaming D:\A to D:\B turns
        /// D:\A\x\y.txt into D:\B\x\y.txt.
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

        /// <summary>
        /// Narrows the base Info by a cast. Both constructors accept only a RALRETODirectoryInfo.
        /// </summary>
        public new RALRETODirectoryInfo Info
        {
            get
            {
                return (RALRETODirectoryInfo)base.Info;
            }
        }

        /// <summary>
        /// Looks a child up by name without regard to case. If the name is missing, or the child is
        /// not a TNode, the cast failure is swallowed and default(TNode) is returned. That is null
        /// for the interface types used in this code.
        /// </summary>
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

        /// <summary>
        /// Links or unlinks both sides of the pair, and throws if the node is not in a tree.
        /// </summary>
        private void SetCloudNode(INEFSCloudFolderNode cloudNode)
        {
            RALRETOLocalTree localTree = Tree;
            if (localTree == null)
            {
                throw new System.InvalidOperationException("当前节点未添加到本地树，无法关联云端节点");
            }
            // On unlink, the id and node are cleared before the tree and the old cloud node are
            // told. So if the cloud side calls back into CloudId with an empty id, it hits the
            // early return.
            if (cloudNode == null)
            {
                INEFSCloudFolderNode oldCloudNode = CloudNode;
                string cloudId = CloudId;
                _cloudId = string.Empty;
                CloudNode = null;
                if (!string.IsNullOrEmpty(cloudId))
                {
                    // The tree is told to release the old id only when one was set.
                    localTree.OnUnSetCloudNode(cloudId);
                }
                if (oldCloudNode != null)
                {
                    oldCloudNode.LocalId = string.Empty;
                }
            }
            else
            {
                // Three rules apply: the cloud node must belong to a cloud tree whose LocalTree is
                // this tree, it must not be linked to a different local node, and this node must
                // not already hold a different cloud node.
                RALRETOCloudTree cloudTree = cloudNode.Tree as RALRETOCloudTree;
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
                // The fields are set before the reverse id is written. So when the cloud side
                // checks its link back, it finds this node already linked to it.
                CloudNode = cloudNode;
                _cloudId = cloudNode.Id;
                localTree.OnSetCloudNode(this);
                // The reverse id is written only if the cloud side does not already point here,
                // which keeps the mutual setters from looping.
                if (cloudNode.LocalNode != this)
                {
                    cloudNode.LocalId = Id;
                }
            }
        }

        /// <summary>
        /// The node and the target must already sit in the very same tree object. The move itself
        /// is done by the target's Add, which sees that this node is already in the tree and treats
        /// it as a move.
        /// </summary>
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
            folderNode.Add(this);
        }

        public override void Rename(string newName)
        {
            if (string.IsNullOrEmpty(newName))
            {
                throw new ArgumentNullException("newName");
            }
            // A name equal apart from case returns early, so a case-only rename is ignored and
            // Path keeps its old casing.
            if (Name.Equals(newName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // A node without a parent only gets a new Name, and a Path built from its current
            // parent directory.
            RALRETOLocalFolderNode parentNode = Parent as RALRETOLocalFolderNode;
            if (parentNode == null)
            {
                Name = newName;
                Path = FileSystem.CombinePath(FileSystem.GetParentPath(Path), newName);
                return;
            }
            // The sibling check is done by name without regard to case. The node's own entry
            // cannot match, because same-name renames returned above.
            if (parentNode.GetNodeByName<INEFSLocalNode>(newName) != null)
            {
                throw new System.InvalidOperationException(string.Format("已存在名称为[{0}]的文件或目录", newName));
            }
            try
            {
                INEFSLocalNode node;
                // Removed under the old key, because GetKey(this) is computed before Name changes.
                parentNode._childDic.TryRemove(GetKey(this), out node);
                Name = newName;
                Path = FileSystem.CombinePath(parentNode.Path, newName);
            }
            finally
            {
                // Re-added under the key of whatever Name now holds, even if setting Path threw.
                // This way the node is never left out of its parent's dictionary.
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

        /// <summary>
        /// There are two paths. A node that is already in the tree is moved: it must be in this
        /// tree, no sibling here may share its name, it is taken out of its old parent, and it is
        /// placed here between BeginUpdate and EndUpdate(isMoved). A node that is not yet in the
        /// tree is a fresh add: it must have been created for this tree, and the tree gets
        /// OnNodeAdded.
        /// </summary>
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
            if (nodeTree.IsChild(node))
            {
                if (nodeTree != tree)
                {
                    throw new ArgumentException("不同树下的节点不能移动", "folderNode");
                }
                // Moving a node into the folder that already holds it fails here, because the node
                // finds itself under its own name.
                if (GetNodeByName<INEFSLocalNode>(node.Name) != null)
                {
                    throw new System.InvalidOperationException("已存在同名文件或目录，移动失败");
                }
                bool isMoved = false;
                try
                {
                    node.BeginUpdate();
                    INEFSLocalNode removedNode;
                    // The old parent's entry is removed using the node's unchanged Name. Parent is
                    // cleared so that the assignment below always rebuilds ParentId and Path.
                    if (node.Parent != null && ((RALRETOLocalFolderNode)node.Parent)._childDic.TryRemove(GetKey(node.Name), out removedNode))
                    {
                        node.Parent = null;
                        isMoved = true;
                    }
                    // TryAdd still guards against a child with the same key being added after the
                    // check above.
                    if (_childDic.TryAdd(GetKey(node), node))
                    {
                        // Setting Parent here rebuilds Path, so a moved folder re-paths all its
                        // descendants.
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
                    // Runs even when an exception was thrown, and passes whether either dictionary
                    // step took effect.
                    node.EndUpdate(isMoved);
                }
            }
            else
            {
                if (nodeTree != tree)
                {
                    throw new System.InvalidOperationException("当前目录与要添加的节点不在同一棵树，不能添加");
                }
                if (_childDic.TryAdd(GetKey(node), node))
                {
                    // Parent is set only after the dictionary accepted the node, and the tree is
                    // told last, once Path is already final.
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

        /// <summary>
        /// The node must be found under its key and be that same instance, or
        /// InvalidOperationException is thrown, so a normal return is always true. Folders are
        /// emptied first, depth first. Then the cloud link is dropped through CloudId, the entry is
        /// removed, Parent is cleared (ParentId becomes empty and Path is kept), and the tree is
        /// told.
        /// </summary>
        private bool RemoveInternal(RALRETOLocalNodeBase node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            INEFSLocalNode childNode = null;
            if (_childDic.TryGetValue(GetKey(node), out childNode) && node == childNode)
            {
                if (node.NodeType == NodeType.Folder)
                {
                    (node as INEFSLocalFolderNode).Clear();
                }
                // Unlinking here also clears the cloud side's LocalId, so a removed node leaves no
                // cloud node pointing at it.
                node.CloudId = string.Empty;
                _childDic.TryRemove(GetKey(node), out childNode);
                node.Parent = null;
                Tree.OnNodeRemoved(node);
                return true;
            }
            else
            {
                throw new InvalidOperationException(string.Format("找不到节点，移除失败，路径：{0}，本地标识：{1}", node.Path, node.Id));
            }
        }

        public void Clear()
        {
            // Values returns a copy, so removing children while iterating is fine. Each child goes
            // through the ICollection Remove, which dispatches by type to RemoveInternal.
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
            // Scans the child values for that instance instead of looking up by name, so a
            // different node with the same name is not reported as contained.
            return _childDic.Values.Contains(node);
        }

        void ICollection<INEFSLocalNode>.Add(INEFSLocalNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            // Dispatches by NodeType. A node that reports File but is not a RALRETOLocalFileNode
            // arrives as null, and AddInternal throws ArgumentNullException.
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
            // Dispatches by NodeType in the same way as Add, so the same type mismatch surfaces as
            // ArgumentNullException.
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
            // Enumerates a copy of the children taken at call time, in no particular order.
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
            // Builds a new cloud folder node in the paired cloud tree from this folder's name and
            // times. Nothing links it to this node.
            return new RALRETOCloudFolderNode(Tree.CloudTree, GetSResource());
        }

        private SResource GetSResource()
        {
            // The folder resource carries no id, parent id, MD5 or size. roleCd is the same 65535
            // (UInt16.MaxValue) that the file version sets.
            return new SResource()
            {
                antispamStatus = ResourceAntiSpamStatus.Pass,
                localCreateTs = CreationTimeUtcTicks,
                localModifyTs = LastWriteTimeUtcTicks,
                resName = Name,
                resType = ResourceType.Folder,
                roleCd = 65535
            };
        }

        /// <summary>
        /// Same key as GetKey(node.Name), so a node and its name always map to the same dictionary
        /// entry.
        /// </summary>
        public static string GetKey(INEFSNode node)
        {
            return GetKey(node.Name);
        }

        public static string GetKey(string name)
        {
            // Upper-cases with the current culture, for example Report.docx becomes REPORT.DOCX. A
            // null name throws.
            return name.ToUpper();
        }
    }

    /// <summary>
    /// A local file node that adds size, MD5, version and sync status to the base node. Its link
    /// with RALRETOCloudFileNode uses the same two-way protocol as the folder node.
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
                // This returns only when the id is unchanged and the link state matches it. For
                // example, if _cloudId is abc, CloudNode is set and abc is assigned again, nothing
                // happens. If abc is kept but CloudNode is null, assigning abc repeats the lookup.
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
                        // The cloud node is not loaded yet, so an old link is dropped, only the id
                        // is kept and the tree is told it can resolve the link later.
                        if( CloudNode != null )
                            SetCloudNode(null);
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

        /// <summary>
        /// Read from Info, so it changes only through Update.
        /// </summary>
        [DbColumn("size")]
        public long Length { get { return Info.Length; } }
        long INEFSFileNode.Length { get { return Length; } }

        [DbColumn("MD5")]
        public string MD5
        {
            get { return _md5; }
            // Only a real change is stored. The tree gets the old MD5 only while the node is part
            // of it, and no database write happens here.
            set
            {
                if( _md5 == value )
                    return;
                var oldMD5 = _md5;
                _md5 = value;
                if( Tree.IsChild(this) )
                    Tree.OnFileNodeMD5Changed(oldMD5, this);
            }
        }
        string INEFSFileNode.MD5 { get { return MD5; } }

        [DbColumn("version")]
        public long Version
        {
            get { return _version; }
            // Unlike MD5 and SyncStatus, a new version is written to the database at once.
            set
            {
                if( _version == value )
                    return;
                _version = value;
                DbInsertOrUpdate();
            }
        }
        long INEFSFileNode.Version { get { return Version; } }

        [DbColumn("syncFlag")]
        public SyncStatus SyncStatus
        {
            get { return _syncStatus; }
            // Tree is used unguarded, so a changed sync status requires the node to belong to a
            // tree.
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
        /// <summary>
        /// Unlike the folder version, this compares the two trees by their Path strings, and a node
        /// without a Tree skips that check. The move itself is done by the target folder's Add.
        /// </summary>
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
            // A case-only rename returns early, as in the folder version.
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
                    parentNode._childDic.TryAdd(RALRETOLocalFolderNode.GetKey(this), this);
                }
            }
        }
        #endregion

        /// <summary>
        /// Unlinking clears the fields first. Then, when the old node is a RALRETOCloudFileNode,
        /// setting its LocalId to empty runs SetLocalNode(null), which sets this CloudId to empty
        /// again. That call returns early, because the id is empty and CloudNode is null, and so
        /// the recursion stops.
        /// </summary>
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
                // The paired cloud tree must be the one whose LocalTree is this tree.
                if( cloudTree == null || cloudTree.LocalTree != tree )
                    throw new ArgumentException("关联的云端节点必须来自当前本地树关联的云端树", "cloudNode");
                if( cloudNode.LocalNode != null && cloudNode.LocalNode != this )
                    throw new ArgumentException("已经关联了本地节点的云端节点不能再关联其他本地节点", "cloudNode");
                if( CloudNode != null && CloudNode != cloudNode )
                    throw new InvalidOperationException("已经关联了云端节点的本地节点不能再关联其他云端节点");

                // Setting CloudNode before writing LocalId matters. The cloud file's SetLocalNode
                // finds that this.CloudNode is already itself, skips its own write-back, and ends
                // the exchange.
                CloudNode = cloudNode;
                _cloudId = cloudNode.Id;
                tree.OnSetCloudNode(this);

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
            // Builds an unlinked cloud file node in the paired cloud tree from the local name,
            // times, MD5, version and length.
            return new RALRETOCloudFileNode(Tree.CloudTree, GetSResource());
        }

        private SResource GetSResource()
        {
            // Version is narrowed to int for the resource, and the size is the length from Info.
            return new SResource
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
        }
    }

    /// <summary>
    /// Cloud-side file node. It reads size, MD5, version and lock holder from ResourceInfo, and
    /// keeps the reverse half of the link to a RALRETOLocalFileNode.
    /// </summary>
    [DbUpdate(TableType.CloudResource)]
    class RALRETOCloudFileNode : RALRETOCloudNodeBase, INEFSCloudFileNode
    {
        string _localId = String.Empty;

        public override string LocalId
        {
            get { return _localId; }
            set
            {
                // Mirrors the local CloudId setter: an unchanged id with a matching link state
                // returns, and an id whose local node is not loaded is stored unresolved.
                if( string.IsNullOrEmpty(value) == ( LocalNode == null ) && _localId == value )
                    return;
                if( !string.IsNullOrEmpty(value) )
                {
                    //当前云端节点有本地节点，尝试找本地节点
                    INEFSLocalFileNode fileNode;
                    // The id is resolved in the local tree paired with this cloud tree.
                    if( Tree.LocalTree.GetNodeById(value, out fileNode) )
                        SetLocalNode(fileNode);
                    else
                    {
                        if( LocalNode != null )
                            SetLocalNode(null);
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
                // No lock holder yields an empty string, which LockByOther treats as not locked by
                // anyone else.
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
                // A lock is foreign only when both the user id and the MAC are set and either one
                // differs from this session. For example, the same user on another machine counts
                // as another holder.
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
                // Requires a parent, no foreign lock, and the parent's AllowMoveIn.
                return Parent != null &&
                    !LockByOther &&
                    Parent.AllowMoveIn;
            }
        }

        public override bool AllowUpload
        {
            get 
            {
                // Requires a parent, no foreign lock, and the parent's own AllowUpload.
                return Parent != null && 
                    !LockByOther &&
                    Parent.AllowUpload;
            }
        }

        public override bool AllowDownload
        {
            get 
            {
                // Downloads depend only on the parent, so a foreign lock does not block them.
                return Parent != null && 
                    Parent.AllowDownload;
            }
        }

        public override bool AllowDelete
        {
            get 
            {
                // The parent is cast to RALRETOCloudFolderNode, as in Visible, to check the Delete
                // authority.
                return Parent != null &&
                   !LockByOther && 
                   ((RALRETOCloudFolderNode)Parent).HasAuthority(Authority.Delete);
            }
        }

        public override bool AllowRename
        {
            get 
            {
                // Same pattern as AllowDelete, using the Rename authority.
                return Parent != null && 
                    !LockByOther && 
                    ((RALRETOCloudFolderNode)Parent).HasAuthority(Authority.Rename);
            }
        }

        public override bool Locked
        {
            // Locked is true for any holder, including this user. LockByOther is the check that
            // excludes this user.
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
            // Whether a lock existed is read before the operator list is cleared, so the tree is
            // told only when something was actually unlocked.
            var isLock = ResourceInfo.lockedOperator != null;

            ResourceInfo.lockedOperators = null;

            if (isLock)
                Tree.OnFileNodeLockedChanged(this);
        }

        public void Lock()
        {
            var current = GlobalResources.CurrentUser.user_id;
            var macAddr = GlobalResources.GetMacAddress();
            // With no operators, the current user, the platform PC and this machine's MAC are
            // recorded and the tree is told. When the first operator already is this user on this
            // machine, nothing happens and the tree is not told again. Any other holder makes the
            // call throw.
            if (ResourceInfo.lockedOperators == null || ResourceInfo.lockedOperators.Count < 1)
            {
                ResourceInfo.lockedOperators = new List<OperatorInfo>(new[]{new OperatorInfo(){
                    userId = current, platform = "PC",macAddr = macAddr } });
                Tree.OnFileNodeLockedChanged(this);
            }
            else
            {
                var lockedUser = ResourceInfo.lockedOperators.First();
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
            // Compares the trees by Path, as the local file version does, and then delegates to
            // the target folder's Add.
            if( Tree != null && Tree.Path != folderNode.Tree.Path )
                throw new ArgumentException("当前节点和目标父节点必须在同一同步目录下", "folderNode");
            folderNode.Add(this);
        }

        public override void Rename(string newName)
        {
            if( string.IsNullOrEmpty(newName) )
                throw new ArgumentNullException("newName");
            // Ignores a case-only rename, then re-keys the entry in the parent's dictionary using
            // the same remove-then-re-add pattern as the local nodes.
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

        /// <summary>
        /// Unlinking clears _localId and LocalNode before setting the local node's CloudId to
        /// empty. The local side's SetCloudNode(null) then sets LocalId to empty here, which
        /// returns early.
        /// </summary>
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
                // The local node must come from the local tree whose CloudTree is this tree.
                if( localTree == null || localTree.CloudTree != tree )
                    throw new ArgumentException("关联的本地节点必须来自当前云端树关联的本地树", "cloudNode");
                if( localNode.CloudNode != null && localNode.CloudNode != this )
                    throw new ArgumentException("已经关联了云端节点的本地节点不能再关联其他云端节点", "localNode");
                if( LocalNode != null && LocalNode != localNode )
                    throw new InvalidOperationException("已经关联了云端节点的本地节点不能再关联其他云端节点");

                // Set before writing CloudId, so the local side's SetCloudNode sees that LocalNode
                // is already this node and does not write back.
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
            // All three checks are exact, case-sensitive comparisons, unlike Rename, which ignores
            // case.
            if( resource == null )
                throw new ArgumentNullException("resource");
            if( resource.resId != Id )
                throw new InvalidOperationException("标识不同，不能更新");
            if( resource.pResId != ParentId )
                throw new InvalidOperationException("父标识不同，不能更新");
            if( resource.resName != Name )
                throw new InvalidOperationException("名称不同，不能更新");

            // MD5 and lock state are captured before base.Update replaces ResourceInfo, so each
            // change can be reported afterwards. An MD5 change is reported only while the node is
            // in the tree.
            var oldMD5 = MD5;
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
            // Creates a new local file node with a fresh GUID id in the paired local tree. It is
            // not linked to this cloud node.
            return new RALRETOLocalFileNode(Tree.LocalTree, GetRALRETOFileInfo());
        }

        private RALRETOFileInfo GetRALRETOFileInfo()
        {
            // The times are taken from the resource's tick values as UTC, and both last access and
            // last write come from localModifyTs.
            var newInfo = new RALRETOFileInfo(this.Path, true)
            {
                Attributes = FileAttributes.Normal,
                CreationTimeUtc = new DateTime(ResourceInfo.localCreateTs, DateTimeKind.Utc),
                IsReadOnly = false,
                LastAccessTimeUtc = new DateTime(ResourceInfo.localModifyTs, DateTimeKind.Utc),
                LastWriteTimeUtc = new DateTime(ResourceInfo.localModifyTs, DateTimeKind.Utc),
                Length= ResourceInfo.size
            };
            newInfo.CreationTime = newInfo.CreationTimeUtc.ToLocalTime();
            newInfo.CreationTime = newInfo.CreationTimeUtc.ToLocalTime();
            newInfo.CreationTime = newInfo.CreationTimeUtc.ToLocalTime();

            return newInfo;
        }
    }
}
