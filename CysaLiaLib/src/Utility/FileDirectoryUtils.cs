using System.IO;

namespace Utility
{
    /// <summary>
    /// File moves used by the update check (the new LiveUpdate.exe unpacked by the last update).
    /// </summary>
    public static class FileDirectoryUtils
    {
        /// <summary>
        /// Moves src to dst; with overwrite an existing dst is replaced.
        /// </summary>
        public static void moveFile(string src, string dst, bool overwrite)
        {
            if (overwrite && File.Exists(dst))
            {
                File.Delete(dst);
            }
            File.Move(src, dst);
        }
    }
}
