/*
 * Starts the client a single time per test process and gives tests helpers to drive it. Every test
 * class constructor calls ClientHost.Start; only the first call does the work. Work that touches
 * forms or MidContext is passed through OnUi, which runs it on the client's UI thread and rethrows
 * its failure to the caller. SaveUser and StoredUser write and read the user's row in config.db
 * directly, so a test can set up a sign-in and then check what the client stored. Private event
 * handlers and fields of the forms are reached by reflection through Invoke and Field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using BimServer;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Db;
using CysaLiaLib.Utility;
using Microsoft.Win32;
using Utility;
using Xunit;
using UserInfo = CysaLiaLib.Db.UserInfo;

namespace CysaLia.Tests
{
    /// <summary>
    /// One client per test process, prepared as Program.Main prepares it: app data in a temporary
    /// folder, the run's replacement server (TestServer), the xdg-open stand-in first
    /// on PATH, the autostart key, MidContext, the config database and the three start forms, all
    /// on one UI thread with a message loop. The client's state is static: every test class that
    /// drives 001 joins the collection "CysaLia client" and goes through Start.
    /// </summary>
    public static class ClientHost
    {
        /// <summary>
        /// Tel must pass CheckTelephone: CheckTelephoneNamesTheFault asserts that it gives null.
        /// </summary>
        public const string UserId = "u1", TrueName = "Alice", Tel = "13800000001";
        /// <summary>
        /// Serialises Start when constructors of several test classes call it at once.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Created on the UI thread, so Invoke on it runs delegates on that thread. It is set
        /// before the ready event, so OnUi can use it once Start returns.
        /// </summary>
        private static Control invoker;

        public static ReplacementServer Server { get; private set; }
        public static User User { get; private set; }
        public static string Home { get; private set; }
        public static string OpenLog => Path.Combine(Home, "xdg-open.log");

        public static void Start()
        {
            lock (gate)
            {
                // A set Server marks the client as started, so every later call returns here.
                if (Server != null)
                    return;
                // The "N" format gives 32 hex digits without hyphens, so each process gets its own
                // folder name.
                Home = Path.Combine(Path.GetTempPath(), "CysaLiaClient-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Home);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
                Environment.SetEnvironmentVariable("XDG_OPEN_LOG", OpenLog);
                string repo = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up from the test binaries to the first folder holding stubs. At the
                // file-system root GetDirectoryName gives null, and Path.Combine then throws
                // ArgumentNullException.
                while (!Directory.Exists(Path.Combine(repo, "stubs")))
                    repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar));
                Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
                // Creates the Run key if it is absent. ChosenRootIsCreatedAssignedAndStored opens
                // it with OpenSubKey, which gives null for a missing key.
                Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Close();

                // The client reads its server address once per process: share the run's server.
                Server = TestServer.Server;
                // Registers the test user on the server with two fresh tokens. Tests later read
                // them back as User.AccessToken and User.RefreshToken.
                User = Server.Store.AddUser(UserId, TrueName, Tel, ServerStore.NewToken(), ServerStore.NewToken());

                var ready = new ManualResetEvent(false);
                // WinForms needs an STA thread with a message loop. Application.Run with no form
                // keeps the loop going for the life of the process.
                var ui = new Thread(() =>
                {
                    invoker = new Control();
                    // Creating the control here ties its handle to this thread, which Invoke
                    // relies on.
                    invoker.CreateControl();
                    ready.Set();
                    Application.Run();
                });
                ui.SetApartmentState(ApartmentState.STA);
                // As a background thread, the UI thread does not keep the test process alive once
                // the tests end.
                ui.IsBackground = true;
                ui.Start();
                // Start must not return before invoker exists, or OnUi would dereference null.
                ready.WaitOne();

                // The context, the database and the forms are all created on the UI thread, which
                // owns the forms from then on.
                OnUi(() =>
                {
                    GlobalResources.ProductVersion = typeof(MidContext).Assembly.GetName().Version.ToString();
                    // The instance is not kept. The following lines reach the client through
                    // MidContext.Context.
                    new MidContext();
                    MidContext.Context.InitAppdataFolder();
                    // MidContext reads its texts and images from the entry assembly, which here is
                    // the test host: hand it the client's own resource sets.
                    LoadResources("CysaLia.Properties.Strings", "_stringRes", v => (string)v);
                    LoadResources("CysaLia.Properties.Images", "_imagesRes", v => (Image)v);
                    Initializer.InitializeConfigDB();
                    UIComponentFactory.Instance.GetFormCollection().InitializeForm();
                });
            }
        }

        /// <summary>
        /// Control.Invoke blocks until the delegate has run. The failure is caught inside and
        /// rethrown here, wrapped with the original as the inner exception, so an Assert failing on
        /// the UI thread fails the calling test.
        /// </summary>
        public static void OnUi(Action action)
        {
            Exception error = null;
            invoker.Invoke(new MethodInvoker(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
            }));
            if (error != null)
                throw new Exception("on the UI thread: " + error.Message, error);
        }

        /// <summary>
        /// Fills a private static dictionary of MidContext, found by name, from the client
        /// assembly's resources. Only the zh-CN set is read, with no fallback to parent cultures.
        /// Existing keys are overwritten.
        /// </summary>
        private static void LoadResources<T>(string baseName, string field, Func<object, T> convert)
        {
            // For example, "_stringRes" with T = string must be a Dictionary<string, string>, or
            // the cast throws.
            var target = (Dictionary<string, T>)typeof(MidContext).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ResourceSet set = new ResourceManager(baseName, typeof(MidContext).Assembly).GetResourceSet(new CultureInfo("zh-CN"), true, false);
            foreach (DictionaryEntry entry in set)
                target[(string)entry.Key] = convert(entry.Value);
        }

        /// <summary>The user's row in config.db, written as a sign-in leaves it.</summary>
        public static void SaveUser(string folder, bool lastLogin, bool knownTokens = true)
        {
            // With knownTokens false the row holds tokens the server never issued, which is how
            // tests get a saved user whose login has expired. folder may be null, giving a user
            // with no root folder.
            var row = new UserInfo
            {
                user_id = UserId, true_name = TrueName, user_tel = Tel,
                token = knownTokens ? User.AccessToken : ServerStore.NewToken(),
                rtoken = knownTokens ? User.RefreshToken : ServerStore.NewToken(),
                folder_path = folder, isLastLogin = lastLogin
            };
            using (var helper = new BIMDatabaseHelper(new DatabaseOperator(PathHelper.GetConfigDBPath(), false)))
            {
                // Inserts on the first save for the user and updates later, so repeated calls keep
                // a single row for UserId.
                if (helper.GetUserInfo(UserId) == null)
                    helper.InsertUserInfo(row);
                else
                    helper.UpdateUserInfo(row);
            }
        }

        /// <summary>
        /// Gives null when config.db holds no row for UserId.
        /// </summary>
        public static UserInfo StoredUser()
        {
            using (var helper = new BIMDatabaseHelper(new DatabaseOperator(PathHelper.GetConfigDBPath(), false)))
                return helper.GetUserInfo(UserId);
        }

        /// <summary>
        /// Builds the path only, without creating the folder. An example result is Home/root-
        /// followed by six hex digits, unique across tests that share Home.
        /// </summary>
        public static string NewFolder(string name)
        {
            return Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        }
    }

    /// <summary>
    /// Tests in this collection already run one at a time. DisableParallelization also keeps other
    /// collections from running beside it, since the client's state is static.
    /// </summary>
    [CollectionDefinition("CysaLia client", DisableParallelization = true)]
    public class ClientCollection { }

    [Collection("CysaLia client")]
    public class ClientStartTests
    {
        public ClientStartTests()
        {
            // Only the first constructor in the process starts the client; the others return at
            // once.
            ClientHost.Start();
        }

        [Fact]
        public void SavedUserLogsInWithRootHeartbeatAndPanelUser()
        {
            string root = ClientHost.NewFolder("root");
            Directory.CreateDirectory(root);
            ClientHost.SaveUser(root, true);

            // Runs on the UI thread because signing in can show forms.
            ClientHost.OnUi(() => MidContext.Context.InitLoginStatus());

            // The test checks the whole path of a saved last login with an existing root: current
            // user, root path, not logged out, heartbeat running, name on the main form and the
            // row still marked as last login.
            Assert.Equal(ClientHost.UserId, GlobalResources.CurrentUser.user_id);
            Assert.Equal(root, GlobalResources.RootPath);
            Assert.False(MidContext.Context.IsLogout);
            Assert.True(HeartBeatLoop.IsRunning());
            Assert.Equal(ClientHost.TrueName, UIComponentFactory.Instance.GetFormCollection().MainForm.UserInfo.CurrentUserInfo.trueName);
            Assert.True(ClientHost.StoredUser().isLastLogin);
        }

        [Fact]
        public void NoSavedOrValidUserShowsSignIn()
        {
            FormCollection forms = UIComponentFactory.Instance.GetFormCollection();
            string root = ClientHost.NewFolder("root");
            Directory.CreateDirectory(root);

            // Nobody marked as last signed in.
            ClientHost.SaveUser(root, false);
            // Each case hides the login form afterwards, so the next Visible check reflects only
            // the call before it.
            ClientHost.OnUi(() => MidContext.Context.InitLoginStatus());
            Assert.True(forms.LoginForm.Visible);
            ClientHost.OnUi(() => forms.LoginForm.Hide());

            // A saved user whose tokens the server no longer knows.
            ClientHost.SaveUser(root, true, false);
            ClientHost.OnUi(() => MidContext.Context.InitLoginStatus());
            Assert.True(forms.LoginForm.Visible);
            // With tokens the server does not know, the login form appears and the user info box
            // reports LOGIN_EXPIRE.
            Assert.Equal(UserInfoStatus.LOGIN_EXPIRE, UIComponentFactory.Instance.GetUserInfoBox().InfoStatus);
            ClientHost.OnUi(() => forms.LoginForm.Hide());
        }

        [Fact]
        public void CheckTelephoneNamesTheFault()
        {
            // The call is made off the UI thread. Empty input and two malformed 11-digit numbers
            // each give an error text, and a valid number gives null.
            Assert.Equal("请输入手机号码", MidContext.Context.CheckTelephone(""));
            Assert.Equal("手机号码格式不正确", MidContext.Context.CheckTelephone("12345678901"));
            Assert.Equal("手机号码格式不正确", MidContext.Context.CheckTelephone("15412345678"));
            Assert.Null(MidContext.Context.CheckTelephone(ClientHost.Tel));
        }

        [Fact]
        public void UserInfoBoxStoresUserAndToken()
        {
            // Known tokens are set first so Refresh can reach the server and end in OK.
            GlobalResources.SetToken(ClientHost.User.AccessToken, ClientHost.User.RefreshToken);
            var box = new UserInfoBox();
            box.Refresh();
            Assert.Equal(UserInfoStatus.OK, box.InfoStatus);

            box.WriteToDB();
            // Called after WriteToDB, this overwrites only the tokens of the stored row. The later
            // asserts check that the phone number and name survive it.
            box.UpdateTokenToDB("access-after-refresh", "refresh-after-refresh");

            UserInfo stored = box.GetUserInfoFromDB();
            Assert.Equal(ClientHost.Tel, stored.user_tel);
            Assert.Equal(ClientHost.TrueName, stored.true_name);
            Assert.Equal("access-after-refresh", stored.token);
            Assert.Equal("refresh-after-refresh", stored.rtoken);
        }

        [Fact]
        public void UserInfoBoxWithoutTheServiceUserWorksOnTheSignedInRow()
        {
            // The row is saved with isLastLogin false. The assert below expects true, so
            // UpdateAllLoginStatus must set it on the row of GlobalResources.CurrentUser.
            ClientHost.SaveUser(ClientHost.NewFolder("root"), false);
            GlobalResources.CurrentUser = ClientHost.StoredUser();
            // Tokens the server does not know, so the box has no service user and
            // GetUserInfoFromDB gives null.
            GlobalResources.SetToken(ServerStore.NewToken(), ServerStore.NewToken());
            try
            {
                var box = new UserInfoBox();
                box.UpdateTokenToDB("access-offline", "refresh-offline");
                box.UpdateAllLoginStatus();
                Assert.Null(box.GetUserInfoFromDB());
                UserInfo stored = ClientHost.StoredUser();
                Assert.Equal(new object[] { "access-offline", "refresh-offline", true }, new object[] { stored.token, stored.rtoken, stored.isLastLogin });
            }
            finally
            {
                // Restores u1's real tokens for the tests that follow.
                GlobalResources.SetToken(ClientHost.User.AccessToken, ClientHost.User.RefreshToken);
            }
        }

        [Fact]
        public void SelectPositionKeepsTheChosenDriveAndListsDrivesUnderThePathBox()
        {
            FormSelectPosition form = UIComponentFactory.Instance.GetFormCollection().SelectPositionForm;
            ClientHost.OnUi(() =>
            {
                form.Show();
                // The UserPanel is passed as the sender, as a click on a drive item would pass it.
                // The Paint handler gets the Graphics of a 10 by 10 bitmap with an empty clip
                // rectangle.
                Invoke(form, "panelItem_click", new OverrideControl.UserPanel { PathText = "chosen", AvailText = "chosen space" }, EventArgs.Empty);
                using (var image = new Bitmap(10, 10))
                using (Graphics g = Graphics.FromImage(image))
                    Invoke(form, "panel_Path_Paint", null, new PaintEventArgs(g, Rectangle.Empty));
                Assert.Equal("chosen", Field(form, "rootPath"));
                Assert.Equal("chosen space", form.Controls["lblAvailable"].Text);

                Control path = form.Controls["panel_Path"];
                Invoke(form, "panel_Path_MouseDown", null, null);
                Form list = (Form)Field(form, "dropDownForm");
                // The drop-down list must sit at screen coordinates one pixel left of the path
                // box's left edge and at its bottom.
                Assert.Equal(form.PointToScreen(new Point(path.Left - 1, path.Bottom)), list.Location);
                list.Hide();
                form.Hide();
            });
        }

        [Fact]
        public void ChosenRootIsCreatedAssignedAndStored()
        {
            string root = ClientHost.NewFolder("chosen");
            GlobalResources.SetToken(ClientHost.User.AccessToken, ClientHost.User.RefreshToken);
            // A null folder means the user has no root yet, which is the state in which a root is
            // chosen.
            ClientHost.SaveUser(null, true);
            FormCollection forms = UIComponentFactory.Instance.GetFormCollection();

            ClientHost.OnUi(() =>
            {
                UserInfoBox box = UIComponentFactory.Instance.GetUserInfoBox();
                box.Refresh();
                UserInfo user = box.GetUserInfoFromDB();
                GlobalResources.CurrentUser = user;
                MidContext.Context.ThingsRightAfterLogin(user);

                FormSelectPosition form = forms.SelectPositionForm;
                form.UserInfo = box;
                var item = new OverrideControl.UserPanel { PathText = root };
                Invoke(form, "panelItem_click", item, EventArgs.Empty);
                // After OK, the test expects the folder to be created, set as RootPath, stored as
                // folder_path, the executable registered under the Run key, and the folder passed
                // to xdg-open.
                Invoke(form, "picBox_OK_Click", null, EventArgs.Empty);
            });

            Assert.True(Directory.Exists(root));
            Assert.Equal(root, GlobalResources.RootPath);
            Assert.Equal(root, ClientHost.StoredUser().folder_path);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal(Application.ExecutablePath, run.GetValue(GlobalResources.ProcessName));
            Assert.Contains(root, File.ReadAllText(ClientHost.OpenLog));
        }

        /// <summary>
        /// Finds only non-public instance methods. A wrong name gives null, and the call then
        /// throws NullReferenceException.
        /// </summary>
        private static void Invoke(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>
        /// Reads non-public instance fields only. A wrong name fails with NullReferenceException.
        /// </summary>
        private static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }
    }
}
