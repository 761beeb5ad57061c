/*
 * Shows the signed-in account, the notice-window switch, the proxy fields and the version, filled
 * from GlobalResources when the window is built. OK writes the switch and proxy through
 * BIMDatabaseHelper and then calls Initializer.ReadCurrentUserSettings so GlobalResources picks
 * them up; Cancel closes without saving. Logout signs out at the server, clears the stored token
 * and cookie, and shows the sign-in window again. That window comes from the constructor, or from
 * the form collection when the one handed in is disposed.
 */
using System;
using System.Windows.Forms;
using CysaLia.Update;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Db;
using CysaLiaLib.Utility;

namespace CysaLia
{
    /// <summary>
    /// 设置: the account with logout, the notice-window switch, the proxy, and the update check.
    /// Switch and proxy are kept in the user database and read back into GlobalResources.
    /// </summary>
    internal partial class FormSettings : CCWin.SkinMain
    {
        /// <summary>
        /// Kept only to be shown again after logout; see btnLogout_Click.
        /// </summary>
        private readonly FormLoginNew loginForm;
        private readonly UserInfoBox userInfo;

        public FormSettings(FormLoginNew login, UserInfoBox user)
        {
            loginForm = login;
            userInfo = user;
            // InitializeComponent must run first, since InitTexts and LoadSettings write into the
            // controls it creates.
            InitializeComponent();
            this.Icon = Properties.Resources.logo1;
            this.Text = MidContext.GetString("Settings");
            InitTexts();
            LoadSettings();
        }

        private void InitTexts()
        {
            tabAccount.Text = MidContext.GetString("SettingsAccount");
            tabNotice.Text = MidContext.GetString("SettingsNotice");
            tabProxy.Text = MidContext.GetString("SettingsProxy");
            tabAbout.Text = MidContext.GetString("SettingsAbout");
            chkNotifyWindow.Text = MidContext.GetString("SettingsNotifyWindow");
            chkProxyEnable.Text = MidContext.GetString("SettingsProxyEnable");
            lblProxyAddress.Text = MidContext.GetString("SettingsProxyAddress");
            lblProxyPort.Text = MidContext.GetString("SettingsProxyPort");
            chkProxyCredential.Text = MidContext.GetString("SettingsProxyCredential");
            lblProxyUser.Text = MidContext.GetString("SettingsProxyUser");
            lblProxyPwd.Text = MidContext.GetString("SettingsProxyPwd");
            lblVersion.Text = string.Format(MidContext.GetString("SettingsVersion"), GlobalResources.ProductVersion);
            btnLogout.ImageText = MidContext.GetString("SettingsLogout");
            btnCheckUpdate.ImageText = MidContext.GetString("SettingsCheckUpdate");
            btnOK.ImageText = MidContext.GetString("SettingsOK");
            btnCancel.ImageText = MidContext.GetString("Cancel");
            foreach (OverrideControl.UserPictureBox button in new[] { btnLogout, btnCheckUpdate, btnOK, btnCancel })
            {
                button.TextColor = GlobalResources.CommonColor;
            }
        }

        private void LoadSettings()
        {
            if (userInfo != null && userInfo.CurrentUserInfo != null)
            {
                lblUserName.Text = userInfo.CurrentUserInfo.trueName;
                lblUserTel.Text = userInfo.CurrentUserInfo.userTel;
            }

            chkNotifyWindow.Checked = GlobalResources.EnableNotifyWindow;
            chkProxyEnable.Checked = GlobalResources.ProxyEnable;
            txtProxyAddress.Text = GlobalResources.ProxyAddress;
            // A port of 0 is shown as an empty box; SaveSettings turns an empty or unparsable box
            // back into 0.
            txtProxyPort.Text = GlobalResources.ProxyPort == 0 ? "" : GlobalResources.ProxyPort.ToString();
            chkProxyCredential.Checked = GlobalResources.ProxyCredentialEnable;
            txtProxyUser.Text = GlobalResources.ProxyUser;
            txtProxyPwd.Text = GlobalResources.ProxyPwd;
            // Setting Checked raises CheckedChanged only when the value changes, so if both boxes
            // load unchecked the handler never runs; calling it here sets the enabled states
            // either way.
            OnProxyChecksChanged(null, EventArgs.Empty);
        }

        private void OnProxyChecksChanged(object sender, EventArgs e)
        {
            // Address, port and the credential box follow the proxy switch; user and password need
            // both switches, so proxy on with credential off leaves them disabled.
            txtProxyAddress.Enabled = txtProxyPort.Enabled = chkProxyCredential.Enabled = chkProxyEnable.Checked;
            txtProxyUser.Enabled = txtProxyPwd.Enabled = chkProxyEnable.Checked && chkProxyCredential.Checked;
        }

        /// <summary>
        /// Writes switch and proxy into the user database and reads them back into
        /// GlobalResources, as a sign-in does.
        /// </summary>
        internal void SaveSettings()
        {
            int port;
            // A failed parse leaves port at 0, so text such as "abc" is stored as 0.
            int.TryParse(txtProxyPort.Text.Trim(), out port);
            using (BIMDatabaseHelper helper = new BIMDatabaseHelper())
            {
                helper.SetNotificationWindowEnabled(chkNotifyWindow.Checked);
                helper.proxyEnable = chkProxyEnable.Checked;
                helper.proxyAddress = txtProxyAddress.Text.Trim();
                helper.proxyPort = port;
                helper.proxyCredentialEnable = chkProxyCredential.Checked;
                // Address and port are trimmed, while user name and password are stored as typed.
                helper.proxyUser = txtProxyUser.Text;
                helper.proxyPwd = txtProxyPwd.Text;
            }
            // Runs after the helper's using block has ended, and reads the stored values back into
            // GlobalResources.
            Initializer.ReadCurrentUserSettings();
        }

        /// <summary>
        /// Logs out at the server, stops the heartbeat, clears the stored token, the last-login
        /// mark and the sign-in cookie, and marks the client logged out, which stops sync and
        /// puts the tray back to "sign in"; then the sign-in window shows.
        /// </summary>
        internal void Logout()
        {
            try
            {
                // Wait blocks the UI thread until the server answers; a failure, which Wait wraps
                // in an AggregateException, is only logged, so the local logout still happens.
                new BIMSession().Logout().Wait();
            }
            catch (Exception ex)
            {
                MidContext.Context.Log.Error("Server logout failed.", ex);
            }
            HeartBeatLoop.Stop();

            userInfo.UpdateTokenToDB("", "");
            userInfo.UpdateLastLoginToDB(false);
            FormCommon.ClearIECookie();

            MidContext.Context.IsLogout = true;
            GlobalResources.UserDataBaseOperator = null;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                // A failure while saving is only logged and the window closes anyway, so the user
                // sees no message.
                SaveSettings();
            }
            catch (Exception ex)
            {
                MidContext.Context.Log.Error("Fail to save settings", ex);
            }
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnLogout_Click(object sender, EventArgs e)
        {
            // The settings window closes before the logout runs; if the sign-in window handed in
            // has since been disposed, the form collection's LoginForm is shown instead.
            Close();
            Logout();
            (loginForm.IsDisposed ? UIComponentFactory.Instance.GetFormCollection().LoginForm : loginForm).ShowTop();
        }

        private void btnCheckUpdate_Click(object sender, EventArgs e)
        {
            // Starts the update check in its manual mode, with this window passed along.
            CysaLiaUpdate.updateDealer(this, CysaLiaUpdate.CHECKUPDATE_MANUAL);
        }
    }
}
