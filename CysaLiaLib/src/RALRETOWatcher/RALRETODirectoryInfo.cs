/*
 * Represents a folder in the watcher's in-memory tree, read from disk by Create or built from a
 * path by the public constructor. Children are held in a concurrent dictionary keyed by their
 * upper-cased full path, and TryAdd and TryRemove keep each child's Parent in step with that map.
 * Find walks down the tree by path prefix. Because keys include the full path, Rename and Repath
 * re-key the whole subtree whenever this folder's full path changes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace CysaLiaLib.RALRETOWatcher
{
    /// <summary>
    /// A folder entry; it holds its child entries keyed by their case-folded full name.
    /// </summary>
    public class RALRETODirectoryInfo : RALRETOInfo
    {
        /// <summary>
        /// Each key is the child's KeyFullName, so it goes stale whenever a child's path changes;
        /// RepathChildren builds the keys again.
        /// </summary>
        private ConcurrentDictionary<string, RALRETOInfo> _children = new ConcurrentDictionary<string, RALRETOInfo>();

        public override RALRETOInfoType InfoType
        {
            get { return RALRETOInfoType.Directory; }
        }

        private RALRETODirectoryInfo()
        {
        }

        public RALRETODirectoryInfo(string fullName, bool exists)
        {
            DirectoryInfo di = new DirectoryInfo(fullName);
            this.Name = di.Name;
            this.FullName = TrimEnd(di.FullName);
            this.Exists = exists;
            // Nothing is read from disk here, so attributes and times keep their defaults.
            this.FromFileSystem = false;
        }

        /// <summary>
        /// Reads name, existence, attributes and times from the disk.
        /// </summary>
        public static RALRETODirectoryInfo Create(string path)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            RALRETODirectoryInfo info = new RALRETODirectoryInfo()
            {
                Name = di.Name,
                FullName = TrimEnd(di.FullName),
                Exists = di.Exists,
                FromFileSystem = true,
            };
            // If an IOException occurs partway, the values not yet read keep their defaults and
            // the entry is still returned.
            try
            {
                if (info.Exists)
                {
                    info.Attributes = di.Attributes;
                    info.CreationTime = di.CreationTime;
                    info.CreationTimeUtc = di.CreationTimeUtc;
                    info.LastAccessTime = di.LastAccessTime;
                    info.LastAccessTimeUtc = di.LastAccessTimeUtc;
                    info.LastWriteTime = di.LastWriteTime;
                    info.LastWriteTimeUtc = di.LastWriteTimeUtc;
                }
            }
            catch (IOException)
            {
            }
            return info;
        }

        private static string TrimEnd(string path)
        {
            // Trailing separators are removed, so "C:\a\" and "C:\a" give the same key. A bare "/"
            // would trim to empty, so it is kept whole.
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.IsNullOrEmpty(trimmed) ? path : trimmed;
        }

        public bool TryAdd(RALRETOInfo info)
        {
            // A second entry with the same key, including one that differs only in letter case, is
            // refused and its Parent is left untouched.
            if (info == null || !_children.TryAdd(info.KeyFullName, info))
                return false;
            info.Parent = this;
            return true;
        }

        public bool TryRemove(string fullName, out RALRETOInfo info)
        {
            if (!_children.TryRemove(GetKey(fullName), out info))
                return false;
            // Parent is cleared only if it still points here, so an entry already attached
            // elsewhere keeps its new parent.
            if (info.Parent == this)
                info.Parent = null;
            return true;
        }

        /// <summary>
        /// The folder entry at fullName, this one or one below it; null when there is none.
        /// </summary>
        public RALRETODirectoryInfo Find(string fullName)
        {
            // For example, with this folder at "C:\a", the path "c:\A\b\" becomes key "C:\A\B",
            // passes the prefix test and is searched among the children. "C:\ab" fails the test
            // because the separator is part of the prefix.
            string key = GetKey(TrimEnd(fullName));
            if (key == KeyFullName)
                return this;
            if (!key.StartsWith(KeyFullName + Path.DirectorySeparatorChar))
                return null;
            foreach (var child in _children.Values)
            {
                var dir = child as RALRETODirectoryInfo;
                // The raw fullName is passed down, and each level trims and case-folds it again.
                var found = dir != null ? dir.Find(fullName) : null;
                if (found != null)
                    return found;
            }
            return null;
        }

        public override void Repath(RALRETOInfo info, RALRETODirectoryInfo root)
        {
            string oldFullName = FullName;
            base.Repath(info, root);
            // Only a real change of FullName re-keys the subtree.
            if (oldFullName != FullName)
                RepathChildren();
        }

        public override void Rename(RALRETOInfo info)
        {
            string oldFullName = FullName;
            base.Rename(info);
            if (oldFullName != FullName)
                RepathChildren();
        }

        /// <summary>
        /// Children follow the new path of this folder, and are keyed again under it.
        /// </summary>
        private void RepathChildren()
        {
            // For a ConcurrentDictionary, Values is a snapshot, so clearing the map does not
            // disturb the loop below.
            var children = _children.Values;
            _children.Clear();
            foreach (var child in children)
            {
                // For example, if this folder becomes "C:\b", child "x.txt" becomes "C:\b\x.txt"
                // with key "C:\B\X.TXT". Subfolders then do the same for their own children.
                child.FullName = FileSystem.CombinePath(FullName, child.Name);
                _children.TryAdd(child.KeyFullName, child);
                var dir = child as RALRETODirectoryInfo;
                if (dir != null)
                    dir.RepathChildren();
            }
        }

        public override object Clone()
        {
            // The copy has no Parent and no children; only this entry's own values are copied.
            return new RALRETODirectoryInfo()
            {
                Name = Name,
                FullName = FullName,
                Exists = Exists,
                Attributes = Attributes,
                CreationTime = CreationTime,
                CreationTimeUtc = CreationTimeUtc,
                LastAccessTime = LastAccessTime,
                LastAccessTimeUtc = LastAccessTimeUtc,
                LastWriteTime = LastWriteTime,
                LastWriteTimeUtc = LastWriteTimeUtc,
                FromFileSystem = FromFileSystem,
            };
        }
    }
}
