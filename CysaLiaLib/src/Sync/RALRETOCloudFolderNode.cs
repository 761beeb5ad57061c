/*
 * Models a cloud-side folder whose children sit in a concurrent dictionary keyed by upper-cased
 * name, so lookups and name clashes ignore letter case. Adding, moving, renaming and removing
 * children go through AddInternal, Rename and RemoveInternal. These keep the dictionary key, the
 * child's Parent and its Path in step, and report the change to the owning RALRETOCloudTree. A
 * folder can be paired with one local folder node through LocalId and SetLocalNode, and the
 * pairing is mirrored on the local node through CloudId. Permission properties test bits of the
 * resource's roleCd, and several of them recurse through child folders, so their cost grows with
 * the size of the subtree.
 */
using CysaLiaLib.Db;
using CysaLiaLib.RALRETOWatcher;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Utility;
using CysaLiaLib.Connection.BIM;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace CysaLiaLib.Sync
{
    [DbUpdate(TableType.CloudResource)]
    class RALRETOCloudFolderNode : RALRETOCloudNodeBase, INEFSCloudFolderNode
    {
        /// <summary>
        /// Keyed by GetKey(name), the upper-cased name, so "Doc" and "DOC" collide; whenever a
        /// child's Name changes it has to be removed and re-added under the new key, as Rename
        /// does.
        /// </summary>
        protected internal ConcurrentDictionary<string, INEFSCloudNode> _childDic = new ConcurrentDictionary<string, INEFSCloudNode>();

        /// <summary>
        /// Keeps the local folder id even while LocalNode is still unresolved; an empty value means
        /// this folder has no pairing.
        /// </summary>
        private string _localId = string.Empty;



        #region 公有属性和方法
        public override string LocalId
        {
            get { return _localId; }
            set 
            {
                // Acts when the id changes, or when the emptiness of the value disagrees with
                // whether LocalNode is set. For example, setting the same non-empty id again while
                // LocalNode is still null retries the lookup, so a stored id can later be
                // completed into a full pairing.
                if (string.IsNullOrEmpty(value) != (LocalNode == null) || _localId != value)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        INEFSLocalFolderNode localNode;
                        // If the local node is not loaded yet, an old pairing is dropped, only the
                        // id is stored and the tree is still told, so LocalNode stays null until
                        // the pairing can be completed.
                        if (Tree.LocalTree.GetNodeById(value, out localNode))
                        {
                            SetLocalNode(localNode);
                        }
                        else
                        {
                            if (LocalNode != null)
                            {
                                SetLocalNode(null);
                            }
                            _localId = value;
                            Tree.OnSetLocalNode(this);
                        }
                        
                    }
                    else
                    {
                        // A null or empty value unpairs: SetLocalNode(null) clears the id on both
                        // sides and tells the tree.
                        SetLocalNode(null);
                    }
                }
            }
        }

        public virtual INEFSLocalFolderNode LocalNode
        {
            get;
            private set;
        }

       

        public int Count {
            get {
                return _childDic.Count;
            }
        }

        /// <summary>
        /// Exposes the raw permission bit mask to the "authority" column; HasAuthority tests bits
        /// of this same value.
        /// </summary>
        [DbColumn("authority")]
        private int RoleCd
        {
            get { return this.ResourceInfo.roleCd; }
        }

        public virtual bool AllowMoveIn
        {
            // Moving something into this folder needs both the create-folder bit and the upload
            // bit.
            get { return HasAuthority(Authority.CreateFolder) && HasAuthority(Authority.Upload); }
        }

        public virtual bool AllowCreateFolder
        {
            get { return HasAuthority(Authority.CreateFolder); }
        }

        public override bool Visible
        {
            get {

                // The folder is visible when it allows download or upload itself, or when any
                // descendant folder is visible. Files are not consulted, and because
                // AnyChildrenVisible calls Visible on each subfolder, this walks the subtree.
                return (this.AllowDownload 
                    || this.AllowUpload 
                    || this.AnyChildrenVisible());
            }
        }

        public override bool AllowMoveOut
        {
            get 
            {
                // Needs Move on this folder and on every descendant folder, since
                // AllChildrenHasAuthority skips files, and no locked file anywhere below.
                return HasAuthority(Authority.Move)
                    && AllChildrenHasAuthority(Authority.Move)
                    && !ContainsLockedFileInChildren();
            }
        }

        public override bool AllowUpload
        {
            get { return HasAuthority(Authority.Upload); }
        }

        public override bool AllowDownload
        {
            get { return HasAuthority(Authority.Download); }
        }

        public override bool AllowDelete
        {
            // Delete follows the same rule as move-out: the bit on this folder and all descendant
            // folders, and no locked file in the subtree.
            get { return HasAuthority(Authority.Delete) && this.AllChildrenHasAuthority(Authority.Delete) && !ContainsLockedFileInChildren(); }
        }

        public override bool AllowRename
        {
            get { return HasAuthority(Authority.Rename) && !ContainsLockedFileInChildren(); }
        }

        /// <summary>
        /// A folder counts as locked when any file anywhere in its subtree is locked.
        /// </summary>
        public override bool Locked
        {
            get { return ContainsLockedFileInChildren(); }
        }

        public override NodeType NodeType
        {
            get { return NodeType.Folder; }
        }

        bool ICollection<INEFSCloudNode>.IsReadOnly
        {
            get { return false; }
        }

        #endregion

        #region 构造方法
        public RALRETOCloudFolderNode(RALRETOCloudTree tree, SResource info):base(tree, info)
        {
        }

        /// <summary>
        /// The base call stores the new path and notifies the tree; each child path is then rebuilt
        /// from it. Setting child.Path runs the child's own ChangePath, so the update cascades down
        /// through nested folders.
        /// </summary>
        protected override void ChangePath(string newPath)
        {
            base.ChangePath(newPath);
            foreach (RALRETOCloudNodeBase child in this)
            {
                child.Path = Microsoft.VisualBasic.FileIO.FileSystem.CombinePath(Path, child.Name);
            }
        }

        protected override INEFSLocalNode GetLocalNode()
        {
            return LocalNode;
        }

        /// <summary>
        /// Lookup uses the same case-insensitive key. It returns default(TNode), which is null for
        /// reference types, both when no child has the name and when the child is not a TNode,
        /// because the failed cast is swallowed.
        /// </summary>
        public TNode GetNodeByName<TNode>(string name) where TNode : INEFSNode
        {
            INEFSCloudNode node;
            if (_childDic.TryGetValue(GetKey(name), out node))
            {
                try
                {
                    return (TNode)node;
                }
                catch
                { }
            }
            return default(TNode);
        }

       
        /// <summary>
        /// Pairs this folder with a local folder, or unpairs it when given null. It throws if the
        /// folder is not attached to a cloud tree.
        /// </summary>
        private void SetLocalNode(INEFSLocalFolderNode localNode)
        {
            var cloudTree = Tree;
            if (cloudTree == null)
            {
                throw new InvalidOperationException("当前节点未添加到云端树，无法关联本地节点");
            }
            if (localNode == null)
            {
                INEFSLocalFolderNode oldLocalNode = LocalNode;
                string oldLocalId = LocalId;
                // The fields are cleared before the tree and the old local node are told, so both
                // see the folder already unpaired; the tree is only told when there was an id to
                // drop.
                _localId = string.Empty;
                LocalNode =  null;
                if (!string.IsNullOrEmpty(oldLocalId))
                {
                    cloudTree.OnUnSetLocalNode(oldLocalId);
                }
                if (oldLocalNode != null)
                {
                    oldLocalNode.CloudId = string.Empty;
                }
            }
            else
            {
                // The local node must come from the local tree linked to this cloud tree and must
                // not be paired with another cloud node, and this folder must not hold a different
                // local node. Re-pairing the same two nodes passes all three checks.
                RALRETOLocalTree localTree = localNode.Tree as RALRETOLocalTree;
                if (localTree == null || localTree.CloudTree != cloudTree)
                {
                    throw new ArgumentException("关联的本地节点必须来自当前云端树关联的本地树", "cloudNode");
                }
                if (localNode.CloudNode != null && localNode.CloudNode != this)
                {
                    throw new ArgumentException("已经关联了云端节点的本地节点不能再关联其他云端节点", "localNode");
                }
                if (LocalNode != null && LocalNode != localNode)
                {
                    throw new InvalidOperationException("已经关联了本地节点的云端节点不能再关联其他本地节点");
                }
                LocalNode = localNode;
                _localId = localNode.Id;
                Tree.OnSetLocalNode(this);
                // The back-reference is only written when the local side does not already point at
                // this node.
                if (localNode.CloudNode != this)
                {
                    localNode.CloudId = Id;
                }
            }
        }

        /// <summary>
        /// Checks that both folders sit in the same tree, then hands over to Add on the target,
        /// which takes care of detaching the node from its current parent.
        /// </summary>
        public override void MoveTo(INEFSCloudFolderNode folderNode)
        {
            var cloudTree = Tree;
            if (cloudTree == null)
            {
                throw new InvalidOperationException("当前节点未添加到云端树，无法移动节点");
            }
            if (folderNode == null)
            {
                throw new ArgumentNullException("folderNode");
            }
            var folderCloudTree = folderNode.Tree;
            if (folderCloudTree == null)
            {
                throw new ArgumentException("目标父节点必须已添加到资源树", "folderNode.Tree");
            }
            if (cloudTree != folderCloudTree)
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
            // Renames that only change letter case are ignored; for example, "a" to "A" leaves
            // Name as "a", matching the case-insensitive keys and path comparison.
            if (this.Name.Equals(newName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var parent = Parent as RALRETOCloudFolderNode;
            // With no parent folder there is no dictionary to rekey, so the path is rebuilt from
            // the parent part of the current path.
            if (parent == null)
            {
                Name = newName;
                Path = FileSystem.CombinePath(FileSystem.GetParentPath(this.Path), newName);
            }
            else
            {
                if (parent.GetNodeByName<INEFSCloudNode>(newName) != null)
                {
                    throw new InvalidOperationException(string.Format("已存在名称为[{0}]的文件或目录", newName));
                }
                // The node is removed under its old key, renamed, and re-added under the new key.
                // The finally block re-adds it even if the path update throws, keyed by whatever
                // Name holds at that point.
                try
                {
                    INEFSCloudNode oldNode;
                    parent._childDic.TryRemove(RALRETOCloudFolderNode.GetKey(this), out oldNode);
                    Name = newName;
                    Path = Microsoft.VisualBasic.FileIO.FileSystem.CombinePath(parent.Path, newName);
                }
                finally
                {
                    parent._childDic.TryAdd(RALRETOCloudFolderNode.GetKey(this), this);
                }
            }
        }

        /// <summary>
        /// The typed overloads both go through AddInternal; the ICollection Add picks one of them
        /// by NodeType.
        /// </summary>
        public void Add(RALRETOCloudFolderNode folderNode)
        {
            AddInternal(folderNode);
        }

        public void Add(RALRETOCloudFileNode fileNode)
        {
            AddInternal(fileNode);
        }

        /// <summary>
        /// Works in one of two ways. A node that already has a parent is moved: it is taken out of
        /// its old parent's dictionary and put into this one, between BeginUpdate and EndUpdate. A
        /// parentless node is a new addition, and the tree gets OnNodeAdded. Either way the node
        /// must belong to this tree and its name must be free here.
        /// </summary>
        private void AddInternal(RALRETOCloudNodeBase node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            var cloudTree = Tree;
            if (cloudTree == null)
            {
                throw new InvalidOperationException("当前目录未添加到任何云端树，不能添加子文件或目录");
            }
            var nodeCloudTree = node.Tree;
            if (node.Parent != null)
            {
                if (nodeCloudTree != cloudTree)
                {
                    throw new ArgumentException("不同树下的节点不能移动", "folderNode");
                }
                if (this.GetNodeByName<INEFSCloudNode>(node.Name) != null)
                {
                    throw new InvalidOperationException("已存在同名文件或目录，移动失败");
                }
                // Records whether the parent link actually changed and is handed to EndUpdate.
                bool update = false;
                try
                {
                    node.BeginUpdate();
                    INEFSCloudNode removingNode;
                    if (node.Parent != null)
                    {
                        // The old parent is assumed to be a RALRETOCloudFolderNode, because its
                        // private dictionary is used directly.
                        if (((RALRETOCloudFolderNode)node.Parent)._childDic.TryRemove(RALRETOCloudFolderNode.GetKey(node), out removingNode))
                        {
                            node.Parent = null;
                            update = true;
                        }
                    }

                    if (_childDic.TryAdd(RALRETOCloudFolderNode.GetKey(node), node))
                    {
                        // Setting Parent also sets ParentId and rebuilds Path from this folder's
                        // path.
                        node.Parent = this;
                        update = true;
                    }
                    else
                    {
                        throw new InvalidOperationException("已存在同名文件或目录，移动失败");
                    }
                }
                finally
                {
                    node.EndUpdate(update);
                }
            }
            else
            {
                if (nodeCloudTree != cloudTree)
                {
                    throw new InvalidOperationException("当前目录与要添加的节点不在同一棵树，不能添加");
                }
                // For a new node, TryAdd itself is the duplicate check: a name clash fails here
                // and throws.
                if (_childDic.TryAdd(RALRETOCloudFolderNode.GetKey(node), node))
                {
                    node.Parent = this;
                    cloudTree.OnNodeAdded(node); 
                }
                else
                {
                    throw new InvalidOperationException("已存在同名文件或目录，添加失败");
                }
            }
        }

        public bool Remove(RALRETOCloudFolderNode folderNode)
        {
            return RemoveInternal(folderNode);
        }

        public bool Remove(RALRETOCloudFileNode fileNode)
        {
            return RemoveInternal(fileNode);
        }

        /// <summary>
        /// Removes only the exact instance stored under the node's key. A missing name, or a
        /// different node with the same name, throws InvalidOperationException, so this method
        /// never returns false.
        /// </summary>
        private bool RemoveInternal(RALRETOCloudNodeBase node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            INEFSCloudNode removingNode = null;
            if (_childDic.TryGetValue(RALRETOCloudFolderNode.GetKey(node), out removingNode))
            {
                if (node == removingNode)
                {
                    // A folder is emptied first, so its descendants are removed from the bottom up
                    // and each gets its own OnNodeRemoved before the folder's local pairing is
                    // cleared.
                    if (node.NodeType == NodeType.Folder)
                    {
                        (node as INEFSCloudFolderNode).Clear();
                    }
                    node.LocalId = string.Empty;
                    _childDic.TryRemove(RALRETOCloudFolderNode.GetKey(node), out removingNode);
                    node.Parent = null;
                    Tree.OnNodeRemoved(node);
                    return true;
                }
            }
            throw new InvalidOperationException(string.Format("找不到节点，移除失败，路径：{0}，云端标识：{1}", node.Path, node.Id));
        }

        /// <summary>
        /// ConcurrentDictionary.Values returns a snapshot, so removing children inside the loop
        /// does not disturb the enumeration; folder children are emptied recursively through
        /// Remove.
        /// </summary>
        public void Clear()
        {
            foreach (var node in _childDic.Values)
            {
                ((ICollection<INEFSCloudNode>)this).Remove(node);
            }
        }

        public bool Contains(INEFSCloudFolderNode folderNode)
        {
            return ((ICollection<INEFSCloudNode>)this).Contains(folderNode);
        }

        public bool Contains(INEFSCloudFileNode fileNode)
        {
            return ((ICollection<INEFSCloudNode>)this).Contains(fileNode);
        }

        bool ICollection<INEFSCloudNode>.Contains(INEFSCloudNode node)
        {
            // This is a linear scan comparing values by equality, not a key lookup, so a different
            // node with the same name is not reported as contained.
            return _childDic.Values.Contains(node);
        }

        void ICollection<INEFSCloudNode>.Add(INEFSCloudNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            // Dispatches by NodeType. A node whose type says File or Folder but is not the
            // matching concrete class becomes null through `as`, and AddInternal then throws
            // ArgumentNullException.
            if (node.NodeType == NodeType.File)
            {
                Add(node as RALRETOCloudFileNode);
            }
            else if (node.NodeType == NodeType.Folder)
            {
                Add(node as RALRETOCloudFolderNode);
            }
            else
            {
                throw new ArgumentException("不能添加类型为" + node.NodeType + "的节点", "node");
            }
        }

        void ICollection<INEFSCloudNode>.CopyTo(INEFSCloudNode[] array, int arrayIndex)
        {
            _childDic.Values.CopyTo(array, arrayIndex);
        }

        bool ICollection<INEFSCloudNode>.Remove(INEFSCloudNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (node.NodeType == NodeType.File)
            {
                return Remove(node as RALRETOCloudFileNode);
            }
            else if (node.NodeType == NodeType.Folder)
            {
                return Remove(node as RALRETOCloudFolderNode);
            }
            else
            {
                throw new ArgumentException("不能删除类型为" + node.NodeType + "的节点", "node");
            }
        }

        IEnumerator<INEFSCloudNode> IEnumerable<INEFSCloudNode>.GetEnumerator()
        {
            // Enumerates a snapshot of the children, in no defined order.
            return _childDic.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _childDic.Values.GetEnumerator();
        }


        public override INEFSLocalNode ToLocalNode()
        {
            return ((INEFSCloudFolderNode)this).ToLocalNode();
        }

        INEFSLocalFolderNode INEFSCloudFolderNode.ToLocalNode()
        {

            // Builds a new local folder node with a fresh GUID in the linked local tree, from this
            // folder's path and stored timestamps.
            return new RALRETOLocalFolderNode(this.Tree.LocalTree, CommonFunction.GetGUID(), GetRALRETODirectoryInfo());
        }

        private RALRETODirectoryInfo GetRALRETODirectoryInfo()
        {
            // The resource timestamps are tick counts read as UTC; access time and write time both
            // come from localModifyTs, and the local-time properties are converted from the UTC
            // values afterwards.
            RALRETODirectoryInfo nedirInfo = new RALRETODirectoryInfo(this.Path, true)
            {
                Attributes = FileAttributes.Directory,
                CreationTimeUtc = new DateTime(ResourceInfo.localCreateTs, DateTimeKind.Utc),
                LastAccessTimeUtc = new DateTime(ResourceInfo.localModifyTs, DateTimeKind.Utc),
                LastWriteTimeUtc = new DateTime(ResourceInfo.localModifyTs, DateTimeKind.Utc)
            };
            nedirInfo.CreationTime = nedirInfo.CreationTimeUtc.ToLocalTime();
            nedirInfo.LastAccessTime = nedirInfo.LastAccessTimeUtc.ToLocalTime();
            nedirInfo.LastWriteTime = nedirInfo.LastWriteTimeUtc.ToLocalTime();
            return nedirInfo;
        }

        public static string GetKey(INEFSNode node)
        {
            return GetKey(node.Name);
        }

        public static string GetKey(string name)
        {
            // Upper-casing makes the child keys case-insensitive; every insert, lookup and removal
            // must go through this same method for the keys to match.
            return name.ToUpper();
        }

        protected internal bool HasAuthority(Authority auth)
        {
            // Every bit of auth must be set. For example, with roleCd 6 (binary 110), an auth of 2
            // passes and an auth of 3 fails because bit 1 is missing.
            return (this.ResourceInfo.roleCd & (int)auth) == (int)auth;
        }

        /// <summary>
        /// Only descendant folders are checked and files are skipped; an empty folder, or one
        /// holding only files, returns true.
        /// </summary>
        protected bool AllChildrenHasAuthority(Authority auth)
        {
            foreach (var node in _childDic.Values)
            {
                if (node.NodeType == NodeType.Folder)
                {
                    var folder = node as RALRETOCloudFolderNode;
                    if (!folder.HasAuthority(auth))
                    {
                        return false;
                    }
                    if (!folder.AllChildrenHasAuthority(auth))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Mirror of AllChildrenHasAuthority: true as soon as any descendant folder has the bits,
        /// and false when there are no subfolders.
        /// </summary>
        protected bool AnyChildrenHasAuthority(Authority auth)
        {
            foreach (var node in _childDic.Values)
            {
                if (node.NodeType == NodeType.Folder)
                {
                    var folder = node as RALRETOCloudFolderNode;
                    if (folder.HasAuthority(auth))
                    {
                        return true;
                    }
                    if (folder.AnyChildrenHasAuthority(auth))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        protected bool AllChildrenVisible()
        {
            // Visible on a subfolder already looks through its own descendants, so the explicit
            // recursion below revisits the same nodes.
            foreach (var node in _childDic.Values)
            {
                if (node.NodeType == NodeType.Folder)
                {
                    var folder = node as RALRETOCloudFolderNode;
                    if (!folder.Visible)
                    {
                        return false;
                    }
                    if (!folder.AllChildrenVisible())
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        protected bool AnyChildrenVisible()
        {
            foreach (var node in _childDic.Values)
            {
                if (node.NodeType == NodeType.Folder)
                {
                    var folder = node as RALRETOCloudFolderNode;
                    if (folder.Visible)
                    {
                        return true;
                    }
                    if (folder.AnyChildrenVisible())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Depth-first search that stops at the first locked file; an empty subtree returns false.
        /// </summary>
        protected bool ContainsLockedFileInChildren()
        {
            foreach (var node in _childDic.Values)
            {
                if (node.NodeType == NodeType.File)
                {
                    var file = node as RALRETOCloudFileNode;
                    if (file.Locked)
                    {
                        return true;
                    }
                    continue;
                }
                if (node.NodeType == NodeType.Folder)
                {
                    var folder = node as RALRETOCloudFolderNode;
                    if (folder.ContainsLockedFileInChildren())
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion
    }
}
