/*
 * Applies changes that came from the cloud to the local disk, for files, folders and the project
 * root. Each method works out any argument it needs, then runs the disk change through the given
 * watcher inside Task.Run and returns that task without waiting. Any exception therefore only
 * appears when the caller waits on the task. Files and folders moved to the no-sync folder both
 * get their target from GetNoSyncPath, which picks a name that is not yet taken on disk.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CysaLiaLib.RALRETOWatcher;
using CysaLiaLib.Sync;
using CysaLiaLib.Utility;

namespace CysaLiaLib.Operation
{
    /// <summary>
    /// Cloud file changes applied on disk. Each call starts the work and returns its task; the
    /// disk is changed only through the watcher, so it knows the change as its own.
    /// </summary>
    static class CloudFileOperator
    {
        public static Task<string> Rename(string oldPath, string newPath, INEFSLocalWatcher w)
        {
            // The watcher receives only the last segment of newPath, taken before the task starts.
            // The task's result is that name: for example, newPath "C:\p\b.rvt" gives "b.rvt".
            string newName = Path.GetFileName(newPath);
            return Task.Run(() => { w.FileRename(oldPath, newName); return newName; });
        }

        public static Task Lock(string path, INEFSLocalWatcher w)
        {
            return Task.Run(() => w.FileReadOnly(path, true));
        }

        public static Task Unlock(string path, INEFSLocalWatcher w)
        {
            return Task.Run(() => w.FileReadOnly(path, false));
        }

        public static Task DeleteFile(string path, INEFSLocalWatcher w)
        {
            return Task.Run(() => w.FileDelete(path));
        }

        public static Task Move(string oldPath, string newPath, INEFSLocalWatcher w)
        {
            return Task.Run(() => w.FileMove(oldPath, newPath));
        }

        public static Task MoveToNoSync(string path, INEFSLocalWatcher w)
        {
            // The target path is chosen inside the task, when it runs, not when MoveToNoSync is
            // called.
            return Task.Run(() => w.FileMove(path, GetNoSyncPath(path)));
        }

        /// <summary>
        /// A free path in the no-sync folder for the entry at path: "a.rvt", then "a(1).rvt" and so on.
        /// </summary>
        internal static string GetNoSyncPath(string path)
        {
            // The no-sync folder is prepared before any name is probed in it.
            CommonOperator.InitNoSyncFolder();
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            string result = Path.Combine(GlobalResources.NoSyncFolderPath, name + ext);
            // Both files and folders are probed, since either kind of entry blocks a name. For
            // example, with "a.rvt" and "a(1).rvt" taken, i reaches 2 and "a(2).rvt" is returned.
            // GetExtension keeps the dot and gives "" for no extension, so "a" becomes "a(1)".
            for (int i = 1; File.Exists(result) || Directory.Exists(result); i++)
            {
                result = Path.Combine(GlobalResources.NoSyncFolderPath, string.Format("{0}({1}){2}", name, i, ext));
            }
            return result;
        }
    }

    static class CloudFolderOperator
    {
        public static Task<string> Rename(string oldPath, string newPath, INEFSLocalWatcher w)
        {
            string newName = Path.GetFileName(newPath);
            return Task.Run(() => { w.DirectoryRename(oldPath, newName); return newName; });
        }

        public static Task Download(string path, long creationUtcTicks, long lastWriteUtcTicks, INEFSLocalWatcher w)
        {
            // The ticks are read as UTC, so the folder gets the cloud's times without any shift
            // from the local time zone.
            return Task.Run(() => w.DirectoryCreate(path, new DateTime(creationUtcTicks, DateTimeKind.Utc), new DateTime(lastWriteUtcTicks, DateTimeKind.Utc)));
        }

        public static Task DeleteFolder(string path, INEFSLocalWatcher w)
        {
            return Task.Run(() => w.DirectoryDelete(path));
        }

        public static Task Move(string oldPath, string newPath, INEFSLocalWatcher w)
        {
            return Task.Run(() => w.DirectoryMove(oldPath, newPath));
        }

        public static Task MoveToNoSync(string path, INEFSLocalWatcher w)
        {
            // Folders reuse the file helper, so a folder named "a.b" is split into "a" and ".b"
            // and may become "a(1).b".
            return Task.Run(() => w.DirectoryMove(path, CloudFileOperator.GetNoSyncPath(path)));
        }
    }

    static class CloudProjectOperator
    {
        public static Task Rename(INEFSLocalTree localTree, INEFSCloudTree cloudTree)
        {
            // The project root is renamed through the local tree's own watcher to the cloud tree's
            // current name.
            return Task.Run(() => localTree.FileWatcher.Rename(cloudTree.Name));
        }

        public static Task MoveToNoSync(string path, INEFSLocalWatcher w)
        {
            // A project root goes to the no-sync folder the same way as any folder.
            return CloudFolderOperator.MoveToNoSync(path, w);
        }
    }
}
