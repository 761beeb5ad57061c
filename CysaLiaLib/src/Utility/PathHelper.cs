/*
 * Builds the program's storage paths, all under a CysaLia folder in the user's local application
 * data: per-user databases, the config database, images, download and temp folders. Per-user
 * databases are keyed by user id, except for ids listed in FailedConvertedUserID, which use the
 * user's phone field instead. It also converts between absolute paths and paths relative to the
 * configured root.
 */
using CysaLiaLib.Db;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace CysaLiaLib.Utility
{
    public class PathHelper
    {
        private static string AppDataDirName = "CysaLia";
        private static string UserdatabasePath = "user.db";
        private static string ConfigdatabasePath = "config.db";
        private static string ImagesPath = "images";
        private static string TempDownloadFolder = "download";
        private static string TempFolder = "tmp";
        public static string DatabaseVersionFileName = "dbVersion.txt";

        /// <summary>
        /// May be null; GetSpecificUserDBPath checks for that before searching it.
        /// </summary>
        public static ConcurrentBag<string> FailedConvertedUserID;

        public static string GetAppDataPath()
        {
            // e.g. C:\Users\name\AppData\Local\CysaLia; every other path here is built under it.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDataDirName);
        }

        public static string GetAllUsersPath()
        {
            return Path.Combine(GetAppDataPath(), GlobalResources.AllUsers);
        }

        public static string GetSpecificUserDBPath(UserInfo userInfo)
        {

            if (FailedConvertedUserID != null && FailedConvertedUserID.Contains(userInfo.user_id))
            {
                return Path.Combine(GetAllUsersPath(), userInfo.user_tel, UserdatabasePath);
            }

            return Path.Combine(GetAllUsersPath(), userInfo.user_id, UserdatabasePath);
        }

        public static string GetConfigDBPath()
        {
            return Path.Combine(GetAppDataPath(), ConfigdatabasePath);
        }

        public static string GetImagesPath()
        {
            return Path.Combine(GetAppDataPath(), ImagesPath);
        }

        /// <summary>
        /// The only getter that creates its folder; CreateDirectory also creates any missing parent
        /// folders.
        /// </summary>
        public static string GetTmpDownUpPath()
        {
            string path = Path.Combine(GetAppDataPath(), TempDownloadFolder);
            if (!Directory.Exists(path))//会自动建立多层文件夹
            {
                Directory.CreateDirectory(path);
            }
            return path;

        }

        public static string GetTmpDirectory()
        {
            return Path.Combine(GetAppDataPath(), TempFolder);
        }

        /// <summary>
        /// 将全路径转换成相对路径（从root路径开始）
        /// </summary>
        /// <param name="fullPath">绝对路径</param>
        /// <returns></returns>
        public static string ToRelativePath(string fullPath)
        {
            // Uses the first occurrence of RootPath. With root "D:\Disk", "D:\Disk\a\b.txt"
            // becomes "\a\b.txt", keeping the leading separator. If the root is absent, IndexOf
            // returns -1 and the substring starts at RootPath.Length - 1, so fullPath must contain
            // the root.
            return fullPath.Substring(fullPath.IndexOf(GlobalResources.RootPath) + GlobalResources.RootPath.Length);
        }

        /// <summary>
        /// 将相对路径转换成绝对路径
        /// </summary>
        /// <param name="relPath"></param>
        /// <returns></returns>
        public static string ToFullPath(string relPath)
        {
            // Path.Combine returns relPath unchanged when it is rooted or starts with a separator,
            // so relPath must not begin with "\" to end up under the root.
            return Path.Combine(GlobalResources.RootPath, relPath);
        }      
    }
}
