/*
 * Tracks a path of type Unknow with only its name, full path and existence. Instances come only
 * from Create, because the constructor is private. Rename keeps the parent's collection in step
 * with a name change, Update refreshes only Exists, and Clone copies the three values.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace CysaLiaLib.RALRETOWatcher
{
    public class RALRETOUnknowInfo : RALRETOInfo
    {
        public override RALRETOInfoType InfoType
        {
            get { return RALRETOInfoType.Unknow; }
        }

        private RALRETOUnknowInfo()
        {

        }

        /// <summary>
        /// FileInfo only normalises the path and gives the name. Its Exists is false for a
        /// directory, so such a path is recorded as not existing.
        /// </summary>
        public static RALRETOUnknowInfo Create(string fullPath)
        {
            FileInfo fi = new FileInfo(fullPath);
            return new RALRETOUnknowInfo
            {
                Name = fi.Name,
                FullName = fi.FullName,
                Exists = fi.Exists,
            };
        }

        /// <summary>
        /// Follows the same rules as a file rename: only a same-type entry with a new name in the
        /// same parent is accepted, and removal uses the old FullName before it is overwritten.
        /// </summary>
        public override void Rename(RALRETOInfo info)
        {
            if (info == null || info.InfoType != this.InfoType || this.KeyName == info.KeyName
                || FileSystem.GetParentPath(this.FullName) != FileSystem.GetParentPath(info.FullName))
                return;

            RALRETODirectoryInfo parent = this.Parent;
            if (parent != null)
            {
                RALRETOInfo i = null;
                parent.TryRemove(this.FullName, out i);
            }

            this.Name = info.Name;
            this.FullName = info.FullName;

            if (parent != null)
                parent.TryAdd(this);
        }

        /// <summary>
        /// Entries of any other class are ignored.
        /// </summary>
        public override void Update(RALRETOInfo info)
        {
            if (info == null || !(info is RALRETOUnknowInfo))
                return;

            this.Exists = info.Exists;
        }

        public override object Clone()
        {
            return new RALRETOUnknowInfo()
            {
                Name = Name,
                FullName = FullName,
                Exists = Exists,
            };
        }
    }
}
