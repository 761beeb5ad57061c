/*
 * Sets and clears custom folder icons through the shell's SHGetSetFolderCustomSettings, which
 * records the icon in the folder's desktop.ini. ChangeFolderIcon picks an icon file from the
 * images folder by BIMObjectType; its one-argument form reads each folder's type from the database
 * and walks the whole subtree. Each successful change raises the shared needRefresh flag. The
 * first change also creates, under lockObject, one background task that runs HandleRefresh to
 * consume that flag and tell Explorer to redraw the root and any open windows inside it. The
 * recovery methods either delete every desktop.ini under the root or write an empty icon setting
 * back to specific folders.
 */
using CysaLiaLib.Db;
using CysaLiaLib.Entity;
using CysaLiaLib.ThreadMgr;
using CysaLiaLib.Utility.NativeMethods;
using Shell32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace CysaLiaLib.Utility
{
    public class IconOperation
    {
        /// <summary>
        /// Managed mirror of the shell's folder-custom-settings structure. Field order and types
        /// must match the native layout, because the shell reads it through the dwSize it is given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct LPSHFOLDERCUSTOMSETTINGS_change
        {
            public UInt32 dwSize;
            public UInt32 dwMask;
            public IntPtr pvid;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pszWebViewTemplate;
            public UInt32 cchWebViewTemplate;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pszWebViewTemplateVersion;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pszInfoTip;
            public UInt32 cchInfoTip;
            public IntPtr pclsid;
            public UInt32 dwFlags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pszIconFile;
            public UInt32 cchIconFile;
            public Int32 iIconIndex;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pszLogo;
            public UInt32 cchLogo;
        }

        /// <summary>
        /// Same layout as the _change struct, pvid included, but without explicit
        /// sequential/auto-charset attributes; a struct is sequential by default and every string
        /// is marshalled as LPWStr, so the fields land at the native struct's offsets.
        /// </summary>
        private struct LPSHFOLDERCUSTOMSETTINGS_changeback
        {
            public UInt32 dwSize;
            public UInt32 dwMask;
            public IntPtr pvid;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pszWebViewTemplate;
            public UInt32 cchWebViewTemplate;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pszWebViewTemplateVersion;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pszInfoTip;
            public UInt32 cchInfoTip;
            public IntPtr pclsid;
            public UInt32 dwFlags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pszIconFile;
            public UInt32 cchIconFile;
            public Int32 iIconIndex;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pszLogo;
            public UInt32 cchLogo;
        }
        /// <summary>
        /// Both overloads bind the same export and differ only in the struct passed by ref. The
        /// returned value is an HRESULT, where 0 means success, which is why callers treat any
        /// nonzero value as an error.
        /// </summary>
        [DllImport("Shell32", CharSet = CharSet.Auto)]
        private static extern UInt32 SHGetSetFolderCustomSettings(ref LPSHFOLDERCUSTOMSETTINGS_change pfcs, String pszPath, UInt32 dwReadWrite);
        [DllImport("Shell32", CharSet = CharSet.Auto)]
        private static extern UInt32 SHGetSetFolderCustomSettings(ref LPSHFOLDERCUSTOMSETTINGS_changeback pfcs, String pszPath, UInt32 dwReadWrite);

        // Refreshes the Windows Explorer
        [DllImport("Shell32.dll")]
        public static extern void SHChangeNotify(
            UInt32 wEventId, // e.g.: (UInt32)HChangeNotifyEventID.SHCNE_ASSOCCHANGED
            UInt32 uFlags, // e.g.: (UInt32)HChangeNotifyFlags.SHCNF_IDLIST
            IntPtr dwItem1, // first FileOrFolderPath string,  e.g.: Marshal.StringToHGlobalUni(value)
            IntPtr dwItem2 // 2nd FileOrFolderPath string, = IntPtr.Zero if not needed
           );

        /// <summary>
        /// Created lazily by the first icon change and never reset in this class, so at most one
        /// refresh task exists for the process.
        /// </summary>
        private static CysaLiaLib.ThreadMgr.IThreadTask refreshThread = null;
        /// <summary>
        /// Guards only the creation of refreshThread, not needRefresh.
        /// </summary>
        private static Object lockObject = new object();
        /// <summary>
        /// Set by ChangeFolderIcon and consumed by HandleRefresh, so several icon changes between
        /// two refresh runs collapse into one Explorer refresh.
        /// </summary>
        private static bool needRefresh = false;

        /// <summary>
        /// 修改文件夹图标
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="type"></param>
        public static void ChangeFolderIcon(string folderPath, BIMObjectType type)
        {
            // A missing folder is ignored entirely: no icon is written and no refresh is
            // requested.
            if (!Directory.Exists(folderPath))
            {
                return;
            }
            // Path.Combine with a single argument returns it unchanged, so iconPath is just the
            // images folder.
            var iconPath = Path.Combine(PathHelper.GetImagesPath());
            bool needChange = false;
            // Any type other than Project, NoSync or Root leaves the icon alone, and needChange
            // stays false, so no refresh is queued.
            switch (type)
            {
                case BIMObjectType.Project:
                    {
                        changeSpecifiedFolderIcon(Path.Combine(iconPath, GlobalResources.ProjIcon), folderPath);
                        needChange = true;
                        break;
                    }
                case BIMObjectType.NoSync:
                    {
                        changeSpecifiedFolderIcon(Path.Combine(iconPath, GlobalResources.NotToSyncIcon), folderPath);
                        needChange = true;
                        break;
                    }
                case BIMObjectType.Root:
                    {
                        changeSpecifiedFolderIcon(Path.Combine(iconPath, GlobalResources.RootIcon), folderPath);
                        needChange = true;
                        break;
                    }
            }
            if (needChange && Directory.Exists(folderPath))
            {
                needRefresh = true;
                Log.GetDefaultLog().InfoFormat("explorer will refresh for folder icon : {0}", folderPath);
                // Double-checked creation: the unlocked test skips the lock on every call after
                // the first, and the locked test stops two concurrent first callers from both
                // creating a task.
                if (refreshThread == null)
                {
                    bool lockTaken = false;
                    try
                    {
                        // The lockTaken form lets the finally block release the monitor only if it
                        // was actually acquired.
                        Monitor.Enter(lockObject, ref lockTaken);

                        if (refreshThread == null)// be sure it just execute once
                        {
                            // HandleRefresh becomes the task's callback; the numeric argument and
                            // task type are interpreted by ThreadManager.
                            refreshThread = ThreadManager.Instance.CreateThread("refreshExplorerForFolderIcon", ThreadTaskType.主动重复任务, 2000, HandleRefresh);
                            refreshThread.Start(null);
                        }
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(lockObject);
                    }

                }

            }
        }

        private static void HandleRefresh(Object state)
        {
            // The flag is copied and cleared before the 1500 ms sleep and the refresh. A change
            // that arrives while this run is working sets the flag again and is picked up by the
            // next run instead of being lost.
            bool refreshNow = needRefresh;
            if (needRefresh)
                needRefresh = false;
            Thread.Sleep(1500);
            if (refreshNow)
            {
                try
                {
                    string rootPath = GlobalResources.RootPath;
                    // Without a configured, existing root nothing is refreshed, even though the
                    // flag has already been cleared.
                    if (!string.IsNullOrEmpty(rootPath) && Directory.Exists(rootPath))
                    {
                        ShellChangeNotifier.UpdateItem(rootPath);
                        var paths = ShellChangeNotifier.GetOpenedWindowPath();
                        // Only open Explorer windows whose path lies inside the root are
                        // refreshed; for example, with root C:\Disk, a window on C:\Disk\p1 is
                        // updated but one on C:\Other is not.
                        foreach (string path in paths)
                        {
                            if (IsInBimDisk(rootPath, path))
                            {
                                ShellChangeNotifier.UpdateDirectory(path);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged at debug level, so one failed refresh does not stop
                    // later runs of the task.
                    Log.GetDefaultLog().DebugFormat("HandleRefresh {0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Appends a trailing backslash to both paths so "C:\Disk" does not match "C:\Disk2"; e.g.
        /// "C:\Disk\a" becomes "C:\Disk\a\" and starts with "C:\Disk\". The comparison ignores
        /// letter case, as Windows paths do.
        /// </summary>
        private static bool IsInBimDisk(string diskPath, string checkPath)
        {
            string path = diskPath;
            if (!diskPath.EndsWith("\\"))
            {
                path += "\\";
            }
            string check = checkPath;
            if (!check.EndsWith("\\"))
            {
                check += "\\";
            }
            // The root itself counts as inside: "C:\Disk" against "C:\Disk" compares "C:\Disk\"
            // with "C:\Disk\" and returns true.
            return check.StartsWith(path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        ///  按数据库中记录的类型修改文件夹及其子文件夹的图标
        /// </summary>
        /// <param name="folderPath"></param>
        public static void ChangeFolderIcon(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                return;
            }

            // Recurses depth-first. Each level opens its own BIMDatabaseHelper, which stays open
            // while its children are processed, so a tree n levels deep holds n helpers at once.
            // The stored type is cast straight to BIMObjectType, so an unlisted value simply
            // changes no icon.
            using (BIMDatabaseHelper DBHelper = new BIMDatabaseHelper())
            {
                ChangeFolderIcon(folderPath, (BIMObjectType)DBHelper.GetFolderType(folderPath));

                // Exceptions from listing subfolders, such as access being denied, are not caught
                // here and propagate to the caller.
                string[] dirs = Directory.GetDirectories(folderPath);

                foreach (var item in dirs)
                {
                    ChangeFolderIcon(item);
                }
            }
        }



        /// <summary>
        /// 改变指定路径文件夹的图标
        /// </summary>
        /// <param name="iconPath"></param>
        /// <param name="pszPath"></param>
        private static void changeSpecifiedFolderIcon(string iconPath, string pszPath)
        {
            // FCS_FORCEWRITE writes desktop.ini even if the folder has no prior customization.
            // A failing return code is logged.
            var pfcs = new LPSHFOLDERCUSTOMSETTINGS_change()
            {
                dwSize = (UInt32)Marshal.SizeOf(typeof(LPSHFOLDERCUSTOMSETTINGS_change)),
                dwMask = SHFOLDERCUSTOMSETTINGS.FCSM_ICONFILE,
                pszIconFile = iconPath,
                iIconIndex = 0,
            };
            uint dwReadWrite = SHFOLDERCUSTOMSETTINGS.FCS_FORCEWRITE;

            // With FCSM_ICONFILE only the icon fields are used, and index 0 selects the first icon
            // in the file. A nonzero result is logged but not returned, so callers still request a
            // refresh.
            UInt32 result = SHGetSetFolderCustomSettings(ref pfcs, pszPath, dwReadWrite);
            if (result != 0)
            {
                Log.GetDefaultLog().ErrorFormat("changeSpecifiedFolderIcon error : {0} 0x{1:X8}", pszPath, result);
            }
        }

        /// <summary>
        /// 改变文件夹图标为Windows默认图标
        /// </summary>
        /// <param name="pszPath">欲修改图标的文件（夹）路径。</param>
        private static void changeFolderIconBack(string pszPath)
        {
            try
            {
                // The same call as changeSpecifiedFolderIcon, but through the _changeback struct
                // with an empty icon file. Both a nonzero HRESULT and a thrown exception are
                // logged and never rethrown.
                var pfcs = new LPSHFOLDERCUSTOMSETTINGS_changeback()
                {
                    dwSize = (UInt32)Marshal.SizeOf(typeof(LPSHFOLDERCUSTOMSETTINGS_changeback)),
                    dwMask = SHFOLDERCUSTOMSETTINGS.FCSM_ICONFILE,
                    pszIconFile = "",
                    iIconIndex = 0,
                };
                uint dwReadWrite = SHFOLDERCUSTOMSETTINGS.FCS_FORCEWRITE;
                UInt32 result = SHGetSetFolderCustomSettings(ref pfcs, pszPath, dwReadWrite);
                if (result != 0)
                {
                    Log.GetDefaultLog().ErrorFormat("changeFolderIconBack error : {0} 0x{1:X8}", pszPath, result);
                }
            }
            catch (Exception ex)
            {
                Log.GetDefaultLog().ErrorFormat("changeFolderIconBack error : {0} {1}", pszPath, ex.ToString());
            }

        }

        /// <summary>
        /// Recovery used at exit: first deletes every desktop.ini anywhere under the root, then
        /// writes the reset setting for the no-sync folder and the root.
        /// </summary>
        public static void RecoverAllFolderIconEx()
        {
            string root = GlobalResources.RootPath;
            // With no root configured nothing is removed or reset.
            if (!string.IsNullOrEmpty(root))
            {
                // Exceptions raised while enumerating, such as access being denied partway
                // through, are not caught by the per-file handler below.
                IEnumerable<string> fileNames = Directory.EnumerateFiles(root, "desktop.ini", SearchOption.AllDirectories);
                foreach (string file in fileNames)
                {
                    try
                    {
                        FileInfo info = new FileInfo(file);
                        // Attributes are cleared first because a read-only file cannot be deleted.
                        // Each file's failure is logged and the loop continues.
                        info.Attributes = FileAttributes.Normal;
                        info.Delete();
                    }
                    catch (Exception e)
                    {
                        Log.GetDefaultLog().ErrorFormat("退出时删除desktop.ini文件失败，路径：{0}，原因：{1}", file, e);
                    }
                }

                try
                {
                    var iconPath = Path.Combine(PathHelper.GetImagesPath());

                    if (!string.IsNullOrEmpty(GlobalResources.NoSyncFolderPath))
                    {
                        // Path.Combine returns its second argument unchanged when that argument is
                        // rooted, so an absolute folder path resets that folder itself, not a path
                        // under images.
                        changeFolderIconBack(Path.Combine(iconPath, GlobalResources.NoSyncFolderPath));
                    }
                    changeFolderIconBack(Path.Combine(iconPath, GlobalResources.RootPath));
                }
                catch (Exception e)
                {
                    Log.GetDefaultLog().ErrorFormat("退出时还原项目图标失败，原因：{0}", e);
                }
            }
        }

        /// <summary>
        /// 恢复所有的文件夹图标
        /// 这些图标包含：
        /// 项目图标
        /// 不同步图标
        /// 项目下的一级文件图标
        /// 二级以下文件的图标
        /// </summary>
        private static void RecoverAllFolderIcon()
        {
            // Resets every project path and every folder path recorded in the user database, but
            // only when a user database operator exists. The root and no-sync folder are then
            // reset as in RecoverAllFolderIconEx.
            if (GlobalResources.UserDataBaseOperator != null)
            {
                using (BIMDatabaseHelper dbHelper = new BIMDatabaseHelper())
                {
                    var projects = dbHelper.GetAllProjects();
                    foreach (var item in projects)
                    {
                        changeFolderIconBack(item.path);
                    }

                    var folders = dbHelper.GetAllFoldersInfo();
                    foreach (var item in folders)
                    {
                        changeFolderIconBack(item.path);
                    }
                }
            }

            if (!string.IsNullOrEmpty(GlobalResources.RootPath))
            {
                var iconPath = Path.Combine(PathHelper.GetImagesPath());

                if (!string.IsNullOrEmpty(GlobalResources.NoSyncFolderPath))
                {
                    changeFolderIconBack(Path.Combine(iconPath, GlobalResources.NoSyncFolderPath));

                }
                // As in RecoverAllFolderIconEx, a rooted RootPath makes this combine to the root
                // folder itself.
                changeFolderIconBack(Path.Combine(iconPath, GlobalResources.RootPath));
            }
        }

        /// <summary>
        /// Resets this folder, then recurses into subfolders; a subfolder without desktop.ini is
        /// skipped, and later siblings are still visited.
        /// </summary>
        public static void ChangeBackIcon(string path)
        {
            changeFolderIconBack(path);

            // The starting folder is always reset, but a subfolder without desktop.ini is skipped
            // together with its entire subtree, even if deeper folders have their own desktop.ini.
            string[] paths = Directory.GetDirectories(path);
            foreach (string subPath in paths)
            {
                string dirInitFile = Path.Combine(subPath, "desktop.ini");
                if (!File.Exists(dirInitFile))
                {//不是自己处理的图标就跳过
                    continue;
                }
                ChangeBackIcon(subPath);
            }
        }

    }
}
