/*
 * Runs the update on a background STA thread. It kills processes started from the application
 * folder and the monitor process, downloads the package chosen by cmdInfo into a fresh temporary
 * folder, unzips it, copies it over the application folder and writes the main program's version
 * to the uninstall registry entry. Progress and failure go to the update window as MessageItem
 * objects posted through mainHandle, so cmdInfo and mainHandle must be set before startUpdate.
 * When the package has the shell overlay DLL, the installed COM server is unregistered and moved
 * aside before copying and registered again afterwards.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.Configuration;
using System.IO.Compression;
using Microsoft.Win32;


namespace LiveUpdate.Engine
{
    public class LiveUpdateDealer
    {
        #region private var

        /// <summary>
        /// Names the hidden folder at the root of the application's drive where the installed shell
        /// DLLs are moved before being replaced.
        /// </summary>
        public const string RECYCLE = "recycle-cysalia";

        /// <summary>
        /// 升级临时文件夹
        /// </summary>
        const String UP_TEMPDIR = "live_temp";

        /// <summary>
        /// 升级消息
        /// </summary>
        internal const Int32 MESSAGE_PROGRESS = 2304 + 1;

        #endregion


        /// <summary>
        /// Holds the single instance handed out by inst(); the lock object guards its first
        /// creation.
        /// </summary>
        private static LiveUpdateDealer _UpgradeDealer = null;
        private static Object locker = new Object();

        /// <summary>
        /// Carries one status update for the window: the text to show and the progress step. Steps
        /// 5 to 90 cover the download, 90 the unzip and 95 the copy, and 100 means either
        /// completion or failure.
        /// </summary>
        public class MessageItem
        {
            public string msg;
            public int step;
        }



 
        /// <summary>
        /// With this flag and a null new name, MoveFileEx records the file for deletion at the next
        /// reboot instead of acting now.
        /// </summary>
        const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;
        [DllImport("kernel32.dll")]
        public static extern long MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

        /// <summary>
        /// The unlocked test skips the lock once the instance exists. The second test inside the
        /// lock stops two threads that both saw null from building two instances.
        /// </summary>
        public static LiveUpdateDealer inst()
        {
            if (_UpgradeDealer == null)
            {
                lock (locker)
                {
                    if (_UpgradeDealer == null)
                    {
                        _UpgradeDealer = new LiveUpdateDealer();
                    }
                }
            }
            return _UpgradeDealer;
        }

        public IntPtr mainHandle = IntPtr.Zero;

        public CommandLine cmdInfo = null;

        private Thread mThread;

        private bool copyFailed = false;

        /// <summary>
        /// Killing happens on the caller's thread before the worker starts. The worker is a
        /// background thread, so it does not keep the process alive by itself.
        /// </summary>
        public void startUpdate()
        {
            //kill
            killCurrentPathProcess();

            KillMonitorProcess();

            mThread = new Thread(threadMethod);
            mThread.SetApartmentState(ApartmentState.STA);
            mThread.IsBackground = true;
            mThread.Start();
        }

        void threadMethod()
        {
            try
            {
                MessageItem messageItem = new MessageItem();

                //设置进度条

                messageItem.msg = "开始下载升级文件...";
                messageItem.step = 5;
                notifyMessage(messageItem, MESSAGE_PROGRESS);

                String downAddress = this.cmdInfo.downAddress;
                //下载到临时文件夹

                string tempDir = string.Format("{0}/{1}", Application.StartupPath, UP_TEMPDIR);
                // The temporary folder under the startup path is deleted and recreated, so
                // leftovers from an earlier run never mix with this package.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
                Directory.CreateDirectory(tempDir);

                // The local package keeps the file name from the end of the download address; an
                // address ending in /pkg/update.zip is saved as live_temp/update.zip.
                string downFile = string.Format("{0}/{1}", tempDir, Path.GetFileName(downAddress));
                if (File.Exists(downFile))
                {
                    File.Delete(downFile);
                }
                bool downFlag = false;
                // Type 1 downloads over HTTP and 2 over FTP. Any other value leaves downFlag false
                // and ends in the failure branch.
                if (this.cmdInfo.downType == 1)
                {
                    downFlag = DownUtils.httpDownloadFile(this.cmdInfo.downAddress, downFile, dealFunUp);
                }
                else if (this.cmdInfo.downType == 2)
                {
                    downFlag = DownUtils.ftpDownloadFile(this.cmdInfo.ftpUser, this.cmdInfo.ftpPwd, this.cmdInfo.downAddress, downFile, dealFunUp);

                }

                

                if (downFlag == true && File.Exists(downFile))
                {
                    messageItem = new MessageItem();
                    messageItem.msg = "正在解压升级文件包...";
                    messageItem.step = 90;
                    notifyMessage(messageItem, MESSAGE_PROGRESS);

                    //解压目录
                    string tempAppDir = Path.Combine(tempDir, "unzipfile");
                    // The unzip folder is recreated empty because extracting to a directory throws
                    // when a target file already exists.
                    if (Directory.Exists(tempAppDir))
                    {
                        Directory.Delete(tempAppDir, true);
                    }
                    Directory.CreateDirectory(tempAppDir);

                    unZipFile(downFile, tempAppDir);


                    messageItem = new MessageItem();
                    messageItem.msg = "正在更新文件...";
                    messageItem.step = 95;
                    notifyMessage(messageItem, MESSAGE_PROGRESS);

                    //替换文件的时候需要解除注册
                    if (File.Exists(String.Format("{0}\\IconOverlayForShell.dll", tempAppDir)))
                    {
                        // Replacing the shell overlay DLL follows a set order. The installed COM
                        // server is unregistered, and the installed DLLs are moved to GUID-named
                        // files in the hidden recycle folder and scheduled for deletion at reboot.
                        // Then the new files are copied and the new DLL is registered. Moving the
                        // DLLs frees the original names for the copy step.
                        unRegisterCom();
                        
                        string recycledir = string.Format("{0}\\{1}", Path.GetPathRoot(Application.StartupPath), RECYCLE);
                        if (!Directory.Exists(recycledir))
                        {
                            Directory.CreateDirectory(recycledir);
                        }
                        DirectoryInfo di = new DirectoryInfo(recycledir);
                        di.Attributes |= FileAttributes.Hidden;
                        // Each moved DLL gets a fresh GUID in its name, so repeated updates do not
                        // collide with files still waiting for deletion.
                        string dll1guid = string.Format("{0}\\IconOverlayForShell-{1}.dll", recycledir, Guid.NewGuid().ToString());
                        string dll2guid = string.Format("{0}\\SharpShell-{1}.dll", recycledir, Guid.NewGuid().ToString());
                        string dll3guid = string.Format("{0}\\InterProcessContact-{1}.dll", recycledir, Guid.NewGuid().ToString());

                        if (File.Exists(String.Format("{0}\\IconOverlayForShell.dll", Application.StartupPath)))
                        {
                            File.Move(String.Format("{0}\\IconOverlayForShell.dll", Application.StartupPath), dll1guid);
                            MoveFileEx(dll1guid, null, MOVEFILE_DELAY_UNTIL_REBOOT); 
                            
                        }
                        if (File.Exists(String.Format("{0}\\SharpShell.dll", Application.StartupPath)))
                        {
                            File.Move(String.Format("{0}\\SharpShell.dll", Application.StartupPath), dll2guid);
                            MoveFileEx(dll2guid, null, MOVEFILE_DELAY_UNTIL_REBOOT); 
                            
                        }
                        if (File.Exists(String.Format("{0}\\InterProcessContact.dll", Application.StartupPath)))
                        {
                            File.Move(String.Format("{0}\\InterProcessContact.dll", Application.StartupPath), dll3guid);
                            MoveFileEx(dll3guid, null, MOVEFILE_DELAY_UNTIL_REBOOT); 
                        }


                        copyUpdateFile(tempAppDir, Application.StartupPath);



                        registerCom();



                    }
                    else
                    {
                        copyUpdateFile(tempAppDir, Application.StartupPath);
                    }

                    // A failure to add the virtual disk icon is written only to the console and
                    // does not fail the update.
                    try
                    {
                        ToolUtils.AddVirtualDiskIcon(Application.StartupPath);


                    }
                    catch (System.Exception ex)
                    {

                        System.Console.WriteLine(String.Format("AddVirtualDiskIcon {0}",ex.ToString()));
                    }

                }
                else
                {
                    // A failed download reports failure and returns at once, without copying files
                    // or touching the registry.
                    Loger.writeLogFile("升级失败，downFlag:"+downFlag);
                    //失败的
                    messageItem = new MessageItem();
                    messageItem.msg = "升级失败";
                    messageItem.step = 100;
                    notifyMessage(messageItem, MESSAGE_PROGRESS);
                    return;


                }

                // Copy errors do not stop copyUpdateFile. The flag it sets becomes an exception
                // here, so the outer catch reports failure and CompleteUpdate is skipped.
                if (copyFailed)
                {
                    throw new IOException("拷贝文件出错");
                }

                CompleteUpdate();

                messageItem = new MessageItem();
                messageItem.msg = "升级完成";
                messageItem.step = 100;
                notifyMessage(messageItem, MESSAGE_PROGRESS);
            }
            catch (Exception ex)
            {

                Loger.writeLogFile("升级失败:" + ex.Message +ex.StackTrace);
                //失败的
                MessageItem messageItem = new MessageItem();
                //设置进度条
                messageItem.msg = "升级失败";
                messageItem.step = 100;
                notifyMessage(messageItem, MESSAGE_PROGRESS);
            }
        }
        /// <summary>
        /// Writes the main program's version and the current time into the uninstall registry
        /// entry. The executable name comes from the MainProgram app setting, with a built-in name
        /// when that is blank. The version is ProductVersion, or FileVersion when that is blank.
        /// Any error is logged and swallowed, so the update still reports completion.
        /// </summary>
        private void CompleteUpdate()
        {
            try
            {
                string mainExe = System.Configuration.ConfigurationManager.AppSettings["MainProgram"];
                if (string.IsNullOrWhiteSpace(mainExe))
                {
                    mainExe = "CysaLia.exe";
                }
                string mainExePath = System.IO.Path.Combine(Application.StartupPath, mainExe);
                if (System.IO.File.Exists(mainExePath))
                {
                    var mainFileInfo = FileVersionInfo.GetVersionInfo(mainExePath);
                    if (mainFileInfo != null)
                    {
                        string version = string.IsNullOrWhiteSpace(mainFileInfo.ProductVersion) ? mainFileInfo.FileVersion : mainFileInfo.ProductVersion;
                        if (!string.IsNullOrWhiteSpace(version))
                        {
                            string subkey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{FCE02602-260A-4058-A8DE-00BD026B5F3E}_is1";
                            var oldver = Microsoft.Win32.Registry.GetValue(subkey, "DisplayVersion", "0");
                            // The 32-bit view key is used when it already holds a real
                            // DisplayVersion. When that value is missing, blank or the "0" default
                            // passed to GetValue, the native key is written instead; GetValue
                            // returns null when the key itself does not exist.
                            if (oldver == null || (oldver != null && (string.IsNullOrWhiteSpace(oldver.ToString()) || oldver.ToString() == "0")))
                            {
                                subkey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{FCE02602-260A-4058-A8DE-00BD026B5F3E}_is1";
                            }
                            Microsoft.Win32.Registry.SetValue(subkey, "DisplayVersion", version);
                            Microsoft.Win32.Registry.SetValue(subkey, "LastUpdateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.writeLogFile("更新注册表版本失败:" + ex.ToString());
            }
        }
        //kill当前路径下的所有进程
        void killCurrentPathProcess()
        {
            // Upper-casing both paths and adding a trailing separator make the prefix test
            // case-insensitive and limited to whole folders: C:\APP\ matches C:\APP\TOOL.EXE but
            // not C:\APP2\X.EXE.
            string startPath = Application.StartupPath;
            startPath = startPath.ToUpper();
            if (startPath[startPath.Length - 1] != Path.DirectorySeparatorChar)
                startPath += Path.DirectorySeparatorChar;


            int exceptPid = Process.GetCurrentProcess().Id;
            Process[] ps = System.Diagnostics.Process.GetProcesses();
            foreach (Process p in ps)
            {
                // Reading MainModule throws for processes this one cannot inspect, and a failed
                // Kill throws too. The empty catch skips that process and moves on.
                try
                {
                    string fileName = p.MainModule.FileName;
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        fileName = fileName.ToUpper();
                    }
                    if (fileName.StartsWith(startPath) && p.Id != exceptPid)
                    {
                        p.Kill();
                    }
                }
                catch
                {

                }
            }
        }

        [DllImport("user32")]
        public static extern int GetWindowLong(IntPtr hwnd, int nIndex);
        public const int WM_CLOSE = 0x0010;
        public const int GWL_STYLE = -16;
        public const int WS_DISABLED = 0x08000000;
        /// <summary>
        /// Sends WM_CLOSE only when the handle is set and the window is not disabled; a disabled
        /// window is left alone.
        /// </summary>
        void CloseMainWindow(IntPtr handle)
        {
            IntPtr main = handle;
            if (main == IntPtr.Zero)
            {
                return;
            }
            int rtnval = GetWindowLong(main, GWL_STYLE);

            if ((rtnval & WS_DISABLED) != 0)
            {
                return;
            }
            SendMessage(main, WM_CLOSE, 0, 0);
        }
        const string monitorProcessName = "CysaLiaMonitor";
        /// <summary>
        /// Kills every process with the monitor's name and waits for each to exit. Any error ends
        /// the loop and is only logged.
        /// </summary>
        void KillMonitorProcess()
        {
            try
            {
                Process[] processes = Process.GetProcessesByName(monitorProcessName);
                foreach (Process process in processes)
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.writeLogFile(ex.StackTrace);
            }
        }



        [DllImport("User32.dll", EntryPoint = "SendMessageA", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        /// <summary>
        /// 通知消息
        /// </summary>
        /// <param name="item"></param>
        /// <param name="msg"></param>
        public void notifyMessage(Object item, int msg)
        {
            // The same item goes to the progress window on the window's own thread.
            FormUpdate form = (FormUpdate)Control.FromHandle(this.mainHandle);
            // BeginInvoke queues the call and returns at once, so the worker never waits on the
            // UI. Control.FromHandle needs mainHandle to be the handle of a FormUpdate in this
            // process.
            form.BeginInvoke(new Action<MessageItem>(form.showMessage), item);
        }

        /// <summary>
        /// This download callback shows only type 2 reports and ignores types 1 and 3. The step
        /// maps the downloaded share onto 5 to 90: 512,000 of 1,024,000 bytes gives 5 + (int)(0.5 *
        /// 85) = 47 and shows 500KB/1000KB.
        /// </summary>
        void dealFunUp(int infoType, long totalSizeInfo, string speedInfo, long downSize)
        {
            if (infoType == 2)
            {

                MessageItem item = new MessageItem();
                int downKb = (int)(downSize / (double)1024);
                int sizeKb = (int)(totalSizeInfo / (double)1024);
                item.msg = string.Format("下载升级包:{0},  {1}KB/{2}KB", speedInfo, downKb, sizeKb);
                item.step = 5 + (int)(((double)downSize / (double)totalSizeInfo) * 85);
                notifyMessage(item, MESSAGE_PROGRESS);
            }
        }

        /// <summary>
        /// Copies the extracted tree into the target folder recursively, overwriting existing files
        /// and deleting each source file once copied. Any entry named like the running updater
        /// executable is skipped at every level, so the updater never overwrites itself. A file
        /// that fails to copy is logged and sets copyFailed, and the loop goes on with the rest.
        /// </summary>
        void copyUpdateFile(string srcPath, string aimPath)
        {
            if (aimPath[aimPath.Length - 1] != Path.DirectorySeparatorChar)
                aimPath += Path.DirectorySeparatorChar;
            if (!Directory.Exists(aimPath))
                Directory.CreateDirectory(aimPath);
            String[] fileList = Directory.GetFileSystemEntries(srcPath);
            foreach (string file in fileList)
            {
                string fileName = Path.GetFileName(file);


                if (fileName.ToLower() == Path.GetFileName(Application.ExecutablePath).ToLower())
                {
                    //跳过升级exe
                    continue;
                }
                if (Directory.Exists(file))
                {
                    copyUpdateFile(file, aimPath + Path.GetFileName(file));
                }
                else
                {

                    try
                    {
                        File.Copy(file, aimPath + Path.GetFileName(file), true);
                        File.Delete(file);

                        Loger.writeLogFile("拷贝文件" + file);
                    }
                    catch (Exception ex)
                    {

                        Loger.writeLogFile("拷贝文件出错" + file + ex.Message);
                        copyFailed = true;
                    }

                }
            }
        }

        /// <summary>
        /// Kills every explorer process first, then waits for all of them to exit before returning.
        /// It does not start explorer again itself.
        /// </summary>
        void restartExplorer()
        {
            Process[] ps = Process.GetProcessesByName("explorer");
            foreach (Process p in ps)
            {
                if (p != null)
                {
                    p.Kill();
                }
            }

            foreach (Process p in ps)
            {
                if (p != null)
                {
                    p.WaitForExit();
                }
            }

        }

        void unRegisterCom()
        {
            // RegAsm is taken from the directory of the runtime this process runs on. That path
            // ends in a separator, hence no backslash before the name.
            string dotNetFileName = string.Format("{0}RegAsm.exe", RuntimeEnvironment.GetRuntimeDirectory());

            string iconcomPath = string.Format("{0}\\IconOverlayForShell.dll", Application.StartupPath);
            if (File.Exists(dotNetFileName) && File.Exists(iconcomPath))
            {
                Process processCmd = new Process();
                processCmd.StartInfo.UseShellExecute = false;
                processCmd.StartInfo.CreateNoWindow = true;
                processCmd.StartInfo.FileName = dotNetFileName;
                // /u unregisters the installed DLL. The wait is capped at 5 seconds, and a further
                // 3-second pause follows before files are moved.
                processCmd.StartInfo.Arguments = string.Format(" \"{0}\" /u", iconcomPath);
                processCmd.Start();
                processCmd.WaitForExit(5000);

                System.Threading.Thread.Sleep(3000);
            }


        }
        void registerCom()
        {
            string dotNetFileName = string.Format("{0}RegAsm.exe", RuntimeEnvironment.GetRuntimeDirectory());

            string iconcomPath = string.Format("{0}\\IconOverlayForShell.dll", Application.StartupPath);
            // Unlike unRegisterCom, only RegAsm's presence is checked here. /codebase registers
            // the DLL by its file path; after a wait of at most 5 seconds, explorer is killed and
            // a 1-second pause follows.
            if (File.Exists(dotNetFileName))
            {
                Process processCmd = new Process();
                processCmd.StartInfo.UseShellExecute = false;
                processCmd.StartInfo.CreateNoWindow = true;
                processCmd.StartInfo.FileName = dotNetFileName;
                processCmd.StartInfo.Arguments = string.Format(" \"{0}\" /codebase", iconcomPath);
                processCmd.Start();
                processCmd.WaitForExit(5000);
                restartExplorer();
                System.Threading.Thread.Sleep(1000);
            }


        }
        void unZipFile(string sourceFile, string destDir)
        {
            // The archive is closed before the package file is deleted.
            using (ZipArchive archive = ZipFile.OpenRead(sourceFile))
            {
                archive.ExtractToDirectory(destDir);
            }
            File.Delete(sourceFile);
        }

        
    }

}
