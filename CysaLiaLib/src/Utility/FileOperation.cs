using System;
using System.IO;
using System.Security.Cryptography;
using CysaLiaLib;
using CysaLiaLib.Db;
using Utility;

namespace CysaLiaLib.Utility
{
    /// <summary>
    /// File operation
    /// </summary>
    public class FileOperation
    {
        /// <summary>
        /// Get md5 of a file
        /// </summary>
        /// <param name="filename">file absolute path</param>
        /// <returns>md5 of file</returns>
        public static string GetMD5(string filename)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    // FileShare.ReadWrite lets the hash be taken while another process still has
                    // the file open for writing; it does not stop that process changing the bytes
                    // mid-read.
                    using (var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var hash = md5.ComputeHash(stream);
                        return CommonFunction.GetHexadecimalFormat(hash);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, missing file included, yields an empty string instead of an
                // exception, so callers must treat "" as "no hash" and not as a real digest.
                Log.GetDefaultLog().WarnFormat("Error in GetMD5. Exception is {0} .", e.Message);
                return "";
            }
        }
        /// <summary>
        /// Reports whether another handle blocks exclusive access. A missing file counts as not
        /// occupied.
        /// </summary>
        public static bool IsFileOccupied(string filePath)
        {
            FileStream stream = null;
            FileInfo file = new FileInfo(filePath);
            if (!File.Exists(filePath))
            {
                return false;
            }
            try
            {
                // FileShare.None fails with an IOException whenever any other handle is open on
                // the file, which is the signal being tested.
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            catch (Exception)
            {
                // Errors other than IOException, such as access denied, report the file as free,
                // not as locked.
                return false;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Probes for open handles inside a folder by renaming it away and back. A missing folder
        /// counts as not occupied.
        /// </summary>
        public static bool IsFolderOccupied(string folderPath)
        {
            DirectoryInfo folder = new DirectoryInfo(folderPath);
            if (!folder.Exists)
            {
                return false;
            }
            try
            {
                folder.MoveTo(folderPath + ".tmp");
            }
            catch (IOException)
            {
                return true;
            }
            // After the first MoveTo, the DirectoryInfo points at the ".tmp" path, so this
            // moves it back to the original name. If that fails, the exception reaches the
            // caller, as the folder is left under the ".tmp" name.
            folder.MoveTo(folderPath);

            return false;
        }

        /// <summary>
        /// test if child contains parent path
        /// for exmaple. if child == D:\a\b and parent == D:\a return true
        /// </summary>
        /// <param name="child"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static bool IsChildOf(string child, string parent)
        {
            var childp = Path.GetFullPath(child);
            var parentp = Path.GetFullPath(parent);
            // The trailing separator stops a sibling with a shared prefix from matching, e.g.
            // "D:\ab" is not a child of "D:\a".
            if (!parentp.EndsWith("\\"))
            {
                parentp += "\\";
            }
            // A path equal to the parent is not a child, because "D:\a" does not start with
            // "D:\a\".
            return childp.StartsWith(parentp, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Get the UTC time of local file or folder
        /// </summary>
        /// <param name="path">local path</param>
        /// <returns>UTC datetime</returns>
        public static long GetLocalCreationTime(string path)
        {
            // Returns UTC ticks (100 ns units since 0001-01-01), so values compare directly with
            // stored mtimeLocal ticks. A missing path throws an IOException.
            if (Directory.Exists(path))
            {
                return Directory.GetCreationTimeUtc(path).Ticks;
            }
            else if (File.Exists(path))
            {
                return File.GetCreationTimeUtc(path).Ticks;
            }
            else
            {
                throw new IOException("Cannot find path of " + path);
            }
        }

        public static long GetLocalModifyTime(string path)
        {
            if (Directory.Exists(path))
            {
                return Directory.GetLastWriteTimeUtc(path).Ticks;
            }
            else if (File.Exists(path))
            {
                return File.GetLastWriteTimeUtc(path).Ticks;
            }
            else
            {
                throw new IOException("Cannot find path of " + path);
            }
        }

        /// <summary>
        /// get the size of specified file or folder,if folder return the size of folder
        /// </summary>
        /// <param name="path">the specified file or folder</param>
        /// <returns></returns>
        public static long GetSize(string path)
        {
            // Sums file lengths recursively. An empty folder gives 0. A missing path throws an
            // IOException.
            if (Directory.Exists(path))
            {
                long size = 0;
                DirectoryInfo dir = new DirectoryInfo(path);
                FileSystemInfo[] fileSystemInfos = dir.GetFileSystemInfos();
                foreach (FileSystemInfo fileSystemInfo in fileSystemInfos)
                {
                    if (fileSystemInfo is FileInfo)//when it is file
                        size += ((FileInfo)fileSystemInfo).Length;
                    else//when it is folder 
                        size += GetSize(fileSystemInfo.FullName);
                }
                return size;
            }
            else if (File.Exists(path))
            {
                return new FileInfo(path).Length;
            }
            else
            {
                throw new IOException("Cannot find path of " + path);
            }
        }
        public static void SetNormalAttribute(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                return;
            }
            DirectoryInfo folder = new DirectoryInfo(folderPath);
            // The folder's own ReadOnly bit is cleared before recursing, and children are handled
            // after it.
            folder.Attributes &= ~FileAttributes.ReadOnly;
            foreach (DirectoryInfo dir in folder.GetDirectories())
            {
                SetNormalAttribute(dir.FullName);
            }
            foreach (FileInfo file in folder.GetFiles())
            {
                // desktop.ini keeps its attributes. A ReadOnly folder with this file is how custom
                // folder icons are applied.
                if (file.Name != "desktop.ini")
                {
                    file.Attributes &= ~FileAttributes.ReadOnly;
                }
            }
        }
        /// <summary>
        /// auto renames and returns the path when file exist,construct file path by 'fileName(fileIndex)'  
        /// </summary>
        /// <param name="fullPath">folder full path </param>
        /// <returns>return original path when no file exists,the renamed path if existed</returns>
        public static string GetFolderPathWithAutoRename(string fullPath)
        {
            // Suffixes count up from 1, e.g. "D:\p\a.b" becomes "D:\p\a(1).b", then "D:\p\a(2).b",
            // until no folder exists at that path.
            int suffixNumber = 1;
            string name = Path.GetFileNameWithoutExtension(fullPath);
            // Folder names may contain dots, so the text after the last dot is kept as an
            // extension and the suffix goes in front of it.
            string extension = Path.GetExtension(fullPath);
            string parentPath = Path.GetDirectoryName(fullPath);
            string tmpPath = fullPath;
            while (Directory.Exists(tmpPath))
            {
                string newName = string.Format("{0}({1})", name, suffixNumber++);
                tmpPath = Path.Combine(parentPath, newName + extension);
            }

            return tmpPath;
        }

        /// <summary>
        /// auto renames and returns the path when file exist,construct file path by 'fileName(fileIndex)'  
        /// </summary>
        /// <param name="fullPath">file full path </param>
        /// <returns>return original path when no file exists,the renamed path if existed</returns>
        public static string GetFilePathWithAutoRename(string fullPath)
        {
            // Same scheme as the folder version but tests File.Exists, e.g. "x.rvt" becomes
            // "x(1).rvt". A folder with that name does not count as a clash.
            int suffixNumber = 1;
            string name = Path.GetFileNameWithoutExtension(fullPath);
            string extension = Path.GetExtension(fullPath);
            string parentPath = Path.GetDirectoryName(fullPath);
            string tmpPath = fullPath;
            while (File.Exists(tmpPath))
            {
                string newName = string.Format("{0}({1})", name, suffixNumber++);
                tmpPath = Path.Combine(parentPath, newName + extension);
            }

            return tmpPath;
        }
        /// <summary>
        /// compute the path for local path for a project by nickname.
        /// if the project exists already in local disk 
        /// the path of this project will be appended by the project author.
        /// </summary>
        /// <param name="parentPath">local disk parent path</param>
        /// <param name="prjTitle">project title(folder name)</param>
        /// <param name="author">author</param>
        /// <returns>create path</returns>
        public static string ComputeLocalPathForProject(string parentPath, string prjTitle, string author)
        {
            string projectFullPath = Path.Combine(parentPath, prjTitle);
            if (Directory.Exists(projectFullPath))
            {
                Log.GetDefaultLog().WarnFormat("The project '{0}' exists on local disk.", prjTitle);
                // A clash first appends the author, e.g. "Tower" becomes "Tower-ann", and then
                // numbered suffixes are added if that name is also taken.
                projectFullPath = projectFullPath + "-" + author;
                projectFullPath = GetFolderPathWithAutoRename(projectFullPath);
                Log.GetDefaultLog().WarnFormat("It is renamed to {0}.", projectFullPath);
            }
            return projectFullPath;
        }

        /// <summary>
        /// True when a file's stored mtimeLocal differs from disk, or when a file in the tree has
        /// no database record. Checks stop at the first hit.
        /// </summary>
        public static bool IsUpdated(string path)
        {
            // Returns false for an empty path.
            if (path == "")
            {
                return false;
            }

            using (BIMDatabaseHelper dbHelper = new BIMDatabaseHelper())
            {
                try
                {
                    // For a file path, a file with no record counts as updated, as in the
                    // folder loop below.
                    if (File.Exists(path)
                        && dbHelper.GetFileResourceInfo(path)?.mtimeLocal != GetLocalModifyTime(path))
                    {
                        return true;
                    }
                    if (Directory.Exists(path))
                    {
                        foreach (string d in Directory.GetDirectories(path))
                        {
                            // Each recursive call opens its own BIMDatabaseHelper, so deep trees
                            // hold several helpers open at once.
                            if (IsUpdated(d))
                            {

                                return true;
                            }
                        }

                        foreach (string f in Directory.GetFiles(path))
                        {
                            var info = dbHelper.GetFileResourceInfo(f);
                            if (info != null
                                && info.mtimeLocal != GetLocalModifyTime(f))
                            {
                                return true;
                            }
                            // An untracked file counts as an update, so new local files are
                            // reported.
                            if (info == null && File.Exists(f))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception, including disk or database errors, is reported as
                    // updated, so the caller does not skip a path it could not check.
                    Log.GetDefaultLog().ErrorFormat("Check {0} whether is updated failed", path);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// check if a file is hidden file
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsHiddenFile(string path)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists)
            {
                return false;
            }
            if (info.Attributes.HasFlag(FileAttributes.Hidden))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// check if a folder is hidden folder
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsHiddenFolder(string path)
        {
            DirectoryInfo info = new DirectoryInfo(path);
            if (!info.Exists)
            {
                return false;
            }
            if (info.Attributes.HasFlag(FileAttributes.Hidden))
            {
                return true;
            }
            return false;
        }

        public static bool ComputeLocalPathFromCloud(string prjID, string cloudPath, BIMDatabaseHelper dbHelper, ref string localPath)
        {
            if (prjID == null)
                return false;
            ProjectInfo projInfo = dbHelper.GetProjectInfoByID(prjID);
            if (projInfo == null)
                return false;

            // GetFullPath collapses ".." segments, so a cloudPath such as "..\x" is resolved
            // before the containment test.
            string fullPath = Path.GetFullPath(Path.Combine(projInfo.path, cloudPath));
            string projectPath = Path.GetFullPath(projInfo.path).TrimEnd('\\');
            // The project root itself is accepted as well as anything under it, because IsChildOf
            // rejects an equal path.
            if (!string.Equals(fullPath.TrimEnd('\\'), projectPath, StringComparison.OrdinalIgnoreCase)
                && !IsChildOf(fullPath, projInfo.path))
            {
                Log.GetDefaultLog().WarnFormat("The path '{0}' is outside of project folder.", cloudPath);
                return false;
            }
            // localPath is only assigned on success and is left unchanged on every false return.
            localPath = fullPath;
            return true;
        }

        public static bool ExceedMaxDepth(string folderPath, string projectPath)
        {
            // if folder not in project,do not limit the depth
            if (!FileOperation.IsChildOf(folderPath, projectPath))
                return false;
            // Both paths are normalised so the substring offset below lines up with the prefix
            // matched by IsChildOf.
            folderPath = Path.GetFullPath(folderPath);
            projectPath = Path.GetFullPath(projectPath);
            // calculate the depth of path
            int projectLen = projectPath.Length;
            String sub = folderPath.Substring(projectLen);
            // The remainder starts with a separator, so the first split item is empty. For "\a\b",
            // items = ["", "a", "b"] and depth = 2.
            var items = sub.Split(new char[] { '\\' });
            int depth = items.Length - 1;
            // Folders up to 16 levels below the project root are allowed. A 17th level is reported
            // as exceeding.
            if (depth > 16)
                return true;
            return false;
        }
    }
}
