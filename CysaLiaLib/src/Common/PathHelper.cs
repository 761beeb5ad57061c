/*
 * Provides a per-user temp folder named after the product, with Download and Upload subfolders,
 * and looks up free space on a path's drive. Each folder path is built and created on first
 * access, then cached in a static field. The subfolder getters read TempPath, so that root folder
 * is created first.
 */
namespace CysaLiaLib.Common
{
    using System.IO;
    using Utility;
    using System.Linq;

    public class PathHelper
    {
        private static string _tempPath = string.Empty;
        private static string _tempDownloadPath = string.Empty;
        private static string _tempUploadPath = string.Empty;
        public const string CNS_ProductName = "CysaLia";
        public static string TempPath
        {
            get
            {
                // Only the first call builds and creates the folder. Later calls return the cached
                // string without checking that the folder still exists.
                if (string.IsNullOrEmpty(_tempPath))
                {
                    _tempPath = Path.Combine(Path.GetTempPath(), CNS_ProductName);
                    if (!Directory.Exists(_tempPath))
                        Directory.CreateDirectory(_tempPath);
                }
                return _tempPath;
            }
        }

        public static string TempDownloadPath
        {
            get
            {
                if (string.IsNullOrEmpty(_tempDownloadPath))
                {
                    _tempDownloadPath = Path.Combine(TempPath, "Download");
                    if (!Directory.Exists(_tempDownloadPath))
                        Directory.CreateDirectory(_tempDownloadPath);
                }
                return _tempDownloadPath;
            }
        }

        public static string TempUploadPath
        {
            get
            {
                if (string.IsNullOrEmpty(_tempUploadPath))
                {
                    _tempUploadPath = Path.Combine(TempPath, "Upload");
                    if (!Directory.Exists(_tempUploadPath))
                        Directory.CreateDirectory(_tempUploadPath);
                }
                return _tempUploadPath;
            }
        }

        public static long GetHardDiskFreeSpace(string path)
        {
            // Reduces the path to its root, e.g. "C:\data\a.txt" becomes "C:\", which is the form
            // DriveInfo.Name uses.
            path = Path.GetPathRoot(path);
            // Matches by root text ignoring case, so a lowercase "c:\" matches drive "C:\" too.
            var drive = DriveInfo.GetDrives().FirstOrDefault(p => string.Equals(p.Name, path, System.StringComparison.OrdinalIgnoreCase));
            if (drive != null)
                return drive.TotalFreeSpace;
            // A relative path has an empty root, so no drive matches and -1 is returned.
            return -1;
        }
    }
}
