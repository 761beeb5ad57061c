namespace CysaLia
{
    partial class FormSettings
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tabSettings = new OverrideControl.UserTabControl();
            this.tabAccount = new System.Windows.Forms.TabPage();
            this.tabNotice = new System.Windows.Forms.TabPage();
            this.tabProxy = new System.Windows.Forms.TabPage();
            this.tabAbout = new System.Windows.Forms.TabPage();
            this.lblUserName = new System.Windows.Forms.Label();
            this.lblUserTel = new System.Windows.Forms.Label();
            this.btnLogout = new OverrideControl.UserPictureBox();
            this.chkNotifyWindow = new System.Windows.Forms.CheckBox();
            this.chkProxyEnable = new System.Windows.Forms.CheckBox();
            this.lblProxyAddress = new System.Windows.Forms.Label();
            this.txtProxyAddress = new OverrideControl.UserTextBoxs();
            this.lblProxyPort = new System.Windows.Forms.Label();
            this.txtProxyPort = new OverrideControl.UserTextBoxs();
            this.chkProxyCredential = new System.Windows.Forms.CheckBox();
            this.lblProxyUser = new System.Windows.Forms.Label();
            this.txtProxyUser = new OverrideControl.UserTextBoxs();
            this.lblProxyPwd = new System.Windows.Forms.Label();
            this.txtProxyPwd = new OverrideControl.UserTextBoxPwd();
            this.lblVersion = new System.Windows.Forms.Label();
            this.btnCheckUpdate = new OverrideControl.UserPictureBox();
            this.btnOK = new OverrideControl.UserPictureBox();
            this.btnCancel = new OverrideControl.UserPictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.btnLogout)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.btnCheckUpdate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.btnOK)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.btnCancel)).BeginInit();
            this.tabSettings.SuspendLayout();
            this.SuspendLayout();
            // tabSettings
            this.tabSettings.ItemSize = new System.Drawing.Size(44, 110);
            this.tabSettings.Location = new System.Drawing.Point(0, 0);
            this.tabSettings.Name = "tabSettings";
            this.tabSettings.Size = new System.Drawing.Size(520, 290);
            this.tabSettings.TabFont = new System.Drawing.Font("微软雅黑", 10.5F);
            this.tabSettings.TabSelectedFontColor = System.Drawing.ColorTranslator.FromHtml("#2c2e3b");
            this.tabAccount.BackColor = System.Drawing.Color.White;
            this.tabAccount.Name = "tabAccount";
            this.tabSettings.Controls.Add(this.tabAccount);
            this.tabNotice.BackColor = System.Drawing.Color.White;
            this.tabNotice.Name = "tabNotice";
            this.tabSettings.Controls.Add(this.tabNotice);
            this.tabProxy.BackColor = System.Drawing.Color.White;
            this.tabProxy.Name = "tabProxy";
            this.tabSettings.Controls.Add(this.tabProxy);
            this.tabAbout.BackColor = System.Drawing.Color.White;
            this.tabAbout.Name = "tabAbout";
            this.tabSettings.Controls.Add(this.tabAbout);
            // lblUserName
            this.lblUserName.Location = new System.Drawing.Point(20, 25);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Size = new System.Drawing.Size(260, 28);
            this.lblUserName.Font = new System.Drawing.Font("微软雅黑", 13.5F);
            this.tabAccount.Controls.Add(this.lblUserName);
            // lblUserTel
            this.lblUserTel.Location = new System.Drawing.Point(20, 58);
            this.lblUserTel.Name = "lblUserTel";
            this.lblUserTel.Size = new System.Drawing.Size(260, 24);
            this.lblUserTel.Font = new System.Drawing.Font("微软雅黑", 10.5F);
            this.lblUserTel.ForeColor = System.Drawing.ColorTranslator.FromHtml("#b3b3b3");
            this.tabAccount.Controls.Add(this.lblUserTel);
            // btnLogout
            this.btnLogout.Location = new System.Drawing.Point(20, 100);
            this.btnLogout.Name = "btnLogout";
            this.btnLogout.Size = new System.Drawing.Size(95, 40);
            this.btnLogout.Image = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.btnLogout.ImageClick = global::CysaLia.Properties.Resources.userPic_Logout_ImageClick;
            this.btnLogout.ImageHover = global::CysaLia.Properties.Resources.userPic_Logout_ImageHover;
            this.btnLogout.ImageNormal = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.btnLogout.TabStop = false;
            this.btnLogout.TextFont = new System.Drawing.Font("微软雅黑", 10.5F);
            this.btnLogout.Click += new System.EventHandler(this.btnLogout_Click);
            this.tabAccount.Controls.Add(this.btnLogout);
            // chkNotifyWindow
            this.chkNotifyWindow.Location = new System.Drawing.Point(20, 25);
            this.chkNotifyWindow.Name = "chkNotifyWindow";
            this.chkNotifyWindow.Size = new System.Drawing.Size(280, 26);
            this.chkNotifyWindow.Font = new System.Drawing.Font("微软雅黑", 10.5F);
            this.tabNotice.Controls.Add(this.chkNotifyWindow);
            // chkProxyEnable
            this.chkProxyEnable.Location = new System.Drawing.Point(20, 15);
            this.chkProxyEnable.Name = "chkProxyEnable";
            this.chkProxyEnable.Size = new System.Drawing.Size(280, 26);
            this.chkProxyEnable.Font = new System.Drawing.Font("微软雅黑", 10.5F);
            this.chkProxyEnable.CheckedChanged += new System.EventHandler(this.OnProxyChecksChanged);
            this.tabProxy.Controls.Add(this.chkProxyEnable);
            // lblProxyAddress
            this.lblProxyAddress.Location = new System.Drawing.Point(20, 52);
            this.lblProxyAddress.Name = "lblProxyAddress";
            this.lblProxyAddress.Size = new System.Drawing.Size(80, 24);
            this.lblProxyAddress.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.tabProxy.Controls.Add(this.lblProxyAddress);
            // txtProxyAddress
            this.txtProxyAddress.Location = new System.Drawing.Point(100, 50);
            this.txtProxyAddress.Name = "txtProxyAddress";
            this.txtProxyAddress.Size = new System.Drawing.Size(190, 24);
            this.txtProxyAddress.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.tabProxy.Controls.Add(this.txtProxyAddress);
            // lblProxyPort
            this.lblProxyPort.Location = new System.Drawing.Point(20, 84);
            this.lblProxyPort.Name = "lblProxyPort";
            this.lblProxyPort.Size = new System.Drawing.Size(80, 24);
            this.lblProxyPort.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.tabProxy.Controls.Add(this.lblProxyPort);
            // txtProxyPort
            this.txtProxyPort.Location = new System.Drawing.Point(100, 82);
            this.txtProxyPort.Name = "txtProxyPort";
            this.txtProxyPort.Size = new System.Drawing.Size(80, 24);
            this.txtProxyPort.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.txtProxyPort.MaxLength = 5;
            this.tabProxy.Controls.Add(this.txtProxyPort);
            // chkProxyCredential
            this.chkProxyCredential.Location = new System.Drawing.Point(20, 116);
            this.chkProxyCredential.Name = "chkProxyCredential";
            this.chkProxyCredential.Size = new System.Drawing.Size(280, 26);
            this.chkProxyCredential.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.chkProxyCredential.CheckedChanged += new System.EventHandler(this.OnProxyChecksChanged);
            this.tabProxy.Controls.Add(this.chkProxyCredential);
            // lblProxyUser
            this.lblProxyUser.Location = new System.Drawing.Point(20, 150);
            this.lblProxyUser.Name = "lblProxyUser";
            this.lblProxyUser.Size = new System.Drawing.Size(80, 24);
            this.lblProxyUser.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.tabProxy.Controls.Add(this.lblProxyUser);
            // txtProxyUser
            this.txtProxyUser.Location = new System.Drawing.Point(100, 148);
            this.txtProxyUser.Name = "txtProxyUser";
            this.txtProxyUser.Size = new System.Drawing.Size(190, 24);
            this.txtProxyUser.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.tabProxy.Controls.Add(this.txtProxyUser);
            // lblProxyPwd
            this.lblProxyPwd.Location = new System.Drawing.Point(20, 182);
            this.lblProxyPwd.Name = "lblProxyPwd";
            this.lblProxyPwd.Size = new System.Drawing.Size(80, 24);
            this.lblProxyPwd.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.tabProxy.Controls.Add(this.lblProxyPwd);
            // txtProxyPwd
            this.txtProxyPwd.Location = new System.Drawing.Point(100, 180);
            this.txtProxyPwd.Name = "txtProxyPwd";
            this.txtProxyPwd.Size = new System.Drawing.Size(190, 24);
            this.txtProxyPwd.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.txtProxyPwd.PasswordChar = '*';
            this.tabProxy.Controls.Add(this.txtProxyPwd);
            // lblVersion
            this.lblVersion.Location = new System.Drawing.Point(20, 25);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(280, 24);
            this.lblVersion.Font = new System.Drawing.Font("微软雅黑", 10.5F);
            this.tabAbout.Controls.Add(this.lblVersion);
            // btnCheckUpdate
            this.btnCheckUpdate.Location = new System.Drawing.Point(20, 60);
            this.btnCheckUpdate.Name = "btnCheckUpdate";
            this.btnCheckUpdate.Size = new System.Drawing.Size(95, 40);
            this.btnCheckUpdate.Image = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.btnCheckUpdate.ImageClick = global::CysaLia.Properties.Resources.userPic_Logout_ImageClick;
            this.btnCheckUpdate.ImageHover = global::CysaLia.Properties.Resources.userPic_Logout_ImageHover;
            this.btnCheckUpdate.ImageNormal = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.btnCheckUpdate.TabStop = false;
            this.btnCheckUpdate.TextFont = new System.Drawing.Font("微软雅黑", 10.5F);
            this.btnCheckUpdate.Click += new System.EventHandler(this.btnCheckUpdate_Click);
            this.tabAbout.Controls.Add(this.btnCheckUpdate);
            // btnOK
            this.btnOK.Location = new System.Drawing.Point(300, 300);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(95, 40);
            this.btnOK.Image = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.btnOK.ImageClick = global::CysaLia.Properties.Resources.userPic_Logout_ImageClick;
            this.btnOK.ImageHover = global::CysaLia.Properties.Resources.userPic_Logout_ImageHover;
            this.btnOK.ImageNormal = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.btnOK.TabStop = false;
            this.btnOK.TextFont = new System.Drawing.Font("微软雅黑", 10.5F);
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            this.Controls.Add(this.btnOK);
            // btnCancel
            this.btnCancel.Location = new System.Drawing.Point(405, 300);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(95, 40);
            this.btnCancel.Image = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.btnCancel.ImageClick = global::CysaLia.Properties.Resources.userPic_Logout_ImageClick;
            this.btnCancel.ImageHover = global::CysaLia.Properties.Resources.userPic_Logout_ImageHover;
            this.btnCancel.ImageNormal = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.btnCancel.TabStop = false;
            this.btnCancel.TextFont = new System.Drawing.Font("微软雅黑", 10.5F);
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            this.Controls.Add(this.btnCancel);
            // FormSettings
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(520, 350);
            this.Controls.Add(this.tabSettings);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "FormSettings";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            ((System.ComponentModel.ISupportInitialize)(this.btnLogout)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.btnCheckUpdate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.btnOK)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.btnCancel)).EndInit();
            this.tabSettings.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private OverrideControl.UserTabControl tabSettings;
        private System.Windows.Forms.TabPage tabAccount;
        private System.Windows.Forms.TabPage tabNotice;
        private System.Windows.Forms.TabPage tabProxy;
        private System.Windows.Forms.TabPage tabAbout;
        private System.Windows.Forms.Label lblUserName;
        private System.Windows.Forms.Label lblUserTel;
        private OverrideControl.UserPictureBox btnLogout;
        private System.Windows.Forms.CheckBox chkNotifyWindow;
        private System.Windows.Forms.CheckBox chkProxyEnable;
        private System.Windows.Forms.Label lblProxyAddress;
        private OverrideControl.UserTextBoxs txtProxyAddress;
        private System.Windows.Forms.Label lblProxyPort;
        private OverrideControl.UserTextBoxs txtProxyPort;
        private System.Windows.Forms.CheckBox chkProxyCredential;
        private System.Windows.Forms.Label lblProxyUser;
        private OverrideControl.UserTextBoxs txtProxyUser;
        private System.Windows.Forms.Label lblProxyPwd;
        private OverrideControl.UserTextBoxPwd txtProxyPwd;
        private System.Windows.Forms.Label lblVersion;
        private OverrideControl.UserPictureBox btnCheckUpdate;
        private OverrideControl.UserPictureBox btnOK;
        private OverrideControl.UserPictureBox btnCancel;
    }
}
