using System;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace CysaLiaLib.RALRETOWatcher
{
    /// <summary>
    /// A file system entry as the watcher and the local tree see it: names, existence, attributes
    /// and times, and the folder entry that holds it.
    /// </summary>
    public abstract class RALRETOInfo : ICloneable
    {
        public abstract RALRETOInfoType InfoType { get; }

        public string Name { get; protected internal set; }

        public string FullName { get; protected internal set; }

        public bool Exists { get; protected internal set; }

        /// <summary>
        /// True when the values were read from the disk, false when they were built from other data.
        /// </summary>
        public bool FromFileSystem { get; protected internal set; }

        /// <summary>
        /// Case-folded name, so entries that differ only in letter case share one key.
        /// </summary>
        public string KeyName
        {
            get { return GetKey(Name); }
        }

        public string KeyFullName
        {
            get { return GetKey(FullName); }
        }

        public FileAttributes Attributes { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime CreationTimeUtc { get; set; }

        public DateTime LastAccessTime { get; set; }

        public DateTime LastAccessTimeUtc { get; set; }

        public DateTime LastWriteTime { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }

        public RALRETODirectoryInfo Parent { get; protected internal set; }

        public static string GetKey(string name)
        {
            return name == null ? string.Empty : name.ToUpper();
        }

        public virtual void Rename(RALRETOInfo info)
        {
            if (info == null || info.InfoType != this.InfoType || this.KeyName == info.KeyName
                || FileSystem.GetParentPath(this.FullName) != FileSystem.GetParentPath(info.FullName))
                return;

            RALRETODirectoryInfo parent = this.Parent;
            RALRETOInfo i;
            if (parent != null)
                parent.TryRemove(this.FullName, out i);
            this.Name = info.Name;
            this.FullName = info.FullName;
            if (parent != null)
                parent.TryAdd(this);
        }

        /// <summary>
        /// Takes the path of info and moves this entry under the folder entry of root that holds
        /// the new path; without such a folder the entry is left without a parent.
        /// </summary>
        public virtual void Repath(RALRETOInfo info, RALRETODirectoryInfo root)
        {
            if (info == null || info.InfoType != this.InfoType || this.KeyFullName == info.KeyFullName)
                return;

            RALRETOInfo i;
            if (this.Parent != null)
                this.Parent.TryRemove(this.FullName, out i);
            this.Parent = null;
            this.Name = info.Name;
            this.FullName = info.FullName;
            RALRETODirectoryInfo newParent = root != null ? root.Find(FileSystem.GetParentPath(info.FullName)) : null;
            if (newParent != null)
                newParent.TryAdd(this);
        }

        public virtual void Update(RALRETOInfo info)
        {
            if (info == null)
                return;
            this.Exists = info.Exists;
            this.Attributes = info.Attributes;
            this.CreationTime = info.CreationTime;
            this.CreationTimeUtc = info.CreationTimeUtc;
            this.LastAccessTime = info.LastAccessTime;
            this.LastAccessTimeUtc = info.LastAccessTimeUtc;
            this.LastWriteTime = info.LastWriteTime;
            this.LastWriteTimeUtc = info.LastWriteTimeUtc;
            this.FromFileSystem = info.FromFileSystem;
        }

        public abstract object Clone();

        public override string ToString()
        {
            return string.Format("{0}，存在：{1}", FullName, Exists);
        }
    }
}
