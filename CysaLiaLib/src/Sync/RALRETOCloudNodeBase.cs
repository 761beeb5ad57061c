/*
 * Common base for cloud nodes built from an SResource record, holding that record, the parent
 * link, the path and the operation code. Setting Parent recomputes ParentId and Path, and setting
 * Path calls ChangePath, which subclasses extend; folders use it to rewrite their children's
 * paths. Path, parent and operation-code changes are reported to the owning RALRETOCloudTree.
 * Update replaces the record only when the type, id, parent and name all match, and writes to the
 * database only when a tracked field differs.
 */
using System;
using CysaLiaLib.Db;
using CysaLiaLib.RALRETOWatcher;
using CysaLiaLib.Connection.BIM;

namespace CysaLiaLib.Sync
{
    abstract class RALRETOCloudNodeBase : INEFSNodeBase, INEFSCloudNode
    {
        private INEFSCloudFolderNode _parent;

        private string _path = string.Empty;

        private OperationCode _operationCode;

        #region 公有属性和方法



        [DbColumn("localID")]
        public abstract string LocalId
        {
            get;
            set;
        }

        protected abstract INEFSLocalNode GetLocalNode();

        INEFSLocalNode INEFSCloudNode.LocalNode
        {
            get { return GetLocalNode(); }
        }

        public abstract bool Visible
        {
            get;
        }

        [DbColumn("antiSpam")]
        public ResourceAntiSpamStatus AntiSpamStatus {
            get {
                return ResourceInfo.antispamStatus;
            }
        }

        /// <summary>
        /// The comparison ignores case, so a change in letter case alone never reaches ChangePath
        /// and the stored path keeps its old spelling.
        /// </summary>
        public override string Path
        {
            get { return _path; }
            protected internal set
            {
                if (!_path.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    ChangePath(value);
                }
            }
        }

        public INEFSCloudFolderNode Parent
        {
            get { return _parent; }
            // Clearing the parent only empties ParentId; Path keeps its last value.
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
                    Path = Microsoft.VisualBasic.FileIO.FileSystem.CombinePath(_parent.Path, Name);
                }
                else
                {
                    ParentId = string.Empty;
                }
            }
        }


        public new RALRETOCloudTree Tree
        {
             get;
             protected set;
        }

       

        INEFSCloudTree INEFSCloudNode.Tree
        {
            get { return Tree; }
        }

        INEFSTree INEFSNode.Tree
        {
            get { return Tree; }
        }


        public abstract bool AllowMoveOut
        {
            get;
        }

        public abstract bool AllowUpload
        {
            get;
        }

        public abstract bool AllowDownload
        {
            get;
        }

        public abstract bool AllowDelete
        {
            get;
        }

        public abstract bool AllowRename
        {
            get;
        }

        public abstract bool Locked
        {
            get;
        }

        public override long CreationTimeUtcTicks
        {
            get { return ResourceInfo.localCreateTs; }
        }

        public override long LastWriteTimeUtcTicks
        {
            get { return ResourceInfo.localModifyTs; }
        }

        [DbColumn("operationFlag")]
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
                // Deleted survives only when it is the whole value; combined with other flags it
                // is stripped, so Deleted|X is stored as X. The tree is notified after any change.
                if (_operationCode != OperationCode.Deleted && _operationCode.HasFlag(OperationCode.Deleted))
                {
                   _operationCode = _operationCode & ~OperationCode.Deleted;
                }
                Tree.OnNodeOperationCodeChanged(this);
            }
        }

        public SResource ResourceInfo
        {
            get;
            private set;
        }

        #endregion


        #region 构造方法
        /// <summary>
        /// ParentId and Name come from the record, while Path stays empty until a Parent or Path is
        /// assigned.
        /// </summary>
        public RALRETOCloudNodeBase(RALRETOCloudTree tree, SResource info) : base(tree, info.resId)
        {
            this.Tree = tree;
            this.ResourceInfo = info;
            this.ParentId = info.pResId;
            this.Name = info.resName;
        }

        public override string ProjectID
        {
            get {
                return Tree.ProjectInfo.prjId;
            }
        }

        /// <summary>
        /// The new path is stored first. The tree is only told when there was an earlier non-empty
        /// path that differs and the tree reports this node as its child, so the first assignment
        /// from an empty path is silent.
        /// </summary>
        protected virtual void ChangePath(string newPath)
        {
            string oldPath = Path;
            this._path = newPath;
            if (!string.IsNullOrEmpty(oldPath) && _path != oldPath) 
            {
                if (Tree != null && Tree.IsChild(this))
                {
                    Tree.OnNodePathChanged(oldPath, this);
                }
            }
        }
        public abstract void MoveTo(INEFSCloudFolderNode folderNode);

        public abstract void Rename(string newName);

        /// <summary>
        /// Type, id, parent id and name cannot be changed here; any difference throws instead of
        /// being applied.
        /// </summary>
        public virtual void Update(SResource resource)
        {
            if (resource == null)
            {
                throw new ArgumentNullException("resource");
            }
            if (resource.resType != ResourceInfo.resType)
            {
                throw new InvalidOperationException("类型不同，不能更新");
            }
            if (resource.resId != Id)
            {
                throw new InvalidOperationException("标识不同，不能更新");
            }
            if (resource.pResId != ParentId)
            {
                throw new InvalidOperationException("父标识不同，不能更新");
            }
            if (resource.resName != Name)
            {
                throw new InvalidOperationException("名称不同，不能更新");
            }
            bool changed = IsResourceChanged(resource);
            this.ResourceInfo = resource;
            if (changed)
            {
                DbInsertOrUpdate();
            }
        }
        public abstract INEFSLocalNode ToLocalNode();

        /// <summary>
        /// For files, name, version, lock holder fields, timestamps, md5 and size are compared. For
        /// folders, creation time, name and roleCd are compared, so a permission change counts but
        /// a new modify time does not.
        /// </summary>
        private bool IsResourceChanged(SResource resource)
        {
            if (this.ResourceInfo.resType == ResourceType.File)
            {
                return this.ResourceInfo.resName != resource.resName
                    || this.ResourceInfo.version != resource.version
                    || this.ResourceInfo.locker != resource.locker
                    || this.ResourceInfo.lockerMac != resource.lockerMac
                    || this.ResourceInfo.localCreateTs != resource.localCreateTs
                    || this.ResourceInfo.localModifyTs != resource.localModifyTs
                    || this.ResourceInfo.md5 != resource.md5
                    || this.ResourceInfo.size != resource.size;
            }
            else
            {
                return this.ResourceInfo.localCreateTs != resource.localCreateTs
                  || this.ResourceInfo.resName != resource.resName
                  || this.ResourceInfo.roleCd != resource.roleCd;
            }
        }

        #endregion
    }
}
