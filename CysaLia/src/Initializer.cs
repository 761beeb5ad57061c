/*
 * Holds the static start-up steps of the application. APPStart runs the fixed start sequence: it
 * migrates and checks the databases, clears the temp folder and starts the pipes and status
 * tracking. Other methods handle the first login, Explorer favorites, per-user and config
 * databases, and loading user settings into GlobalResources. Failures are mostly logged and
 * swallowed so start-up can go on. A failed database update is the exception: it ends the
 * application.
 */
using static CysaLia.MidContext;
using CysaLiaLib.Connection;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Db;
using Microsoft.Win32;
using CysaLia.NoticeForm;
using CysaLiaLib.ResourcesStatus;
using CysaLiaLib.Utility;
using IWshRuntimeLibrary;
using log4net;
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Management.Automation;
using Utility;
using UserInfo = CysaLiaLib.Db.UserInfo;

namespace CysaLia
{
    public class Initializer
    {
        private static ILog log = Log.GetDefaultLog();

        /// <summary>
        /// The order matters: the root path is stored before auto-start is registered and before
        /// the download starts.
        /// </summary>
        public static void FirstTimeLogin(string root)
        {
            GlobalResources.RootPath = root;
            registerAutoStart();
            GlobalResources.MyController.DownloadAllResources();
        }

