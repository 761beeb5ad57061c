/*
 * Tests the windows the client opens from its main form, settings and update paths, each driven as
 * its buttons drive it. All form work runs on the UI thread that ClientHost owns, through OnUi.
 * Most tests start with SignIn, which saves a fresh root and a last-login row and then replays the
 * start-up sign-in. Global state a test changes, such as tokens, rootPath, the server version or
 * the notify setting, is put back in finally blocks or at the end, because the client is shared by
 * every test in the process. Results that arrive on other threads are polled through WaitFor,
 * imported from TestServer.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CysaLia.NoticeForm;
using CysaLia.Update;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Utility;
using Utility;
using Xunit;

using static CysaLia.Tests.TestServer;

namespace CysaLia.Tests
{
    /// <summary>
    /// The windows FormMain and MidContext open (issue 9), driven on the client's UI thread as
    /// their buttons drive them.
    /// </summary>
    [Collection("CysaLia client")]
    public class ClientWindowsTests
    {
        public ClientWindowsTests()
        {
            // Only the first constructor in the process starts the client; the others return at
            // once.
            ClientHost.Start();
        }

        /// <summary>Signs u1 in with a saved root, as a start with a saved login does.</summary>
        private static UserInfoBox SignIn()
        {
            string root = ClientHost.NewFolder("root");
            Directory.CreateDirectory(root);
            ClientHost.SaveUser(root, true);
            ClientHost.OnUi(() => MidContext.Context.InitLoginStatus());
            // Fails at once when the saved login did not take, instead of letting later asserts
            // fail with less clear messages.
            Assert.False(MidContext.Context.IsLogout);
            return UIComponentFactory.Instance.GetUserInfoBox();
        }

        private static T Find<T>(Control form, string name) where T : Control
        {
            // Searches every descendant control. Single throws when the name matches no control or
            // more than one.
            return (T)form.Controls.Find(name, true).Single();
        }

        private static void Click(object form, string handler)
        {
            // Passes a null sender and EventArgs.Empty, so handlers that read the sender cannot be
            // driven this way.
            form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        [Fact]
        public void TokensFromTheSignInPageSignInAsASavedLoginDoes()
        {
            FormCollection forms = UIComponentFactory.Instance.GetFormCollection();
            string root = ClientHost.NewFolder("root");
            Directory.CreateDirectory(root);
            // The row keeps the root but holds tokens the server never issued and is not marked as
            // last login. Only the Login call below can make it valid.
            ClientHost.SaveUser(root, false, false);
            // Gives the server's current tokens for u1, which the second Login call uses.
            BimServer.User signedIn = ClientHost.Server.Store.SignIn(ClientHost.UserId);
            bool ok = true;

            // The form is shown first, so Visible after the failed Login shows the form stayed
            // open.
            ClientHost.OnUi(() => { forms.LoginForm.ShowTop(); ok = forms.LoginForm.Login("unknown", "unknown"); });
            Assert.False(ok);
            Assert.True(forms.LoginForm.Visible);

            ClientHost.OnUi(() => ok = forms.LoginForm.Login(signedIn.AccessToken, signedIn.RefreshToken));
            Assert.True(ok);
            Assert.False(forms.LoginForm.Visible);
            Assert.False(MidContext.Context.IsLogout);
            Assert.Equal(root, GlobalResources.RootPath);
            // After a successful Login the row holds the page's tokens and is marked as last
            // login, and the root stored earlier is reused.
            Assert.Equal(new object[] { signedIn.AccessToken, signedIn.RefreshToken, true },
                new object[] { ClientHost.StoredUser().token, ClientHost.StoredUser().rtoken, ClientHost.StoredUser().isLastLogin });

            // A user without a stored root folder chooses one.
            BimServer.User newcomer = ClientHost.Server.Store.AddUser("u9", "Nina", "13800000019", BimServer.ServerStore.NewToken(), BimServer.ServerStore.NewToken());
            ClientHost.OnUi(() => ok = forms.LoginForm.Login(newcomer.AccessToken, newcomer.RefreshToken));
            Assert.True(ok);
            Assert.Equal("u9", GlobalResources.CurrentUser.user_id);
            Assert.False(MidContext.Context.IsLogout);
            Assert.True(forms.SelectPositionForm.Visible);
            ClientHost.OnUi(() => forms.SelectPositionForm.Hide());
        }

        [Fact]
        public void SettingsAreStoredAndReadBackAtTheNextSignIn()
        {
            UserInfoBox box = SignIn();
            FormCollection forms = UIComponentFactory.Instance.GetFormCollection();
            ClientHost.OnUi(() =>
            {
                using (var settings = new FormSettings(forms.LoginForm, box))
                {
                    Assert.Equal(ClientHost.TrueName, Find<Label>(settings, "lblUserName").Text);
                    Find<CheckBox>(settings, "chkNotifyWindow").Checked = false;
                    Find<CheckBox>(settings, "chkProxyEnable").Checked = true;
                    Find<TextBox>(settings, "txtProxyAddress").Text = "proxy.local";
                    Find<TextBox>(settings, "txtProxyPort").Text = "3128";
                    Find<CheckBox>(settings, "chkProxyCredential").Checked = true;
                    Find<TextBox>(settings, "txtProxyUser").Text = "bob";
                    Find<TextBox>(settings, "txtProxyPwd").Text = "secret";
                    // OK stores the values and copies them into GlobalResources, as the two
                    // asserts after it check.
                    Click(settings, "btnOK_Click");
                }
            });
            Assert.False(GlobalResources.EnableNotifyWindow);
            Assert.Equal(3128, GlobalResources.ProxyPort);

            // A later sign-in reads them from the user database again.
            GlobalResources.EnableNotifyWindow = true;
            GlobalResources.ProxyEnable = false;
            GlobalResources.ProxyAddress = GlobalResources.ProxyUser = GlobalResources.ProxyPwd = "";
            GlobalResources.ProxyPort = 0;
            ClientHost.OnUi(() => MidContext.Context.InitLoginStatus());
            Assert.False(GlobalResources.EnableNotifyWindow);
            Assert.True(GlobalResources.ProxyEnable && GlobalResources.ProxyCredentialEnable);
            Assert.Equal(new object[] { "proxy.local", 3128, "bob", "secret" },
                new object[] { GlobalResources.ProxyAddress, GlobalResources.ProxyPort, GlobalResources.ProxyUser, GlobalResources.ProxyPwd });

            ClientHost.OnUi(() =>
            {
                using (var settings = new FormSettings(forms.LoginForm, box))
                {
                    Find<CheckBox>(settings, "chkNotifyWindow").Checked = true;
                    Find<CheckBox>(settings, "chkProxyEnable").Checked = false;
                    // SaveSettings is called directly here, and it leaves notify on and the proxy
                    // off for the tests that follow.
                    settings.SaveSettings();
                }
            });
            Assert.True(GlobalResources.EnableNotifyWindow);
            Assert.False(GlobalResources.ProxyEnable);
        }

        [Fact]
        public void LogoutSignsOutEverywhereAndTheNextStartAsksToSignIn()
        {
            UserInfoBox box = SignIn();
            FormCollection forms = UIComponentFactory.Instance.GetFormCollection();
            try
            {
                ClientHost.OnUi(() => Click(new FormSettings(forms.LoginForm, box), "btnLogout_Click"));

                // The test checks that logout reaches every layer: context, heartbeat, user
                // database, the server's refresh token and the stored row. The row is left with an
                // empty token and not marked as last login.
                Assert.True(MidContext.Context.IsLogout);
                Assert.False(HeartBeatLoop.IsRunning());
                Assert.Null(GlobalResources.UserDataBaseOperator);
                Assert.Null(ClientHost.Server.Store.FindUser(ClientHost.UserId).RefreshToken);
                Assert.Equal("", ClientHost.StoredUser().token);
                Assert.False(ClientHost.StoredUser().isLastLogin);
                Assert.True(forms.LoginForm.Visible);

                ClientHost.OnUi(() => forms.LoginForm.Hide());
                // A later start must ask to sign in again and stay logged out.
                ClientHost.OnUi(() => MidContext.Context.InitLoginStatus());
                Assert.True(forms.LoginForm.Visible);
                Assert.True(MidContext.Context.IsLogout);
            }
            finally
            {
                ClientHost.OnUi(() => forms.LoginForm.Hide());
                // Gives u1 tokens again on the server, because logout cleared its refresh token.
                ClientHost.Server.Store.SignIn(ClientHost.UserId);
            }
        }

        [Fact]
        public void SignToolBeforeARootFolderIsSetDoesNotThrow()
        {
            SignIn();
            // Mono lets AppSettings be set in place: the sign tool beside the tests, by full path.
            ConfigurationManager.AppSettings["SignToolRelativePath"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BIMSignTool.exe");
            FieldInfo root = typeof(GlobalResources).GetField("rootPath", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = root.GetValue(null);
            // Clears the private static root so the click runs with no root folder. The finally
            // block puts the old value back.
            root.SetValue(null, "");
            try
            {
                Assert.True(File.Exists(Path.Combine(Application.StartupPath, ConfigurationManager.AppSettings["SignToolRelativePath"])));
                // The handler must not throw with an empty root; OnUi would rethrow any failure
                // here.
                ClientHost.OnUi(() => Click(UIComponentFactory.Instance.GetFormCollection().MainForm, "OnUserPicBoxSignToolClick"));
            }
            finally
            {
                root.SetValue(null, saved);
            }
        }

        [Fact]
        public void FeedbackWithTheLogArrivesAtTheServer()
        {
            SignIn();
            // Writes a file into the app data folder so that attaching the log has something to
            // send.
            File.WriteAllText(Path.Combine(PathHelper.GetAppDataPath(), "feedback-test.log"), "a log line");
            // The Guid makes the text unique, so exactly one server record matches it.
            string text = "feedback " + Guid.NewGuid().ToString("N");
            FormFeedback form = null;
            ClientHost.OnUi(() =>
            {
                FormFeedback.ShowForm();
                form = Application.OpenForms.OfType<FormFeedback>().Single();
                Find<TextBox>(form, "txtContent").Text = text;
                Assert.True(Find<CheckBox>(form, "chkAttachLog").Checked);
                form.Send();
            });

            // The store's logs are copied with ToList before each search.
            Assert.True(WaitFor(() => ClientHost.Server.Store.Logs.ToList().Any(l => l.Content == text)));
            var record = ClientHost.Server.Store.Logs.ToList().Single(l => l.Content == text);
            // The server record must have type "2", a file size above zero and a stored object for
            // the attached log.
            Assert.Equal("2", record.Type);
            Assert.True(record.FileSize > 0);
            Assert.True(File.Exists(ClientHost.Server.Store.ObjectPath(record.NosName)));
            string result = null;
            // The result label is read on the UI thread on each try, until it shows the success
            // text.
            Assert.True(WaitFor(() => { ClientHost.OnUi(() => result = Find<Label>(form, "lblResult").Text); return result == MidContext.GetString("FeedbackSucceeded"); }));
            ClientHost.OnUi(() => form.Close());
        }

        [Fact]
        public void UpdateCheckAsksOnlyWhenTheServerOffersANewerVersion()
        {
            string package = Path.Combine(ClientHost.Home, "update.zip");
            File.WriteAllBytes(package, new byte[] { 1 });
            try
            {
                // 999.0.0 is meant to be newer than the client, so the check must ask with the
                // FormSelect prompt.
                ClientHost.Server.Store.SetVersion("999.0.0", package);
                List<Form> asked = CheckForUpdate();
                FormSelect prompt = Assert.IsType<FormSelect>(Assert.Single(asked));
                Assert.Equal("发现有新版本,确定升级程序?", prompt.Text);

                ClientHost.Server.Store.SetVersion(null, null);
                asked = CheckForUpdate();
                // With no version offered, a single modal dialog still appears, but it is not the
                // upgrade prompt.
                Assert.DoesNotContain(asked, f => f is FormSelect);
                Assert.Single(asked);
            }
            finally
            {
                ClientHost.Server.Store.SetVersion(null, null);
            }
        }

        /// <summary>"Check for update" in the settings; every dialog it opens is answered Cancel.</summary>
        private static List<Form> CheckForUpdate()
        {
            var seen = new List<Form>();
            ClientHost.OnUi(() =>
            {
                // The timer ticks on the UI thread every 200 ms, including while a modal dialog
                // runs its own loop. Each new visible modal form is recorded once and closed by
                // setting DialogResult to Cancel.
                var answer = new System.Windows.Forms.Timer { Interval = 200 };
                answer.Tick += (s, e) =>
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !seen.Contains(f)).ToList())
                    {
                        seen.Add(open);
                        open.DialogResult = DialogResult.Cancel;
                    }
                };
                answer.Start();
                // This runs synchronously and returns only after each dialog it opened has been
                // answered, so the timer can be disposed right after.
                CysaLiaUpdate.updateDealer(null, CysaLiaUpdate.CHECKUPDATE_MANUAL);
                answer.Dispose();
            });
            return seen;
        }

        [Fact]
        public void SuspensionKeepsErrorNoticesUntilClosedByType()
        {
            ClientHost.OnUi(() =>
            {
                GlobalResources.EnableNotifyWindow = true;
                FormSuspension.init();
                // Two notices of type 2 keep one entry, now holding the later solution "again",
                // with type 1 after it in the order [2, 1].
                FormSuspension.newNotify(new NotifyItem(2, "网络连接异常,无法进行同步", "请查看计算机网络或防火墙设置"));
                FormSuspension.newNotify(new NotifyItem(1, "存储空间不足,无法进行同步!", "请尝试清理磁盘空间"));
                FormSuspension.newNotify(new NotifyItem(2, "网络连接异常", "again"));
                FormSuspension bubble = Application.OpenForms.OfType<FormSuspension>().Single();
                Assert.True(bubble.Visible);
                Assert.Equal(new[] { 2, 1 }, Errors(bubble).Select(i => i.type));
                Assert.Equal("again", Errors(bubble)[0].errorSolution);

                // Closing by type removes only that type's entries. The bubble is hidden once none
                // are left.
                FormSuspension.closeErrorNotifyForm(2);
                Assert.Equal(new[] { 1 }, Errors(bubble).Select(i => i.type));
                FormSuspension.closeErrorNotifyForm(1);
                Assert.False(bubble.Visible);

                GlobalResources.EnableNotifyWindow = false;
                // With the notify window disabled, a new notice neither shows the bubble nor
                // counts as a new notice.
                FormSuspension.newNotify(new NotifyItem(2, "网络连接异常", ""));
                Assert.False(bubble.Visible);
                Assert.False(FormSuspension.haveNewNotify());
                // Turned back on for the tests that follow.
                GlobalResources.EnableNotifyWindow = true;
            });
        }

        [Fact]
        public void LostAndRestoredNetworkShowsAndClosesItsNotice()
        {
            SignIn();
            GlobalResources.EnableNotifyWindow = true;
            Func<List<NotifyItem>> shown = () =>
            {
                List<NotifyItem> items = null;
                // Collects the error items of each visible bubble, reading the forms on the UI
                // thread.
                ClientHost.OnUi(() => items = Application.OpenForms.OfType<FormSuspension>().Where(f => f.Visible).SelectMany(Errors).ToList());
                return items;
            };

            // After logout exactly one error notice, of type 2, is visible; after logging back in,
            // none is.
            CysaLiaLib.Connection.NimHelper.Instance.Logout();
            Assert.Equal(2, Assert.Single(shown()).type);

            CysaLiaLib.Connection.NimHelper.Instance.Login(ClientHost.UserId);
            Assert.Empty(shown());
        }

        private static List<NotifyItem> Errors(Form bubble)
        {
            // Only error views count. Their info objects are cast to NotifyItem, and the cast
            // throws if an info object is some other type.
            return bubble.Controls.OfType<UserControlNotifyView>().Where(v => v.getViewType() == UserControlNotifyView.TYPE_ERRORPC)
                .Select(v => (NotifyItem)v.getViewInfo()).ToList();
        }
    }
}
