// Stand-in helper for the Windows Recycle Bin behind Shell32 (namespace 10) and the
// WindowsAPICodePack recycle properties: the desktop trash of this machine
// (freedesktop.org layout: Trash/files/<name>, Trash/info/<name>.trashinfo).
using System;
using System.Globalization;
using System.IO;

namespace ShellInterop
{
    static class Trash
    {
        public static string Home
        {
            get
            {
                string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(data))
                    data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".local", "share");
                return Path.Combine(data, "Trash");
            }
        }

        public static string Files => Path.Combine(Home, "files");

        /// <summary>Original path and deletion time of an item directly in Trash/files; false for any other path.</summary>
        public static bool TryGetInfo(string path, out string origin, out DateTime? deleted)
        {
            origin = null;
            deleted = null;
            string info = Path.Combine(Home, "info", Path.GetFileName(path) + ".trashinfo");
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(Files)) || !File.Exists(info))
                return false;
            foreach (string line in File.ReadAllLines(info))
            {
                if (line.StartsWith("Path="))
                    origin = Uri.UnescapeDataString(line.Substring(5));
                else if (line.StartsWith("DeletionDate="))
                    deleted = DateTime.ParseExact(line.Substring(13), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }
            return origin != null;
        }

        /// <summary>Moves an item of Trash/files back where it was deleted from and drops its info file.</summary>
        public static void Restore(string path)
        {
            if (!TryGetInfo(path, out string origin, out DateTime? deleted))
                return;
            if (Directory.Exists(path))
                Directory.Move(path, origin);
            else
                File.Move(path, origin);
            File.Delete(Path.Combine(Home, "info", Path.GetFileName(path) + ".trashinfo"));
        }
    }
}
