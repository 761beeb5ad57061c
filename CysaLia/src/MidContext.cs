/*
 * Keeps the application's shared state and startup steps. The constructor publishes the instance
 * through the static Context, and the static resource accessors log through Context.Log, so an
 * instance must be built before they are used. At startup, InitLoginStatus looks in the config
 * database for the last logged-in user with a saved token. It then either runs autoLogin or shows
 * the login form. After login, ThingsRightAfterLogin prepares the user database and settings and
 * may upload logs when the process was started with a crash flag. The class also writes the log
 * upload archive, checks phone numbers, creates the app-data folders and writes the folder icon
 * files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Reflection;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing;
using System.Resources;
using System.Globalization;
using Utility;
using System.Collections;
using System.Text.RegularExpressions;
using log4net;
using CysaLiaLib.Db;
using CysaLiaLib.Utility;
using CysaLiaLib.Connection;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Entity;
using UserInfo = CysaLiaLib.Db.UserInfo;

namespace CysaLia
{
    public class MidContext
    {
        /// <summary>
        /// Culture used to pick the resource set for both strings and images. Parent cultures are
        /// not tried, so only this culture's set is read.
        /// </summary>
        private static string culture = "zh-CN";
        /// <summary>
        /// Set by the constructor to the most recently built instance. The static members and the
        /// ping callbacks reach logging and instance methods through it.
        /// </summary>
        public static MidContext Context;
        /// <summary>
        /// Accepts exactly 11 digits starting with 13x, 15x (except 154), 18x, 17x, 145 or 147.
        /// </summary>
        const string telephoneNumberRegex = @"^((13[0-9])|(15[^4,\D])|(18[0-9])|(17[0-9])|(14[57]))\d{8}$";
       
        private static IBIMSession session = new BIMSession();
        
        /// <summary>
        /// Filled on first access. The Count &lt; 1 test means an empty resource set is read again
        /// on every access.
        /// </summary>
        private static Dictionary<string, string> _stringRes = new Dictionary<string, string>();
        private static Dictionary<string, Image> _imagesRes = new Dictionary<string, Image>();

        public log4net.ILog Log;

        public bool IsReadCookie;

        public delegate void LoginoutEventHandler();

        public event LoginoutEventHandler LoginoutEvent;

        /// <summary>
        /// Setting true always clears DBInited, even when the user was already logged out.
        /// LoginoutEvent fires only when the stored value actually changes, so setting the same
        /// value twice raises it once.
        /// </summary>
        public bool IsLogout
        {
            get
            {
                return CysaLiaLib.Utility.GlobalResources.IsLogout;
            }

            set
            {
                if (value == true)
                {
                    DBInited = false;
                }
                if (CysaLiaLib.Utility.GlobalResources.IsLogout != value)
                {
                    
                    CysaLiaLib.Utility.GlobalResources.IsLogout = value;
                    if (this.LoginoutEvent != null)
                    {
                        this.LoginoutEvent();
                    }
                }       
            }  
        }


        public delegate void DBInitedEventHandler();

        public event DBInitedEventHandler DBInitedEvent;
        /// <summary>
        /// Marked volatile so a write on one thread is seen by reads on other threads.
        /// </summary>
        private volatile bool dbInited;
        /// <summary>
        /// DBInitedEvent is raised only on a false-to-true change. Clearing the flag, as IsLogout
        /// does, raises nothing.
        /// </summary>
        public bool DBInited
        {
            get { return dbInited; }
            set 
            {
                if(dbInited != value)
                {
                    dbInited = value;
                    if(value && DBInitedEvent!=null)
                    {
                        DBInitedEvent();
                    }
                }
            }
        }
        /// <summary>
        /// Copies every entry of the Strings resource set into the cache as key and text pairs.
        /// After that, the resource set and manager are closed, because only the copies are kept.
        /// </summary>
        public static Dictionary<string, string> StringRes
        {
            get
            {
                if (_stringRes.Count < 1)
                {
                    Context.Log.Info("Load String Resource");
                    ResourceManager resourceMan = new ResourceManager("CysaLia.Properties.Strings", Assembly.GetEntryAssembly());
                    ResourceSet rss = resourceMan.GetResourceSet(new System.Globalization.CultureInfo(culture), true, false);
                    IDictionaryEnumerator ie = rss.GetEnumerator();
                    while (ie.MoveNext())
                    {
                        _stringRes.Add(ie.Key.ToString(), ie.Value.ToString());
                    } 
                    rss.Close();
                    resourceMan.ReleaseAllResources();
                }

                return _stringRes;
            }
        }
        /// <summary>
        /// Same loading as StringRes, but each value is cast to Image, so every entry in the Images
        /// resource must be an image or the cast throws.
        /// </summary>
        public static Dictionary<string, Image> ImagesRes
        {
            get { 
                if (_imagesRes.Count < 1)
                {
                    Context.Log.Info("Load Image Resource");
                    ResourceManager resourceMan = new ResourceManager("CysaLia.Properties.Images", Assembly.GetEntryAssembly());
                    ResourceSet rss = resourceMan.GetResourceSet(new System.Globalization.CultureInfo(culture), true, false);
                    IDictionaryEnumerator ie = rss.GetEnumerator();
                    while (ie.MoveNext())
                    {
                        _imagesRes.Add(ie.Key.ToString(), (Image)ie.Value);
                    }
                    rss.Close();
                    resourceMan.ReleaseAllResources();
                }
                
                return _imagesRes; }
        }

        /// <summary>
        /// A missing key is logged and yields an empty string, not null. Callers such as
        /// CheckTelephone therefore return "" rather than null when a message is absent.
        /// </summary>
        public static String GetString(string name)
        {
            if (!StringRes.ContainsKey(name))
            {
                Context.Log.ErrorFormat("Get String: Miss string: {0}", name);
                return "";
            }
            return StringRes[name];
        }

        /// <summary>
        /// A missing name is logged and yields null, so callers must check the result before
        /// drawing.
        /// </summary>
        public static Image GetImage(string name)
        {
            if (!ImagesRes.ContainsKey(name))
            {
                Context.Log.ErrorFormat("Can't find image: {0}", name);
                return null;
            }
            
            return ImagesRes[name];
        }

        public MidContext()
        {
            Log = CysaLiaLib.Utility.Log.GetDefaultLog();
            
            Context = this;
        }

        /// <summary>
        /// Auto login happens only when three things hold: the config database file exists,
        /// notFirstLogin finds a usable last user, and the refreshed user info box reports OK. In
        /// every other case the login form is shown and the main form hidden.
        /// </summary>
        public void InitLoginStatus()
        {
            UserInfo loginUser;
            if (File.Exists(PathHelper.GetConfigDBPath()) && notFirstLogin(out loginUser))
            {
                // 第二次登录，而且 lastLoginUser有token并且路径文件夹和telephone都不为null
                GlobalResources.SetToken(loginUser.token, loginUser.rtoken);
                
                // The saved tokens are installed before Refresh runs, so the status it reports is
                // checked with this user's tokens.
                UserInfoBox userInfoBox = UIComponentFactory.Instance.GetUserInfoBox();
                userInfoBox.Refresh();
                if (userInfoBox.InfoStatus == UserInfoStatus.OK)
                {
                    autoLogin(loginUser, userInfoBox);
                }
                else
                {
                    Log.Info("The user account is expired!!");
                    PopupLoginForm();
                }
            }
            else
            {
                Log.Info("Login for the first time.");
                PopupLoginForm();
            }
          }

        /// <summary>
        /// Brings the login form to the top and hides the main form, so only the login window is
        /// visible.
        /// </summary>
        private void PopupLoginForm()
        {
            FormLoginNew login = UIComponentFactory.Instance.GetFormCollection().LoginForm;

            login.ShowTop();
            FormMain main = UIComponentFactory.Instance.GetFormCollection().MainForm;
            main.Hide();
        }

        /// <summary>
        /// Opens the config database and stores its operator in
        /// GlobalResources.ConfigDataBaseOperator, even when it returns false. It returns the first
        /// user in list order who is marked as last login and has a token, folder path and phone.
        /// For example, if two users are both marked as last login, the earlier one wins. A user
        /// lacking a token is skipped.
        /// </summary>
        private bool notFirstLogin(out UserInfo userInfo)
        {
            userInfo = null;
            Utility.DatabaseOperator databaseOperator = new Utility.DatabaseOperator(CysaLiaLib.Utility.PathHelper.GetConfigDBPath(), false);
            CysaLiaLib.Utility.GlobalResources.ConfigDataBaseOperator = databaseOperator;
            using (BIMDatabaseHelper bimDatabaseHelper = new BIMDatabaseHelper(databaseOperator))
            {
                List<UserInfo> userInfos = bimDatabaseHelper.GetAllUserInfo();

                foreach (UserInfo each_user in userInfos)
                {
                    if (each_user.isLastLogin
                        && !string.IsNullOrEmpty(each_user.token)
                        && !string.IsNullOrEmpty(each_user.folder_path)
                        && !string.IsNullOrEmpty(each_user.user_tel))
                    {
                        userInfo = each_user;
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Starts the heartbeat loop if it is not running and makes loginUser the current user.
        /// What follows depends on whether the user's root folder exists. If it does, login
        /// completes: root path, folder icon, status, user setup and favourite are set, then the
        /// tray status is updated now or after a successful ping. If the folder is missing,
        /// FormNotFindRoot is shown and the block after it still marks the user logged in and runs
        /// ThingsRightAfterLogin, so both paths run the user setup once.
        /// </summary>
        internal void autoLogin(UserInfo loginUser, UserInfoBox userInfoBox)
        {
            Context.Log.Info("Auto Login.");
            {
                if (!CysaLiaLib.Connection.BIM.HeartBeatLoop.IsRunning())
                    CysaLiaLib.Connection.BIM.HeartBeatLoop.Run();
            }
            
            GlobalResources.CurrentUser = loginUser;
            // Tokens the server renews are kept for the next start.
            GlobalResources.TokenChanged -= OnTokenChanged;
            // Removing the handler before adding it keeps a single subscription when autoLogin
            // runs more than once.
            GlobalResources.TokenChanged += OnTokenChanged;

            FormMain main = UIComponentFactory.Instance.GetFormCollection().MainForm;
            main.UserInfo = userInfoBox;
            bool result = false;

            if (Directory.Exists(loginUser.folder_path))
            {
                result = true;
                GlobalResources.RootPath = loginUser.folder_path;
                // Assigning GlobalResources directly, instead of the IsLogout property, raises no
                // LoginoutEvent and leaves DBInited untouched.
                GlobalResources.IsLogout = false;
                CysaLiaLib.Utility.IconOperation.ChangeFolderIcon(loginUser.folder_path, BIMObjectType.Root);
                userInfoBox.UpdateAllLoginStatus();
                ThingsRightAfterLogin(loginUser);
                Initializer.addUserFav("CYSALIA", loginUser.folder_path);

                // When offline, the tray status is deferred until the first ping to the BIM host
                // succeeds.
                if (UIComponentFactory.Instance.GetNetworkInfo().IsConnected)
                {
                    setLoginedTrayStatus();
                }
                else
                {
                    checkPingNetwork();
                }
            }
            else
            {
                Context.Log.InfoFormat("Cannot find Root path: {0}", loginUser.folder_path);
                new FormNotFindRoot(loginUser.folder_path, loginUser.token).Show();
            }

            // result stays false only when the root folder was missing. Here the IsLogout property
            // is used, so LoginoutEvent fires if the user was logged out before.
            if(!result)
            {
                IsLogout = false;
                userInfoBox.UpdateAllLoginStatus();
                ThingsRightAfterLogin(loginUser);
                
            }

        }

        /// <summary>
        /// Runs on each TokenChanged and writes the current and refresh tokens to the database
        /// through the user info box.
        /// </summary>
        internal void OnTokenChanged(object sender, EventArgs e)
        {
            UIComponentFactory.Instance.GetUserInfoBox().UpdateTokenToDB(GlobalResources.CurrentToken, GlobalResources.RefreshToken);
        }

        /// <summary>
        /// Switches the main form to its connected state and, if the no-sync folder exists, gives
        /// it the NoSync icon.
        /// </summary>
        static void setLoginedTrayStatus()
        {
            UIComponentFactory.Instance.GetFormCollection().MainForm.OnConnect();
            if (Directory.Exists(GlobalResources.NoSyncFolderPath))
            {
                CysaLiaLib.Utility.IconOperation.ChangeFolderIcon(GlobalResources.NoSyncFolderPath, BIMObjectType.NoSync);
            }
        }

        /// <summary>
        /// The handler removes itself, so setLoginedTrayStatus runs at most once per call. The
        /// token source is not kept, so it is never cancelled, and pinging stops only at the first
        /// success. The handler runs on the ping task's thread-pool thread, not the UI thread.
        /// </summary>
        static void checkPingNetwork()
        {
            NetworkInfo network = UIComponentFactory.Instance.GetNetworkInfo();
            PingSuccessHandler onSuccess = null;
            onSuccess = () =>
            {
                network.PingSuccess -= onSuccess;
                setLoginedTrayStatus();
            };
            network.PingSuccess += onSuccess;

            CancellationTokenSource cts = new CancellationTokenSource();
            network.ConsistentPing(cts.Token);
        }
        void CheckPingNetworkToUploadLogFile()
        {
            NetworkInfo network = UIComponentFactory.Instance.GetNetworkInfo();
            // The handler removes itself, so it runs at most once per call, as in
            // checkPingNetwork. The hasTriedToUploadLogFileAfterCrash flag prevents a second
            // crash upload.
            PingSuccessHandler onSuccess = null;
            onSuccess = () =>
            {
                network.PingSuccess -= onSuccess;
                Context.TryUploadLogFileIfNeeded();
            };
            network.PingSuccess += onSuccess;
            CancellationTokenSource cts = new CancellationTokenSource();
            network.ConsistentPing(cts.Token);
        }

        /// <summary>
        /// Order matters. The current user's database is set up first, then the settings are read,
        /// then a crash log upload is attempted.
        /// </summary>
        public void ThingsRightAfterLogin(UserInfo loginUser)
        {
            Initializer.InitializeCurrentUserDatabase(loginUser);
            Initializer.ReadCurrentUserSettings();
            TryUploadLogFileIfNeeded();
        }

        /// <summary>
        /// Scans the arguments after the program path for the first one starting with "-crashTime";
        /// "-crashTimeX" also matches by prefix. When online, it uploads the crash log once per
        /// instance, guarded by hasTriedToUploadLogFileAfterCrash. When offline, it waits for a
        /// successful ping and then calls this method again through Context. Each offline call adds
        /// another waiting ping, but the flag still allows only one upload.
        /// </summary>
        public void TryUploadLogFileIfNeeded()
        {
            string[] args = Environment.GetCommandLineArgs();
            // args[0] is the program path, so a flag needs at least two entries.
            if (args.Length >= 2)
            {
                for (int i = 1; i < args.Length; i++)
                {
                    if (args[i].StartsWith("-crashTime"))
                    {
                        if (UIComponentFactory.Instance.GetNetworkInfo().IsConnected)
                        {
                            if (hasTriedToUploadLogFileAfterCrash)
                            {
                                return;
                            }
                            hasTriedToUploadLogFileAfterCrash = true;

                            // onlyFeedbackTextNoLogFile is false, so this starts the background
                            // zip-and-upload and returns immediately.
                            UploadLogFile(null, CysaLiaLib.Connection.BIM.UploadLogParameter.LogType.崩溃自动上传日志, string.Empty, false, null);
                        }
                        else
                        {
                            CheckPingNetworkToUploadLogFile();
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Set before the crash upload starts, so a later call skips the upload even if the first
        /// attempt failed.
        /// </summary>
        bool hasTriedToUploadLogFileAfterCrash = false;
        public delegate void UploadLogEndEventHandler(Exception e);
        /// <summary>
        /// Two modes. Feedback only sends the text with no file and a length of 0 on the calling
        /// thread, returns the upload result and reports to the callback with null or the
        /// exception. Otherwise it starts DoUploadLogFile on a background task and returns an empty
        /// string at once, and the callback later runs on that task's thread.
        /// </summary>
        public string UploadLogFile(string id, CysaLiaLib.Connection.BIM.UploadLogParameter.LogType type, string feedBack, bool onlyFeedbackTextNoLogFile, UploadLogEndEventHandler uploadLogCallBack)
        {
            string result;
            if (onlyFeedbackTextNoLogFile)
            {
                result = "";
                try
                {
                    result = CysaLiaLib.Utility.Log.UploadLogFile(null, null, 0, type, feedBack);
                    if (uploadLogCallBack != null)
                    {
                        uploadLogCallBack(null);
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("failed to send feedback. {0}", ex.ToString());
                    if (uploadLogCallBack != null)
                    {
                        uploadLogCallBack(ex);
                    }
                }
                return result;
            }

            // No exception escapes this task, because DoUploadLogFile catches every error and
            // reports it through the callback.
            Task task = new Task(() =>
            {
                DoUploadLogFile(id, type, feedBack, uploadLogCallBack);
            });
            task.Start();
            return string.Empty;
        }

        /// <summary>
        /// Copies the whole app-data folder into a unique temporary subfolder, zips the copy,
        /// uploads the zip and calls the callback. The temporary subfolder is then deleted, and any
        /// error during that deletion is ignored. The early return for a missing log folder skips
        /// the deletion, but that subfolder has not been created yet at that point.
        /// </summary>
        private void DoUploadLogFile(string id, CysaLiaLib.Connection.BIM.UploadLogParameter.LogType type, string feedBack, UploadLogEndEventHandler uploadLogCallBack)
        {
            // A new GUID per call keeps overlapping uploads in separate temporary folders.
            string tempLogSubPath = Path.Combine(CysaLiaLib.Common.PathHelper.TempPath, string.Format("Log{0}", Guid.NewGuid().ToString()));
            try
            {
                string filePath = string.Empty;
                string logPath = CysaLiaLib.Utility.PathHelper.GetAppDataPath();
                if (!Directory.Exists(logPath))
                {
                    if (uploadLogCallBack != null)
                    {
                        uploadLogCallBack(new Exception("日志目录不存在"));
                    }
                    return;
                }

                string tempPath = CysaLiaLib.Common.PathHelper.TempPath;
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
                if (!Directory.Exists(tempLogSubPath))
                {
                    Directory.CreateDirectory(tempLogSubPath);
                }

                string trueName = "";
                if (GlobalResources.CurrentUser != null && GlobalResources.CurrentUser.true_name != null)
                {
                    trueName = GlobalResources.CurrentUser.true_name;
                }

                // The name joins the user's true name, the MAC address and the local time to the
                // millisecond with underscores. When there is no current user or no true name, the
                // name begins with an underscore.
                string compressFileName = string.Format("{0}_{1}_{2}", trueName, GlobalResources.GetMacAddress(), DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
                string destSubPath = Path.Combine(tempLogSubPath, compressFileName);
                // Any file or folder already at the copy target is removed, so the archive holds
                // only the current copy.
                if (File.Exists(destSubPath))
                {
                    File.Delete(destSubPath);
                }
                if (Directory.Exists(destSubPath))
                {
                    DirectoryInfo info = new DirectoryInfo(destSubPath);
                    info.Delete(true);
                }
                CysaLiaLib.Utility.CommonOperator.CopyFolderContent(logPath, destSubPath, false);

                filePath = Path.Combine(tempLogSubPath, string.Format("{0}.zip", compressFileName));
                // ZipFile.CreateFromDirectory throws when the target file exists, so any earlier
                // file or folder at that path is removed first.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                if (Directory.Exists(filePath))
                {
                    DirectoryInfo info = new DirectoryInfo(filePath);
                    info.Delete(true);
                }

                System.IO.Compression.ZipFile.CreateFromDirectory(destSubPath, filePath);

                Log.InfoFormat("log file to upload (not yet) : {0}.", filePath);
                // The file's byte length is sent with the upload. The callback below reports
                // success even if no zip was found.
                if (File.Exists(filePath))
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    CysaLiaLib.Utility.Log.UploadLogFile(id, filePath, fileInfo.Length, type, feedBack);
                    Log.InfoFormat("log file uploaded : {0}.", filePath);
                }
                if (uploadLogCallBack != null)
                {
                    uploadLogCallBack(null);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("failed to upload log file. {0}", ex.ToString());
                if (uploadLogCallBack != null)
                {
                    uploadLogCallBack(ex);
                }
            }
            // Cleanup runs after both success and failure; an error while deleting is swallowed so
            // it cannot reach the caller.
            try
            {
                if (Directory.Exists(tempLogSubPath))
                {
                    DirectoryInfo info = new DirectoryInfo(tempLogSubPath);
                    info.Delete(true);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns null for a valid number, otherwise a message from the string resources. For
        /// example, 13812345678 passes; 15412345678 fails because 154 is excluded; a 10-digit
        /// number fails the length rule. An empty or null input yields the InputTelNumber message.
        /// </summary>
        public String CheckTelephone(string telephone)
        {
            if (string.IsNullOrEmpty(telephone))
                return GetString("InputTelNumber");
            if (!(new Regex(telephoneNumberRegex)).IsMatch(telephone))
                return GetString("WrongTelNumber");
            return null;
        }

        /// <summary>
        /// Creates the app-data, all-users and images folders when they are missing. Any exception
        /// is logged and turned into false, so callers learn of failure from the return value only.
        /// </summary>
        public bool InitAppdataFolder()
        {
            try
            {
                if (!Directory.Exists(PathHelper.GetAppDataPath()))
                {
                    Context.Log.Info("First login to initialize config DB");
                    Directory.CreateDirectory(PathHelper.GetAppDataPath());
                }
                if (!Directory.Exists(PathHelper.GetAllUsersPath()))
                {
                    Directory.CreateDirectory(PathHelper.GetAllUsersPath());
                }
                if (!Directory.Exists(PathHelper.GetImagesPath()))
                {
                    Directory.CreateDirectory(PathHelper.GetImagesPath());
                }
                return true;
            }
            catch(Exception ex)
            {
                Context.Log.Error("InitAppdataFolder", ex);
                return false;
            }
        }


        /// <summary>
        /// Deletes and recreates the images folder, then writes the four icon files under the names
        /// given by GlobalResources. A failed delete is only logged; FileMode.Create then
        /// overwrites any leftover files with the same names.
        /// </summary>
        public void InitFolderIcons()
        {
            if (Directory.Exists(PathHelper.GetImagesPath()))
            {
                try
                {
                    DirectoryInfo dir = new DirectoryInfo(PathHelper.GetImagesPath());
                    dir.Delete(true);
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("InitFolderIcons {0}", ex.ToString());
                }
            }
            if (!Directory.Exists(PathHelper.GetImagesPath()))
            {
                Directory.CreateDirectory(PathHelper.GetImagesPath());
            }
            Icon proj = Properties.Resources.proj;
            Icon folder = Properties.Resources.folder;
            Icon notToSync = Properties.Resources.notToSync;
            Icon root = Properties.Resources.root;
            using (FileStream fs = System.IO.File.Open(Path.Combine(PathHelper.GetImagesPath(), GlobalResources.ProjIcon), FileMode.Create))
            {
                proj.Save(fs);
            }
            using (FileStream fs = System.IO.File.Open(Path.Combine(PathHelper.GetImagesPath(), GlobalResources.FolderIcon), FileMode.Create))
            {
                folder.Save(fs);
            }
            using (FileStream fs = System.IO.File.Open(Path.Combine(PathHelper.GetImagesPath(), GlobalResources.NotToSyncIcon), FileMode.Create))
            {
                notToSync.Save(fs);
            }
            using (FileStream fs = System.IO.File.Open(Path.Combine(PathHelper.GetImagesPath(), GlobalResources.RootIcon), FileMode.Create))
            {
                root.Save(fs);
            }
        }
    }
}
