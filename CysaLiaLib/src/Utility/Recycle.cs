/*
 * Restores a deleted file or folder to its original path through Shell32 COM. It scans the shell
 * namespace, takes the most recently deleted item whose original location equals the target, and
 * checks that the item matches the database record by comparing creation and modify times
 * recursively. Only then does it run the item's restore verb, and it reports success only if the
 * target exists afterwards.
 */
using CysaLiaLib.Db;
using CysaLiaLib.Utility;
using Shell32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Folder = Shell32.Folder;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace CysaLiaLib.Utility
{
    public class Recycle
    {
        public static bool Restore(string targetPath)
        {
            // Preconditions: the target must not currently exist, and its parent directory must
            // exist.
            if (Directory.Exists(targetPath) || File.Exists(targetPath))
            {//文件或者文件夹存在就直接返回
                return false;
            }
            FileInfo file = new FileInfo(targetPath);
            DirectoryInfo parent = file.Directory;
            // The parent is null for a drive root, which is rejected here as well.
            if (parent == null || (parent != null && !Directory.Exists(parent.FullName)))
            {//文件或文件夹的父目录不存在就直接返回
                return false;
            }
            Shell shell = new ShellClass();
            Folder folder = shell.NameSpace(10);
            FolderItems items = folder.Items();
            FolderItem2 target = null;
            // The first match always overwrites this initial value, so its starting value never
            // decides a comparison.
            DateTime maxDeletedDate = new DateTime();
            // Each item's original path is built from DeletedFrom plus FileName and compared
            // case-sensitively with targetPath. When several items match, the latest DateDeleted
            // wins; for example, copies deleted at 10:00 and 11:00 resolve to the 11:00 one, and
            // on equal times the first one seen is kept.
            foreach (var item in items)
            {
                string path = ((FolderItem2)item).Path;
                ShellObject itemObject = ShellObject.FromParsingName(path);
                ShellProperty<string> name = (itemObject.Properties.GetProperty("System.FileName") as ShellProperty<string>);
                ShellProperty<string> deletedFrom = (itemObject.Properties.GetProperty("System.Recycle.DeletedFrom") as ShellProperty<string>);

                string origin = Path.Combine(deletedFrom.Value, name.Value);

                if (string.Equals(targetPath, origin))
                {
                    if (target != null)
                    {
                        ShellProperty<DateTime?> deletedDate = (itemObject.Properties.GetProperty("System.Recycle.DateDeleted") as ShellProperty<DateTime?>);
                        var deletedDateData = deletedDate.Value.Value;
                        if (deletedDateData.CompareTo(maxDeletedDate) > 0)
                        {
                            target = (FolderItem2)item;
                            maxDeletedDate = deletedDateData;
                        }

                    }
                    else
                    {
                        target = (FolderItem2)item;
                        ShellProperty<DateTime?> deletedDate = (itemObject.Properties.GetProperty("System.Recycle.DateDeleted") as ShellProperty<DateTime?>);
                        maxDeletedDate = deletedDate.Value.Value;
                    }

                }
                // Each ShellObject is disposed inside the loop, so one is released per item
                // scanned.
                itemObject.Dispose();
            }
            Marshal.FinalReleaseComObject(shell);
            bool isSuccess = false;
            if (target != null)
            {
                // If the item's content does not match the database record, nothing is restored
                // and the method returns false.
                if (!IsIdentical(target.Path, targetPath))
                {
                    return false;
                }
                var restore = GetRestoreVerbOb(target);
                if (restore != null)
                {
                    restore.DoIt();
                    if (target.IsFolder)
                    {
                        // Success is judged only by whether the target exists after DoIt, checked
                        // as a folder or a file according to the item's kind.
                        isSuccess = Directory.Exists(targetPath);

                    }
                    else
                    {
                        isSuccess = File.Exists(targetPath);
                    }
                    Log.GetDefaultLog().InfoFormat("restored from recycle.bin to {0}", targetPath);

                }

            }
            return isSuccess;
        }

        private static FolderItemVerb GetRestoreVerbOb(FolderItem2 item)
        {
            if (item == null)
            {
                return null;
            }
            List<FolderItemVerb> targetVerbs = new List<FolderItemVerb>();
            foreach (var verb in item.Verbs())
            {
                FolderItemVerb verbOb = (FolderItemVerb)verb;
                string name = verbOb.Name;
                // Takes the first verb whose upper-cased name contains "(&E)". If none matches,
                // null is returned and Restore reports false.
                if (name.ToUpper().Contains("(&E)"))
                {
                    targetVerbs.Add(verbOb);
                }
            }
            if (targetVerbs.Count == 0)
            {
                return null;
            }
            return targetVerbs[0];
        }

        private static bool IsIdentical(string pathInRecycleBin, string originPath)
        {
            // Recursive check. A folder must match itself, every subfolder must match recursively,
            // and every file must match; the first mismatch returns false. Children are mapped to
            // their origin paths through their System.FileName property. A path missing from the
            // bin returns false.
            if (Directory.Exists(pathInRecycleBin))
            {
                if (!CompareSingleFileOrFolder(pathInRecycleBin, originPath))
                {
                    return false;
                }

                string[] subDirs = Directory.GetDirectories(pathInRecycleBin);
                foreach (var dir in subDirs)
                {
                    ShellObject item = ShellObject.FromParsingName(dir);
                    ShellProperty<string> name = (item.Properties.GetProperty("System.FileName") as ShellProperty<string>);
                    string originChild = Path.Combine(originPath, name.Value);
                    item.Dispose();
                    if (!IsIdentical(dir, originChild))
                    {
                        return false;
                    }
                }

                string[] subFiles = Directory.GetFiles(pathInRecycleBin);
                foreach (var file in subFiles)
                {
                    ShellObject item = ShellObject.FromParsingName(file);
                    ShellProperty<string> name = (item.Properties.GetProperty("System.FileName") as ShellProperty<string>);
                    string originChild = Path.Combine(originPath, name.Value);
                    item.Dispose();
                    if (!CompareSingleFileOrFolder(file, originChild))
                    {
                        return false;
                    }
                }

                return true;
            }
            else if (File.Exists(pathInRecycleBin))
            {
                return CompareSingleFileOrFolder(pathInRecycleBin, originPath);
            }
            return false;
        }
        private static bool CompareSingleFileOrFolder(string pathInRecycleBin, string originPath)
        {
            // Equal only when both the local creation time and the local modify time equal the
            // database values. A path with no database record yields 0 and 0 for comparison.
            if (File.Exists(pathInRecycleBin) || Directory.Exists(pathInRecycleBin))
            {
                long cTime = FileOperation.GetLocalCreationTime(pathInRecycleBin);
                long mTime = FileOperation.GetLocalModifyTime(pathInRecycleBin);
                long originCTime = 0;
                long originMTime = 0;
                GetOriginFileOrFolderInfo(originPath, out originCTime, out originMTime);
                if (cTime == originCTime && mTime == originMTime)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// // only for file or folder , not for files
        /// </summary>
        /// <param name="path"></param>
        /// <param name="cTime"></param>
        /// <param name="mTime"></param>
        private static void GetOriginFileOrFolderInfo(string path, out long cTime, out long mTime)
        {
            cTime = 0;
            mTime = 0;
            using (BIMDatabaseHelper dbHelper = new BIMDatabaseHelper())
            {
                // Opens a new BIMDatabaseHelper for every compared item, so a large folder tree
                // performs one lookup per entry.
                ResourceInfo file = dbHelper.GetResourceInfo(path);
                if (file != null)
                {
                    cTime = file.ctimeLocal;
                    mTime = file.mtimeLocal;
                }             
            }
        }
    }
}
