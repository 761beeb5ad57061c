/*
 * Static file-system and task helpers for sync: building time-stamped paths inside the no-sync
 * folder, copying a folder tree, setting up the no-sync folder with its icon and tip file, and
 * detecting cancellation or file-size overflow inside aggregated exceptions. The methods share no
 * state beyond GlobalResources paths and the SyncController singleton.
 */
namespace CysaLiaLib.Utility
{
    using CysaLiaLib;
    using CysaLiaLib.Controller;
    using CysaLiaLib.Entity;
    using System;
    using System.IO;
    using System.Threading.Tasks;

    public class CommonOperator
    {
        /// <summary>
        /// Keeps the file name and extension, drops the source directory and appends a local
        /// timestamp to the millisecond, e.g. plan.txt becomes plan_ followed by the 17 timestamp
        /// digits and .txt; two calls in the same millisecond give the same path.
        /// </summary>
        public static string ComputeNoSyncPath(string rawPath)
        {
            string fileName = Path.GetFileNameWithoutExtension(rawPath);
            fileName = fileName + DateTime.Now.ToString("_yyyyMMddHHmmssfff");
            fileName = fileName + Path.GetExtension(rawPath);
            return Path.Combine(GlobalResources.NoSyncFolderPath, fileName);
        }

        /// <summary>
        /// Searches only inside an AggregateException; a FileSizeOverFlow passed in directly
        /// returns false and leaves overflowEx null.
        /// </summary>
        public static bool ContainFileSizeOverflowExceptionInAggregation(Exception ex, out FileSizeOverFlow overflowEx)
        {
            overflowEx = null;
            if (ex is AggregateException)
            {
                overflowEx = global::Utility.CommonFunction.FindExceptionInAggregation<FileSizeOverFlow>(ex as AggregateException);
                return (overflowEx != null);
            }
            return false;
        }

        /// <summary>
        /// Copies the files first, then recurses into subfolders. A missing source does nothing,
        /// and a missing destination is created only when its parent exists; otherwise the call
        /// returns without copying.
        /// </summary>
        public static void CopyFolderContent(string sourcePath, string destPath, bool throwException = false)
        {
            if (Directory.Exists(sourcePath))
            {
                if (!Directory.Exists(destPath))
                {
                    if (!Directory.Exists(Path.GetDirectoryName(destPath)))
                    {
                        return;
                    }
                    Directory.CreateDirectory(destPath);
                }
                string[] files = Directory.GetFiles(sourcePath);
                foreach (string sourceFile in files)
                {
                    string fileName = Path.GetFileName(sourceFile);
                    string destFileName = Path.Combine(destPath, fileName);
                    try
                    {
                        // File.Copy is called without overwrite, so a file already at the
                        // destination fails and is logged, or rethrown when throwException is
                        // true.
                        File.Copy(sourceFile, destFileName);
                    }
                    catch
                    {
                        Log.GetDefaultLog().InfoFormat("Copy file {0} failed", sourceFile);
                        if (throwException)
                        {
                            throw;
                        }
                    }
                }
                string[] directories = Directory.GetDirectories(sourcePath);
                foreach (string sourceDir in directories)
                {
                    DirectoryInfo info = new DirectoryInfo(sourceDir);
                    string folderName = info.Name;
                    string subDestPath = Path.Combine(destPath, folderName);
                    // Subfolders are always copied with throwException false, so only failures
                    // among the top folder's own files can propagate.
                    CopyFolderContent(sourceDir, subDestPath, false);
                }
            }
        }

        public static void InitNoSyncFolder(bool createFolderIfNotExist = true, bool tryWriteTipFileIfNotExist = true)
        {
            if (createFolderIfNotExist && !Directory.Exists(GlobalResources.NoSyncFolderPath))
            {
                // While a root sync with a local watcher exists, the folder is created through the
                // watcher's DirectoryCreate instead of directly.
                if ((SyncController.Instance.RootSync != null) && (SyncController.Instance.RootSync.LocalWatcher != null))
                {
                    SyncController.Instance.RootSync.LocalWatcher.DirectoryCreate(GlobalResources.NoSyncFolderPath, DateTime.MinValue, DateTime.MinValue);
                }
                else
                {
                    Directory.CreateDirectory(GlobalResources.NoSyncFolderPath);
                }
            }
            // The icon and tip file are applied whenever the folder exists, even when
            // createFolderIfNotExist is false.
            if (Directory.Exists(GlobalResources.NoSyncFolderPath))
            {
                IconOperation.ChangeFolderIcon(GlobalResources.NoSyncFolderPath, BIMObjectType.NoSync);
                string path = Path.Combine(GlobalResources.NoSyncFolderPath, GlobalResources.NoSyncTipFileName);
                if (tryWriteTipFileIfNotExist && !File.Exists(path))
                {
                    try
                    {
                        // The file is opened only after File.Exists found none; any error while
                        // writing is logged and not thrown.
                        using (FileStream stream = new FileStream(path, FileMode.OpenOrCreate))
                        {
                            using (StreamWriter writer = new StreamWriter(stream))
                            {
                                writer.Write(CysaLiaLib.Properties.Resources.NoSyncTip);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.GetDefaultLog().ErrorFormat("create nosync folder tip file : {0}", exception.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Reads true if the task ended Canceled, or if its aggregated exception holds an
        /// OperationCanceledException; a task that is not Canceled and has no exception reads
        /// false.
        /// </summary>
        public static bool IsCancelled(Task t)
        {
            if (t.IsCanceled)
            {
                return true;
            }
            if (t.Exception == null)
            {
                return false;
            }
            if (global::Utility.CommonFunction.FindExceptionInAggregation<OperationCanceledException>(t.Exception) != null)
            {
                return true;
            }
            return false;
        }
    }
}
