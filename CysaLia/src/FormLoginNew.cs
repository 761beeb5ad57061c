using System;
using System.Windows.Forms;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Utility;
using UserInfo = CysaLiaLib.Db.UserInfo;

namespace CysaLia
{
    /// <summary>
    /// 登录窗口: shows the web sign-in page (URLType.loginPC) and, once the page has signed in,
    /// takes the access-token and refresh-token cookies of the server and signs in with them as
    /// MidContext.autoLogin does for a saved user.
    /// </summary>
    public partial class FormLoginNew : CCWin.SkinMain
    {
        private const string accessTokenCookie = "access-token";
        private const string refreshTokenCookie = "refresh-token";

        private volatile bool loggingIn;

        public FormLoginNew()
        {
            InitializeComponent();
            this.Icon = Properties.Resources.logo1;
            this.Text = MidContext.GetString("LoginCYSALIA");
            this.TopMost = true;
        }

        /// <summary>
        /// False while a sign-in with the taken tokens runs; the window is not shown again then.
        /// </summary>
        public bool BeginLogin
        {
            get { return !loggingIn; }
        }

        public void ShowTop()
        {
            webBrowser.Navigate(GlobalResources.GetWebURL(GlobalResources.URLType.loginPC));
            this.WindowState = FormWindowState.Normal;
            this.Show();
            this.Activate();
            FormCommon.SwitchToThisWindow(Handle, true);
        }

        private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (MidContext.Context.IsReadCookie || webBrowser.Document == null)
            {
                return;
            }

            string accessToken = null;
            string refreshToken = null;
            foreach (string cookie in (webBrowser.Document.Cookie ?? "").Split(';'))
            {
                int index = cookie.IndexOf('=');
                if (index < 0)
                {
                    continue;
                }
                string name = cookie.Substring(0, index).Trim();
                if (name == accessTokenCookie)
                {
                    accessToken = cookie.Substring(index + 1).Trim();
                }
                else if (name == refreshTokenCookie)
                {
                    refreshToken = cookie.Substring(index + 1).Trim();
                }
            }

            if (!string.IsNullOrEmpty(accessToken))
            {
                MidContext.Context.IsReadCookie = true;
                Login(accessToken, refreshToken);
            }
        }

        /// <summary>
        /// Signs in with the tokens the page gave: checks them with the server, stores the user
        /// and the tokens, then goes on as a saved login, or lets the user choose the root
        /// folder when none is stored yet. The window closes on success.
        /// </summary>
        internal bool Login(string accessToken, string refreshToken)
        {
            loggingIn = true;
            try
            {
                GlobalResources.SetToken(accessToken, refreshToken);
                UserInfoBox userInfoBox = UIComponentFactory.Instance.GetUserInfoBox();
                userInfoBox.Refresh();
                if (userInfoBox.InfoStatus != UserInfoStatus.OK)
                {
                    MidContext.Context.Log.WarnFormat("Login with the page's token failed: {0}", userInfoBox.InfoStatus);
                    MidContext.Context.IsReadCookie = false;
                    return false;
                }

                userInfoBox.WriteToDB();
                userInfoBox.UpdateTokenToDB(accessToken, refreshToken);
                userInfoBox.UpdateAllLoginStatus();
                UserInfo loginUser = userInfoBox.GetUserInfoFromDB();
                if (loginUser == null)
                {
                    MidContext.Context.IsReadCookie = false;
                    return false;
                }

                if (!string.IsNullOrEmpty(loginUser.folder_path))
                {
                    MidContext.Context.autoLogin(loginUser, userInfoBox);
                }
                else
                {
                    FirstLogin(loginUser, userInfoBox);
                }
                Close();
                return true;
            }
            finally
            {
                loggingIn = false;
            }
        }

        /// <summary>
        /// No root folder stored for this user: signed in as autoLogin does, then the root folder
        /// is chosen; its OK runs FirstTimeLogin and stores the folder.
        /// </summary>
        private static void FirstLogin(UserInfo loginUser, UserInfoBox userInfoBox)
        {
            if (!HeartBeatLoop.IsRunning())
            {
                HeartBeatLoop.Run();
            }
            GlobalResources.CurrentUser = loginUser;
            GlobalResources.TokenChanged -= MidContext.Context.OnTokenChanged;
            GlobalResources.TokenChanged += MidContext.Context.OnTokenChanged;

            FormCollection forms = UIComponentFactory.Instance.GetFormCollection();
            forms.MainForm.UserInfo = userInfoBox;
            MidContext.Context.IsLogout = false;
            userInfoBox.UpdateAllLoginStatus();
            MidContext.Context.ThingsRightAfterLogin(loginUser);

            FormSelectPosition formSelectPosition = forms.SelectPositionForm;
            formSelectPosition.UserInfo = userInfoBox;
            if (formSelectPosition.SettingPositionNow == false)
            {
                FormCommon.SetFormToTop(formSelectPosition);
            }
        }
    }
}
