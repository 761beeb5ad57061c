/*
 * Notifies the Windows shell that a file or folder has changed. A path is parsed against the
 * desktop shell folder into an absolute item ID list, which is passed to SHChangeNotify with a
 * flush and then freed. A second path reads the ShellWindows collection to list file-system
 * folders open in Explorer windows. It then refreshes each window whose folder directly contains a
 * given item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using SHDocVw;

namespace CysaLiaLib.Utility
{
    public class ShellChangeNotifier
    {
        /// <summary>
        /// The low values say how dwItem1 and dwItem2 are read and are alternatives, not bits:
        /// SHCNF_DWORD 3 equals PATHA 1 | PRINTERA 2, and IDLIST is 0. Only FLUSH, FLUSHNOWAIT and
        /// NOTIFYRECURSIVE are bits to OR in.
        /// </summary>
        [Flags]
        internal enum SHChangeNotifyFlags : uint
        {
            SHCNF_DWORD = 0x0003,
            SHCNF_PATHA = 0x0001,
            SHCNF_PATHW = 0x0005,
            SHCNF_PRINTERA = 0x0002,
            SHCNF_PRINTERW = 0x0006,
            SHCNF_IDLIST = 0x0000,
            SHCNF_FLUSH = 0x1000,
            SHCNF_FLUSHNOWAIT = 0x2000,
            SHCNF_NOTIFYRECURSIVE = 0x10000,
        }

        /// <summary>
        /// Every value fits in 32 bits, the highest being 0x40000, so the (UInt32) casts below drop
        /// nothing.
        /// </summary>
        [Flags]
        internal enum SHChangeNotifyEventID : ulong
        {
            SHCNE_RENAMEITEM = 0x00000001,
            SHCNE_CREATE = 0x00000002,
            SHCNE_DELETE = 0x00000004,
            SHCNE_MKDIR = 0x00000008,
            SHCNE_RMDIR = 0x00000010,
            SHCNE_MEDIAINSERTED = 0x00000020,
            SHCNE_MEDIAREMOVED = 0x00000040,
            SHCNE_DRIVEREMOVED = 0x00000080,
            SHCNE_DRIVEADD = 0x00000100,
            SHCNE_NETSHARE = 0x00000200,
            SHCNE_NETUNSHARE = 0x00000400,
            SHCNE_ATTRIBUTES = 0x00000800,
            SHCNE_UPDATEDIR = 0x00001000,
            SHCNE_UPDATEITEM = 0x00002000,
            SHCNE_SERVERDISCONNECT = 0x00004000,
            SHCNE_UPDATEIMAGE = 0x00008000,
            SHCNE_DRIVEADDGUI = 0x00010000,
            SHCNE_RENAMEFOLDER = 0x00020000,
            SHCNE_FREESPACE = 0x00040000,
        }

        /// <summary>
        /// These wrappers pass each import's HRESULT to Marshal.ThrowExceptionForHR, so a failure
        /// arrives as an exception rather than a returned code.
        /// </summary>
        private class NativeMethods
        {
            [DllImport("ole32.dll", EntryPoint = "CreateBindCtx")]
            public static extern int CreateBindCtx_(int reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx ppbc);

            [DllImport("shell32.dll", EntryPoint = "SHGetDesktopFolder", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern int SHGetDesktopFolder_(
                [MarshalAs(UnmanagedType.Interface)] out IShellFolder ppshf);

            [DllImport("shell32.dll")]
            public static extern void ILFree([In] IntPtr pidl);

            private static readonly int pointerSize = Marshal.SizeOf(typeof(IntPtr));

            public static System.Runtime.InteropServices.ComTypes.IBindCtx CreateBindCtx()
            {
                System.Runtime.InteropServices.ComTypes.IBindCtx result;
                Marshal.ThrowExceptionForHR(CreateBindCtx_(0, out result));
                return result;
            }

            public static IShellFolder SHGetDesktopFolder()
            {
                IShellFolder result;
                Marshal.ThrowExceptionForHR(SHGetDesktopFolder_(out result));
                return result;
            }


        }

        /// <summary>
        /// Only ParseDisplayName is declared. COM calls go by vtable slot, so it must stay the
        /// first member after IUnknown, and any added method has to follow the native order.
        /// </summary>
        [ComImport]
        [Guid("000214E6-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComConversionLoss]
        internal interface IShellFolder
        {
            void ParseDisplayName(IntPtr hwnd,
                [In, MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IBindCtx pbc, [In, MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName, out uint pchEaten,
                out IntPtr ppidl,
                [In, Out] ref uint pdwAttributes);
        }




        /// <summary>
        /// wEventId is the native LONG, 32 bits wide in 32-bit and 64-bit processes alike, so the
        /// ulong enum values are cast down to it.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(UInt32 wEventId, UInt32 uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Update ContextMenu when File Change
        /// </summary>
        /// <param name="path"></param>
        public static void UpdateItem(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            // A trailing backslash is cut first, so "C:\a\" becomes "C:\a"; a null or empty path
            // has already returned.
            if (path.EndsWith("\\"))
                path = path.Substring(0, path.Length - 1);

            // A path naming neither a folder nor a file on disk returns without any notification.
            if (!Directory.Exists(path) && !File.Exists(path))
                return;

            // The ID list is parsed before the try, so a parse failure throws to the caller
            // instead of being printed, and the finally does not run.
            IntPtr pidl = PathToAbsolutePIDL(path);
            try
            {
                // SHCNF_IDLIST (0) marks dwItem1 as an item ID list, and SHCNF_FLUSH makes the
                // call return only once the notification is delivered. dwItem2 stays zero because
                // one item is named.
                SHChangeNotify(
                    (UInt32)SHChangeNotifyEventID.SHCNE_UPDATEITEM,
                    (UInt32)SHChangeNotifyFlags.SHCNF_IDLIST | (UInt32)SHChangeNotifyFlags.SHCNF_FLUSH,
                    pidl, System.IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // Frees the ID list whether or not the notification succeeds; pidl is not usable
                // after this.
                NativeMethods.ILFree(pidl);
            }
        }

        /// <summary>
        /// Update ContextMenu when Folder Change
        /// </summary>
        /// <param name="path"></param>
        public static void UpdateDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            // Only an existing folder qualifies, and unlike UpdateItem any trailing backslash is
            // kept.
            if (!Directory.Exists(path))
                return;

            IntPtr pidl = PathToAbsolutePIDL(path);
            try
            {

                SHChangeNotify(
                    (UInt32)SHChangeNotifyEventID.SHCNE_UPDATEDIR,
                    (UInt32)SHChangeNotifyFlags.SHCNF_IDLIST | (UInt32)SHChangeNotifyFlags.SHCNF_FLUSH,
                    pidl, System.IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                NativeMethods.ILFree(pidl);
            }
        }

        /// <summary>
        /// The desktop folder is the root of the shell namespace, so parsing against it yields an
        /// absolute ID list that the caller frees with ILFree.
        /// </summary>
        private static IntPtr PathToAbsolutePIDL(string path)
        {
            IShellFolder desktop = NativeMethods.SHGetDesktopFolder();
            return GetShellFolderChildrenRelativePIDL(desktop, path);
        }

        private static IntPtr GetShellFolderChildrenRelativePIDL(IShellFolder parentFolder, string displayName)
        {
            var bindCtx = NativeMethods.CreateBindCtx();
            uint eaten;
            uint attribs = 0;
            IntPtr pidl;
            // No owner window and no bind context are passed, and attribs 0 asks for no
            // attributes. Because the interop method returns void, a failing HRESULT surfaces as a
            // COMException.
            parentFolder.ParseDisplayName(IntPtr.Zero, null, displayName, out eaten, out pidl, ref attribs);
            return pidl;
        }




        public static List<string> GetOpenedWindowPath()
        {
            ShellWindows sh;
            string file;
            // This class ID creates the ShellWindows collection of open shell and browser windows,
            // as the cast below requires.
            Type t = Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"));

            sh = (ShellWindows)Activator.CreateInstance(t);
            List<string> paths = new List<string>();
            string windowPath;
            string root = @"file:///";
            Uri uri;
            foreach (InternetExplorer ie in sh)
            {
                file = Path.GetFileNameWithoutExtension(ie.FullName).ToLower();
                if (file.Equals("explorer") && ie.LocationURL.StartsWith(root))
                {
                    uri = new Uri(ie.LocationURL);
                    if (uri != null)
                    {
                        windowPath = uri.LocalPath;
                        if (!paths.Contains(windowPath))
                        {
                            paths.Add(windowPath);
                        }
                    }
                }
            }
            return paths;
        }

        public static void RefreshOpenedDirectoryIfItemIn(string itemPath)
        {
            // The trailing backslash is cut so a folder item compares like a file: "C:\a\b\"
            // becomes "C:\a\b" and counts as a child of "C:\a\".
            if (itemPath.EndsWith("\\"))
                itemPath = itemPath.Substring(0, itemPath.Length - 1);

            List<string> openedWindows = GetOpenedWindowPath();
            string parentPath;
            foreach (string path in openedWindows)
            {
                parentPath = path;
                // Each window path gets one trailing backslash before the prefix test, so "C:\a"
                // cannot match "C:\ab\f.rvt".
                if (!parentPath.EndsWith("\\"))
                {
                    parentPath = string.Format("{0}\\", parentPath);
                }

                // The item matches only when no further separator follows the parent prefix.
                // Example: parent "C:\a\" matches "C:\a\f.rvt" but not "C:\a\b\f.rvt". The
                // comparison ignores letter case, as Windows paths do.
                if (itemPath.StartsWith(parentPath, StringComparison.OrdinalIgnoreCase) && !itemPath.Substring(parentPath.Length, itemPath.Length - parentPath.Length).Contains("\\"))
                {
                    // UpdateDirectory gets the window path as listed, without the added backslash.
                    UpdateDirectory(path);
                }
            }
        }
    }
}