        /// <summary>
        /// Each step has its own try block, so a failure to detect Windows 10 or to pin to Quick
        /// Access still lets the Links shortcut be created.
        /// </summary>
        public static void addUserFav(String favName, string path)
        {
            bool IsWin10 = false;
            try
            {
                IsWin10 = IsWindows10();
            }
            catch (Exception ex)
            {
                log.Error("Fail to check if it is Win10.", ex);
            }

            if (IsWin10)
            {
                try
                {
                    AddPathToQuickAccess(path);
                }
                catch (Exception ex)
                {
                    log.Error("Fail to Add to Quick Access.", ex);
                }
            }

            try
            {
                AddPathToFavorites(favName, path);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            
        }

        /// <summary>
        /// The message boxes are initialized first so later steps can report through the main
        /// form's notify icon. UpdateDBPath renames user folders before the config database is
        /// opened for normal use. If DatabaseUpdate fails, an error log is uploaded only while the
        /// network is connected, the form exits, and false is returned before any pipe or status
        /// component starts.
        /// </summary>
        public static Boolean APPStart()
        {
            FormMain formMain = UIComponentFactory.Instance.GetFormCollection().MainForm;
            CysaLiaMessageBox.Init(formMain, formMain.NotifyIcon);
            CysaLiaMessageBox.RegisterSpecificMessageBox("suspension", new CysaLiaMessageBoxSuspension());

            UpdateDBPath();
            ClearTmpDirectory();

            #region Check DB
            if (!DatabaseUpdate.UpdateDatabase())
            {
                // check internet
                if (UIComponentFactory.Instance.GetNetworkInfo().IsConnected)
                {
                    MidContext.Context.UploadLogFile(null, CysaLiaLib.Connection.BIM.UploadLogParameter.LogType.Error, "database update failed", false, null);
                }                

                formMain.AppExit();
                return false;
            }
            #endregion

            InitializeConfigDB();
            FormSuspension.init();

            VirtualDiskIconPipe.Instance.Init("virtualDiskIconPipe", new string[] { "StartFromVirtualDiskIcon" });

            IconOverlayPipeServerManager.Instance.Init();
            ResourcesStatus.Instance.Init();

            Context.InitLoginStatus();
            Context.InitFolderIcons();

            return true;
        }


        private static void AddPathToQuickAccess(string path)
        {
            using (PowerShell powershell = PowerShell.Create())
            {
                // The folder path is passed as a script parameter instead of being spliced into
                // the script text, so quotes or spaces in the path do not change the command. The
                // shell's "pintohome" verb pins the folder to Quick Access.
                string psCmd = @"param($folderPath) $o=New-Object -com shell.application;$o.Namespace($folderPath).Self.InvokeVerb(""pintohome"")";

                powershell.AddScript(psCmd);
                powershell.AddArgument(path);
                powershell.Invoke();
            }
        }

        private static void AddPathToFavorites(string favName, string path)
        {
            // For favName "Proj" the shortcut is %USERPROFILE%\Links\Proj.lnk. Its target is the
            // given path, and its working directory is the current directory of this process.
            string file = String.Format("{0}.lnk", favName);
            string env = Environment.GetEnvironmentVariable("USERPROFILE");
            string shortcutName = Path.Combine(env + @"\Links", file);

            WshShell wshShell = new WshShell();
            IWshShortcut IWshSC = (IWshShortcut)wshShell.CreateShortcut(shortcutName);

            IWshSC.TargetPath = path;
            IWshSC.WorkingDirectory = Environment.CurrentDirectory;
            IWshSC.Save();
        }

        /// <summary>
        /// Moves each user's data folder under the all-users path from one named by user_tel to one
        /// named by user_id. When no config database exists yet, the method returns at once and
        /// FailedConvertedUserID is not assigned.
        /// </summary>
        private static void UpdateDBPath()
        {
            string configDBPath = PathHelper.GetConfigDBPath();
            if (!System.IO.File.Exists(configDBPath)) // update
            {
                return;
            }

            DatabaseOperator configOperator = new DatabaseOperator(configDBPath, false);
            configOperator.ConnectDB();

            ConcurrentBag<string> convertFailUserid = new ConcurrentBag<string>();
            List<UserInfo> users = configOperator.QueryAll<UserInfo>(info => true);
            foreach (var item in users)
            {
                string oldUserDBPath = Path.Combine(PathHelper.GetAllUsersPath(), item.user_tel);
                // Users with no folder under the old name are skipped. Directory.Move throws if
                // the new folder already exists, and that user then lands in the failure list.
                if (Directory.Exists(oldUserDBPath))
                {
                    string newUserDBPath = Path.Combine(PathHelper.GetAllUsersPath(), item.user_id);
                    try
                    {
                        Directory.Move(oldUserDBPath, newUserDBPath);
                        Log.GetDefaultLog().InfoFormat("Change name of database folder from {0} to {1}", item.user_tel, item.user_id);
                    }
                    catch (Exception ex)
                    {
                        Log.GetDefaultLog().ErrorFormat("Fail to Rename Directory of Database. User id: {0}", item.user_id);
                        Log.GetDefaultLog().Error(ex);
                        convertFailUserid.Add(item.user_id);
                        
                    }
                }
            }

            configOperator.CloseConnection();

            // The ids whose move failed are published so that PathHelper can use them.
            PathHelper.FailedConvertedUserID = convertFailUserid;
        }

        /// <summary>
        /// A missing registry key or value throws here. addUserFav catches the exception and then
        /// skips Quick Access.
        /// </summary>
        static bool IsWindows10()
        {
            var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var productName = (string)reg.GetValue("ProductName");

            return productName.StartsWith("Windows 10");
        }
        private static void registerAutoStart()
        {
            // The value is written under the current user's Run key with the process name as its
            // name, so Windows starts the executable at logon. A value already stored under that
            // name is overwritten.
            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            key.SetValue(GlobalResources.ProcessName, Application.ExecutablePath);
        }

        public static void ReadCurrentUserSettings()
        {
            // Notification and proxy settings are copied into GlobalResources once, and the helper
            // is disposed when the block ends.
            using (BIMDatabaseHelper _dbhelper = new BIMDatabaseHelper())
            {
                GlobalResources.EnableNotifyWindow = _dbhelper.NotificationWindowEnabled();

                GlobalResources.ProxyEnable = _dbhelper.proxyEnable;
                GlobalResources.ProxyAddress = _dbhelper.proxyAddress;
                GlobalResources.ProxyPort = _dbhelper.proxyPort;
                GlobalResources.ProxyCredentialEnable = _dbhelper.proxyCredentialEnable;
                GlobalResources.ProxyUser = _dbhelper.proxyUser;
                GlobalResources.ProxyPwd = _dbhelper.proxyPwd;
            }
        }

        /// <summary>
        /// Recursively deletes the temp directory and recreates it empty. Any failure is only
        /// warned about, so start-up goes on.
        /// </summary>
        private static void ClearTmpDirectory()
        {
            try
            {
                string tmpDirectory = PathHelper.GetTmpDirectory();
                if (Directory.Exists(tmpDirectory))
                {
                    Directory.Delete(tmpDirectory, true);
                }
                Directory.CreateDirectory(tmpDirectory);
            }
            catch (Exception ex)
            {
                log.Warn(ex);
            }

        }

        public static void InitAllProjectsUpdate(string root)
        {
            GlobalResources.MyController.InitAllProjectsUpdate(root);
        }

        /// <summary>
        /// Creates the user's database folder if needed and then the seven tables. The operator is
        /// stored after CloseConnection. Context.DBInited is set only when every step succeeds.
        /// Otherwise the error is logged and both stay unchanged.
        /// </summary>
        public static void InitializeCurrentUserDatabase(UserInfo loginUser)
        {
            // init DB
            try
            {
                string userDBPath = PathHelper.GetSpecificUserDBPath(loginUser);

                FileInfo fileinfo = new FileInfo(userDBPath);
                if (!Directory.Exists(fileinfo.DirectoryName))
                {
                    Directory.CreateDirectory(fileinfo.DirectoryName);
                }

                DatabaseOperator _dboperator = new DatabaseOperator(userDBPath, false);
                _dboperator.ConnectDB();
                _dboperator.CreateTable<ProjectInfo>();
                _dboperator.CreateTable<ResourceInfo>();
                _dboperator.CreateTable<CloudProjectInfo>();
                _dboperator.CreateTable<CloudResourceInfo>();
                _dboperator.CreateTable<LockedFiles>();
                _dboperator.CreateTable<Settings>();
                _dboperator.CreateTable<OperationNotificationItem>();
                _dboperator.CloseConnection();

                GlobalResources.UserDataBaseOperator = _dboperator;
                Context.DBInited = true;
            }
            catch (Exception ex)
            {
                Log.GetDefaultLog().Debug("Creating userdbObject failed.");
                log.Error(ex);
            }

        }

        /// <summary>
        /// Same pattern for the shared config database, which holds only the UserInfo table. On
        /// failure ConfigDataBaseOperator is left unassigned.
        /// </summary>
        public static void InitializeConfigDB()
        {
            // init DB
            try
            {
                string configDBPath = PathHelper.GetConfigDBPath();

                FileInfo fileinfo = new FileInfo(configDBPath);
                if (!Directory.Exists(fileinfo.DirectoryName))
                {
                    Directory.CreateDirectory(fileinfo.DirectoryName);
                }

                DatabaseOperator _dboperator = new DatabaseOperator(configDBPath, false);
                _dboperator.ConnectDB();
                _dboperator.CreateTable<UserInfo>();
                _dboperator.CloseConnection();
                GlobalResources.ConfigDataBaseOperator = _dboperator;
            }
            catch (Exception ex)
            {
                Log.GetDefaultLog().Error("Creating configdbObject failed ", ex);
            }
        }

        private static void pollingBW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only a cancelled run is logged.
            if (e.Cancelled)
            {
                log.Warn("The polling is canceled.");
            }

        }

    }
}
