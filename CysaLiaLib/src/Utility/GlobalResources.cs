/*
 * Holds process-wide static state for the client: the server address read from a config.json
 * beside the application, login tokens and the current user, database operators, the sync root
 * path, proxy settings and generated icon file names. The server address loads lazily through
 * BIMURL, which also fills ServerConfig.ServerAddress; GetWebURL relies on this, since it reads
 * BIMURL before reading URLVirtualPath. Setting RootPath derives the no-sync folder path, raises
 * rootPathAssigned, changes the root folder icon and initialises the no-sync folder, in that
 * order. Only CurrentUser and the first write of UserDataBaseOperator take locks; the other
 * members have none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows;
using CysaLiaLib.Db;
using CysaLiaLib.Controller;
using CysaLiaLib.Entity;
using System.Drawing;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using CysaLiaLib.Connection;
using BIMConverter.Operation;
using Utility;
namespace CysaLiaLib.Utility
{
    public static class GlobalResources
    {
        /// <summary>
        /// Picks the route GetWebURL appends after the virtual path; none adds nothing, and loginPC
        /// builds its own URL from BIMURL.
        /// </summary>
        public enum URLType
        {
            none,
            login,
            loginPC,
            home,
            userBase,
            resetPassword,
            register
        }
        #region event define

        /// <summary>
        /// Handlers receive the new root path after RootPath has stored it and derived
        /// NoSyncFolderPath.
        /// </summary>
        public delegate void RootPathAssigned(string path);
        #endregion
        #region user data operation

        /// <summary>
        /// Win32 imports; each binds to user32.dll on its first call, so a missing entry point
        /// fails there and not at load.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        public static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        #endregion


        #region private constant
        //不同步文件清单文件名
        public const string NoSyncTipFileName = "发生错误没有同步的文件将会被移到未同步文件内.txt";
        /// <summary>
        /// Backing delegate for TokenChanged; SetToken invokes it with a null sender because the
        /// class is static.
        /// </summary>
        private static EventHandler<EventArgs> TokenChanged_;
        private static string processName = "CysaLia";
        private static string internalIP = null;
        private static string externalIP = null;
        /// <summary>
        /// Cache for GetMacAddress; it stays null when no interface is up, so the lookup runs again
        /// on the next call.
        /// </summary>
        private static string macAddr = null;

        /// <summary>
        /// Exposed unchanged through ProtocolVersion as 1.0.
        /// </summary>
        private static Version protocolVersion = new Version(1, 0);

        #endregion




        #region init
        /// <summary>
        /// set the windows "AllUsers" attribute
        /// </summary>
        public static string AllUsers = "AllUsers";

        /// <summary>
        /// save the icon used by project folder for releasing
        /// </summary>
        private static string projIcon = "";
        /// <summary>
        /// The name is made on first read as "proj" plus a new GUID plus ".ico", so it differs
        /// between runs but repeats within one run.
        /// </summary>
        public static string ProjIcon
        {
            get
            {
                if (string.IsNullOrEmpty(projIcon))
                {
                    projIcon = String.Format("proj{0}.ico", Guid.NewGuid().ToString());
                }
                return projIcon;
            }
        }

        /// <summary>
        /// save the icon used by folder for releasing
        /// </summary>
        private static string folderIcon = "";
        /// <summary>
        /// Same pattern as ProjIcon with the prefix "folder".
        /// </summary>
        public static string FolderIcon
        {
            get
            {
                if (string.IsNullOrEmpty(folderIcon))
                {
                    folderIcon = String.Format("folder{0}.ico", Guid.NewGuid().ToString());
                }
                return folderIcon;
            }
        }

        #region icon
        private static string notToSyncIcon = "";
        /// <summary>
        /// Same pattern as ProjIcon with the prefix "notToSync".
        /// </summary>
        public static string NotToSyncIcon
        {
            get
            {
                if (string.IsNullOrEmpty(notToSyncIcon))
                {
                    notToSyncIcon = String.Format("notToSync{0}.ico", Guid.NewGuid().ToString());
                }
                return notToSyncIcon;
            }
        }

        private static string rootIcon = "";
        /// <summary>
        /// Same pattern as ProjIcon with the prefix "root".
        /// </summary>
        public static string RootIcon
        {
            get
            {
                if (string.IsNullOrEmpty(rootIcon))
                {
                    rootIcon = String.Format("root{0}.ico", Guid.NewGuid().ToString());
                }
                return rootIcon;
            }
        }
        #endregion
        /// <summary>
        /// 软件版本号
        /// </summary>
        public static string ProductVersion { get; set; }

        #region
        /// <summary>
        /// protocol with server's protocol
        /// </summary>
        public static Version ProtocolVersion
        {
            get
            {
                return protocolVersion;
            }
        }

        /// <summary>
        /// Always "0".
        /// </summary>
        public static string ChannelID
        {
            get
            {
                return "0";
            }
        }
        /// <summary>
        /// Taken only by the UserDataBaseOperator setter on a first non-null write.
        /// </summary>
        private static object userDBOperatorLockOb = new object();
        private static DatabaseOperator userDataBaseOperator;
        public static DatabaseOperator UserDataBaseOperator
        {
            get
            {
                return userDataBaseOperator;
            }
            set
            {
                // Write-once: after the first non-null value, later assignments are ignored and
                // logged, until null (logout) resets it. The lock with a double check stops two
                // concurrent first writes from both succeeding.
                if (value == null)
                    userDataBaseOperator = null;
                else if (userDataBaseOperator == null)
                {
                    lock (userDBOperatorLockOb)
                    {
                        if (userDataBaseOperator == null)
                            userDataBaseOperator = value;
                        else
                            Log.GetDefaultLog().ErrorFormat("UserDataBaseOperator can be only assigned once!");
                    }
                }
                else
                    Log.GetDefaultLog().ErrorFormat("UserDataBaseOperator can be only assigned once!");
            }
        }

        /// <summary>
        /// Plain auto-property with no write-once check, unlike UserDataBaseOperator.
        /// </summary>
        public static DatabaseOperator ConfigDataBaseOperator { get; set; }
        #endregion

        private static RootPathAssigned RootPathAssigned_;
        /// <summary>
        /// Explicit accessors over RootPathAssigned_, which the RootPath setter invokes only when
        /// the path changes.
        /// </summary>
        public static event RootPathAssigned rootPathAssigned
        {
            add { RootPathAssigned_ += value; }
            remove { RootPathAssigned_ -= value; }
        }


        #endregion


        #region public const definition

        //@since 2015-7-14 
        // discard embeded config file and use default config file out of app folder
        // so the content can be changed with out rebuild
        public static string ConfigFilePath
        {
            get
            {
                // Uses the AppDomain's application base, so the file is found beside the
                // executable whatever the working directory is.
                return Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "config.json");
            }
        }
        #endregion

        #region Dynamics
        public static string CurrentToken { get; private set; }
        public static string RefreshToken { get; private set; }
        public static void SetToken(string currentToken, string refreshToken)
        {
            // Nothing changes and no event fires when both tokens match; a new refresh token alone
            // is enough to update both and raise TokenChanged.
            if (CurrentToken == currentToken && RefreshToken == refreshToken)
            {
                return;
            }
            CurrentToken = currentToken;
            RefreshToken = refreshToken;
            if (TokenChanged_ != null)
            {
                TokenChanged_(null, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Token changed event
        /// </summary>
        public static event EventHandler<EventArgs> TokenChanged
        {
            add
            {
                TokenChanged_ += value;
            }
            remove
            {
                TokenChanged_ -= value;
            }
        }
        /// <summary>
        /// whether is after logout
        /// </summary>
        private static bool isLogout = true;
        /// <summary>
        /// Starts true, so the process counts as logged out until something sets it false.
        /// </summary>
        public static bool IsLogout
        {
            get { return isLogout; }
            set { isLogout = value; }
        }


        #endregion

        #region property
        private static string bimurl = "https://bim.example";
        /// <summary>
        /// ServerAddress inside it stays null until BIMURL is first read, which fills it on every
        /// path.
        /// </summary>
        public static JsonServerConfig ServerConfig = new JsonServerConfig();
        /// <summary>
        /// Without a config file it returns the built-in default and fills in a default
        /// ServerAddress. With a file, the first read loads it and maps the IsUsed selector to one
        /// of six server types. Later reads find ServerAddress set and return the cached bimurl
        /// without reading the file again.
        /// </summary>
        private static string BIMURL
        {
            get
            {
                try
                {
                    if (!File.Exists(ConfigFilePath))
                    {
                        if (ServerConfig.ServerAddress == null)
                        {
                            ServerConfig.ServerAddress = new JsonServerConfig.JsonServerAddress();
                            ServerConfig.ServerAddress.IsUsed = "prod";
                            ServerConfig.ServerAddress.URLVirtualPath = "/c/#";


                            // Logged only on the first read, because ServerAddress is non-null
                            // afterwards.
                            Log.GetDefaultLog().Info("Server address is " + bimurl);
                        }
                        return bimurl;
                    }
                    else
                    {
                        if (ServerConfig.ServerAddress == null)
                        {
                            // ServerAddress is assigned before the lookup below, so if that lookup
                            // throws, later reads skip this block and keep the current bimurl.
                            ServerConfig.ServerAddress = ReadConfigFile<JsonServerConfig>.ReadConfigJson().ServerAddress;
                            var serverAddress = ServerConfig.ServerAddress;
                            Dictionary<string, string> address =
                                new Dictionary<string, string>
                                {
                                    {"prod",serverAddress.ServerType.prod },
                                    {"dev", serverAddress.ServerType.dev },
                                    {"test", serverAddress.ServerType.test },
                                    {"pre", serverAddress.ServerType.pre },
                                    {"erting",serverAddress.ServerType.erting },
                                    {"myTest",serverAddress
                                        .ServerType.myTest}

                                };
                            // An IsUsed value outside the six keys throws KeyNotFoundException,
                            // which the catch below logs; bimurl keeps its earlier value.
                            bimurl = address[ServerConfig.ServerAddress.IsUsed];

                            Log.GetDefaultLog().Info("Server address is " + bimurl);
                        }
                    }

                }
                catch (Exception e)
                {
                    Log.GetDefaultLog().Error("Cannot get server address." + e.Message);
                    // A config file without a readable address section is taken as no config
                    // file: the default address with the "prod" selector and the "/c/#" path.
                    if (ServerConfig.ServerAddress == null)
                        ServerConfig.ServerAddress = new JsonServerConfig.JsonServerAddress { IsUsed = "prod", URLVirtualPath = "/c/#" };
                }
                return bimurl;
            }
        }
        private static string bimHostName;
        public static string BIMHostName
        {
            get
            {
                if (!string.IsNullOrEmpty(bimHostName))
                {
                    return bimHostName;
                }
                // Strips the scheme and every slash but keeps any port; a URL ending in
                // "host:8080/" gives "host:8080". The result is cached once non-empty.
                bimHostName = BIMURL.Replace("https:", "").Replace("http:", "").Replace("/", "");
                return bimHostName;
            }
        }
        public static string ServerAddress
        {
            get
            {
                // Reading this triggers BIMURL's lazy config load like any other caller.
                return BIMURL;
            }
        }
        /// <summary>
        /// 产品名称
        /// </summary>
        public static string ProcessName
        {
            get { return processName; }
        }

        /// <summary>
        /// current login user
        /// </summary>
        private static UserInfo currentUser = null;

        private static object userInfoLocker = new object();

        /// <summary>
        /// The lock covers only reading and replacing the reference; callers share the returned
        /// UserInfo without any lock.
        /// </summary>
        public static UserInfo CurrentUser
        {
            get
            {
                #region get info
                UserInfo tmp;
                lock (userInfoLocker)
                {
                    tmp = currentUser;
                }
                #endregion
                return tmp;
            }
            set
            {
                #region set info
                lock (userInfoLocker)
                {
                    currentUser = value;
                }
                #endregion
            }
        }

        /// <summary>
        /// controller for project sync
        /// </summary>
        public static SyncController MyController
        {
            get
            {
                // Returns SyncController.Instance, so every caller shares one controller.
                return SyncController.Instance;
            }

        }
        /// <summary>
        /// default theme  FFU color
        /// </summary>
        public static System.Drawing.Color CommonColor = System.Drawing.ColorTranslator.FromHtml("#444444");
        #region Root

        private static string rootPath = "";
        /// <summary>
        /// Null until RootPath first receives a value different from the empty initial one.
        /// </summary>
        private static string noSyncFolderPath;
        public static string RootPath
        {
            get
            {
                return rootPath;
            }
            set
            {
                // Assigning the current value again does nothing, so handlers, the icon change and
                // the folder setup do not run twice.
                if (rootPath != value)
                {
                    rootPath = value;
                    // Derived before the event so handlers that read NoSyncFolderPath already see
                    // the folder under the new root.
                    noSyncFolderPath = Path.Combine(rootPath, "未同步文件");
                    if (RootPathAssigned_ != null)
                        RootPathAssigned_(rootPath);
                    IconOperation.ChangeFolderIcon(rootPath, BIMObjectType.Root);
                    // Runs after the event and the icon change, so it sees the new root and the
                    // new NoSyncFolderPath.
                    CommonOperator.InitNoSyncFolder(false, true);
                }
            }
        }
        public static string NoSyncFolderPath
        {
            get
            {
                return noSyncFolderPath;
            }
        }
        #endregion


        #region update Info
        public static bool EnableNotifyWindow
        {
            get;
            set;
        }

        #endregion

        #region proxy information

        public static bool ProxyEnable { get; set; }
        public static string ProxyAddress { get; set; }
        public static int ProxyPort { get; set; }
        public static bool ProxyCredentialEnable { get; set; }
        public static string ProxyUser { get; set; }
        public static string ProxyPwd { get; set; }
        #endregion
        /// <summary>
        /// Starts with one free slot and a maximum of one, so only one holder at a time; a second
        /// Release without a Wait throws SemaphoreFullException.
        /// </summary>
        public static Semaphore PollLock = new Semaphore(1, 1);

        private static FileStream tmpFile = null;

        #endregion

        #region private methods

        /// <summary>
        /// Takes the first interface that is up, in the order GetAllNetworkInterfaces returns, and
        /// caches its address as uppercase hex digits with no separators.
        /// </summary>
        public static string GetMacAddress()
        {
            if (macAddr == null)
            {
                // multiple device get a same mac address. use first one
                var query = from nic in NetworkInterface.GetAllNetworkInterfaces()
                            where nic.OperationalStatus == OperationalStatus.Up
                            select nic.GetPhysicalAddress().ToString();
                macAddr = query.FirstOrDefault();
            }
            return macAddr;
        }


        /// <summary>
        /// Example: a BIMURL ending in "host:8443/" loses the slash, then the text after the last
        /// colon parses as 8443 and is cut, giving the scheme and host; URLVirtualPath "/c/#" and,
        /// for login, "/login" follow. Without a port the last colon follows the scheme, "//host"
        /// fails to parse, and nothing is cut.
        /// </summary>
        public static string GetWebURL(URLType type = URLType.none)
        {
            #region append url without user token
            string webUrl = BIMURL;
            if (webUrl.EndsWith("/"))
            {
                webUrl = webUrl.Substring(0, webUrl.Length - 1);
            }

            // discard port from server URL
            var index = webUrl.LastIndexOf(':');
            if (index >= 0)
            {
                int portNum;
                if (int.TryParse(webUrl.Substring(index + 1, webUrl.Length - index - 1), out portNum))
                {
                    webUrl = webUrl.Substring(0, index);
                }
            }
            StringBuilder sb = new StringBuilder(webUrl);
            // BIMURL, read above, leaves ServerAddress non-null on every path, so this dereference
            // depends on that read coming first.
            sb.Append(ServerConfig.ServerAddress.URLVirtualPath);

            switch (type)
            {
                case URLType.loginPC:  // for PC login directly,not use many forms
                    // Replaces the builder with raw BIMURL, so here the port and trailing slash
                    // are kept and URLVirtualPath is not used.
                    sb = new StringBuilder(BIMURL + "/c/pc/login-pc.html");
                    break;
                case URLType.login:
                    sb.Append("/login");
                    break;
                case URLType.home:
                    sb.Append("/home/mine");
                    break;
                case URLType.resetPassword:
                    sb.Append("/resetPassword");
                    break;
                case URLType.userBase:
                    sb.Append("/user/base");
                    break;
                case URLType.register:
                    sb.Append("/register");
                    break;
                case URLType.none:
                default:
                    break;
            }

            #endregion
            return sb.ToString();
        }
        /// <summary>
        /// Only home and userBase ask the server for a URL with login state, and only when the
        /// current user has a token. With no user, no token or a null result it falls back to
        /// GetWebURL. Exceptions from the request are not caught here and reach the caller.
        /// </summary>
        public static async Task<string> GetWebURLAutoLogin(URLType type)
        {
            #region 根据使用类型解析为带登录状态的url或不带登录状态的url

            string webURL;
            switch (type)
            {
                case URLType.home:
                case URLType.userBase:
                    {
                        if (GlobalResources.CurrentUser != null && !string.IsNullOrEmpty(GlobalResources.CurrentUser.token))
                        {

                            // Maps userBase to its own login type; home keeps the default.
                            SwaggerRequestHelper.WebURLAutoLoginType loginType = SwaggerRequestHelper.WebURLAutoLoginType.home;
                            if (type == URLType.userBase)
                            {
                                loginType = SwaggerRequestHelper.WebURLAutoLoginType.userBase;
                            }
                            var result = await new SwaggerRequestHelper().GetWebURLAutoLogin(loginType);
                            if (result != null)
                            {
                                return result.result;

                            }
                        }
                        webURL = GlobalResources.GetWebURL(type);
                        break;
                    }
                default:
                    {
                        webURL = GlobalResources.GetWebURL(type);
                        break;
                    }

            }
            #endregion
            return webURL;
        }
        #endregion
    }

}
