using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Utility
{
    /// <summary>
    /// Opens the file manager at the folder of a file or folder, with the item selected (shell32
    /// SHOpenFolderAndSelectItems).
    /// </summary>
    public static class ShowSelectedInExplorer
    {
        private const uint OFASI_EDIT = 0x0001;

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr ILCreateFromPath(string pszPath);

        [DllImport("shell32.dll")]
        private static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, IntPtr apidl, uint dwFlags);

        [DllImport("shell32.dll")]
        private static extern void ILFree(IntPtr pidl);

        /// <param name="edit">select the item for renaming</param>
        public static void FileOrFolder(string path, bool edit)
        {
            IntPtr pidl = ILCreateFromPath(Path.GetFullPath(path));
            if (pidl == IntPtr.Zero)
            {
                return;
            }
            try
            {
                Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(pidl, 0, IntPtr.Zero, edit ? OFASI_EDIT : 0));
            }
            finally
            {
                ILFree(pidl);
            }
        }
    }
}
