/*
 * Keeps a snapshot of one file's name, path and attributes as a File-type entry that can sit in a
 * RALRETODirectoryInfo parent. The Create overloads build the snapshot from the disk, either
 * reading the attributes now or copying them from an earlier snapshot. The two-argument
 * constructor builds a name-only entry marked as not coming from the file system. Rename
 * re-registers the entry with its parent under the new name, Repath moves it through the base
 * class, Update refreshes attributes from a newer snapshot, and Clone makes a separate copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.FileIO;


namespace CysaLiaLib.RALRETOWatcher
{
    public class RALRETOFileInfo : RALRETOInfo
    {
        public override RALRETOInfoType InfoType
        {
            get { return RALRETOInfoType.File; }
        }
        public string DirectoryName { get; private set; }
        /// <summary>
        /// Stays 0 unless the file existed and its attributes were read or copied.
        /// </summary>
        public Int64 Length { get; protected internal set; }
        public string Extension { get; private set; }
        public bool IsReadOnly { get; protected internal set; }

        public RALRETOFileInfo()
        {

        }
        /// <summary>
        /// Only path parts are filled in here; attributes and times keep their defaults, and Exists
        /// comes from the caller rather than the disk.
        /// </summary>
        public RALRETOFileInfo(string fullName, bool exists) 
        {
            FileInfo fi = new FileInfo(fullName);
            this.Name = fi.Name;                                // 파일명
            this.DirectoryName = fi.DirectoryName;              // 상위폴더
            this.FullName = fi.FullName;                        // 전체명칭
            this.Extension = fi.Extension;                      // 확장자
            this.Exists = exists;
            this.FromFileSystem = false;
        }

        #region static RALRETOFileInfo 생성

        public static RALRETOFileInfo Create(string fullPath)
        {
            // Reads the attributes by default.
            return Create(fullPath, true);
        }
        /// <summary>
        /// FileInfo normalises the path and splits it into name, folder and extension. The
        /// attributes are read only when the file exists and readAttributes is true. An IOException
        /// during the reads is swallowed and the partly filled snapshot is still returned. For
        /// example, if reading Length fails after the times were read, the times are kept and
        /// Length stays 0.
        /// </summary>
        public static RALRETOFileInfo Create(string fullPath, bool readAttributes)
        {
            FileInfo fileInfo = new FileInfo(fullPath);
            RALRETOFileInfo ralretoFileInfo = new RALRETOFileInfo()
            {
                Name = fileInfo.Name,
                DirectoryName = fileInfo.DirectoryName,
                FullName = fileInfo.FullName,
                Extension = fileInfo.Extension,
                Exists = fileInfo.Exists,
                FromFileSystem = true,
            };
            try
            {
                if (ralretoFileInfo.Exists)
                {
                    if (readAttributes)
                    {
                        ralretoFileInfo.Attributes = fileInfo.Attributes;
                        ralretoFileInfo.CreationTime = fileInfo.CreationTime;
                        ralretoFileInfo.CreationTimeUtc = fileInfo.CreationTimeUtc;
                        ralretoFileInfo.IsReadOnly = fileInfo.IsReadOnly;
                        ralretoFileInfo.LastAccessTime = fileInfo.LastAccessTime;
                        ralretoFileInfo.LastAccessTimeUtc = fileInfo.LastAccessTimeUtc;
                        ralretoFileInfo.LastWriteTime = fileInfo.LastWriteTime;
                        ralretoFileInfo.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                        ralretoFileInfo.Length = fileInfo.Length;
                    }
                }
            }
            catch (IOException)
            {
            }
            return ralretoFileInfo;
        }
        /// <summary>
        /// Name, path and Exists come from the disk now. The attributes are copied from the earlier
        /// snapshot, and only when that snapshot says the file existed, so a file that can't be
        /// read still keeps its last known size and times.
        /// </summary>
        public static RALRETOFileInfo Create(string fullPath, RALRETOFileInfo ralretoFileInfo)    // .aspx.cs 바뀌는 중이라 파일을 접근할 수 없을 때 기존 정보를 그대로 사용
        {
            FileInfo fileInfo = new FileInfo(fullPath);
            var ralretoFileInfo2 = new RALRETOFileInfo()
            {
                Name = fileInfo.Name,
                DirectoryName = fileInfo.DirectoryName,
                FullName = fileInfo.FullName,
                Extension = fileInfo.Extension,
                Exists = fileInfo.Exists,
                FromFileSystem = true,
            };
            try
            {
                if (ralretoFileInfo.Exists)
                {
                    ralretoFileInfo2.Attributes = ralretoFileInfo.Attributes;
                    ralretoFileInfo2.CreationTime = ralretoFileInfo.CreationTime;
                    ralretoFileInfo2.CreationTimeUtc = ralretoFileInfo.CreationTimeUtc;
                    ralretoFileInfo2.IsReadOnly = ralretoFileInfo.IsReadOnly;
                    ralretoFileInfo2.LastAccessTime = ralretoFileInfo.LastAccessTime;
                    ralretoFileInfo2.LastAccessTimeUtc = ralretoFileInfo.LastAccessTimeUtc;
                    ralretoFileInfo2.LastWriteTime = ralretoFileInfo.LastWriteTime;
                    ralretoFileInfo2.LastWriteTimeUtc = ralretoFileInfo.LastWriteTimeUtc;
                    ralretoFileInfo2.Length = ralretoFileInfo.Length;
                }
            }
            catch (IOException)
            {
            }
            return ralretoFileInfo2;
        }
        #endregion

        /// <summary>
        /// Handles only a same-type entry whose KeyName differs and which stays in the same parent
        /// folder; any other info is ignored. The entry is removed from its parent while FullName
        /// still holds the old value, then the names are changed and the entry is added back. This
        /// order stops the parent from keeping a stale entry under the old path.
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
            this.Extension = (info as RALRETOFileInfo).Extension;

            if (parent != null)
                parent.TryAdd(this);
        }
        /// <summary>
        /// Skipped when info is null, of another type, or has the same KeyFullName. After the base
        /// move, DirectoryName is taken from the new full path, for example a path ending in
        /// \a\b\x.txt gives the folder \a\b.
        /// </summary>
        public override void Repath(RALRETOInfo info, RALRETODirectoryInfo root)
        {
            if (info == null || info.InfoType != this.InfoType || this.KeyFullName == info.KeyFullName)
                return;

            base.Repath(info, root);
            this.DirectoryName = FileSystem.GetParentPath(info.FullName);   // 상위폴더
        }

        /// <summary>
        /// Copies only existence, attributes, times, size and origin; Name, FullName and
        /// DirectoryName change only through Rename or Repath.
        /// </summary>
        public override void Update(RALRETOInfo info)
        {
            if (info == null || !(info is RALRETOFileInfo))
                return;

            RALRETOFileInfo fi = info as RALRETOFileInfo;
            this.Exists = fi.Exists;
            this.Attributes = fi.Attributes;
            this.CreationTime = fi.CreationTime;
            this.CreationTimeUtc = fi.CreationTimeUtc;
            this.IsReadOnly = fi.IsReadOnly;
            this.LastAccessTime = fi.LastAccessTime;
            this.LastAccessTimeUtc = fi.LastAccessTimeUtc;
            this.LastWriteTime = fi.LastWriteTime;
            this.LastWriteTimeUtc = fi.LastWriteTimeUtc;
            this.Length = fi.Length;
            this.FromFileSystem = fi.FromFileSystem;
        }

        /// <summary>
        /// Builds a new instance from this one's values, so later Update, Rename or Repath calls on
        /// either object don't change the other.
        /// </summary>
        public override object Clone()
        {
            return new RALRETOFileInfo()
            {
                Name = Name,
                DirectoryName = DirectoryName,
                FullName = FullName,
                Extension = Extension,
                Exists = Exists,
                Attributes = Attributes,
                CreationTime = CreationTime,
                CreationTimeUtc = CreationTimeUtc,
                IsReadOnly = IsReadOnly,
                LastAccessTime = LastAccessTime,
                LastAccessTimeUtc = LastAccessTimeUtc,
                LastWriteTime = LastWriteTime,
                LastWriteTimeUtc = LastWriteTimeUtc,
                Length = Length,
                FromFileSystem = FromFileSystem,
            };
        }
    }
}
