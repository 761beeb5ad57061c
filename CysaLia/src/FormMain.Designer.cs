namespace CysaLia
{
    partial class FormMain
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.panelStatus = new System.Windows.Forms.Panel();
            this.picBoxStatus = new System.Windows.Forms.PictureBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.btn_Status = new System.Windows.Forms.Button();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.picBoxNoticeTip = new System.Windows.Forms.PictureBox();
            this.lblUserTrueName = new System.Windows.Forms.Label();
            this.lblUserTel = new System.Windows.Forms.Label();
            this.panelUserinfo = new System.Windows.Forms.Panel();
            this.userPicBoxExit = new OverrideControl.UserPictureBox();
            this.userPicBoxSettings = new OverrideControl.UserPictureBox();
            this.userPicBoxVisitWeb = new OverrideControl.UserPictureBox();
            this.userPicBoxOpenFolder = new OverrideControl.UserPictureBox();
            this.userPicBoxNotifyList = new OverrideControl.UserPictureBox();
            this.userPicBoxFeedback = new OverrideControl.UserPictureBox();
            this.userPicBoxSignTool = new OverrideControl.UserPictureBox();
            this.panelStatus.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picBoxStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picBoxNoticeTip)).BeginInit();
            this.panelUserinfo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxExit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxSettings)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxVisitWeb)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxOpenFolder)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxNotifyList)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxFeedback)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxSignTool)).BeginInit();
            this.SuspendLayout();
            // 
            // panelStatus
            // 
            this.panelStatus.Controls.Add(this.picBoxStatus);
            this.panelStatus.Controls.Add(this.lblStatus);
            this.panelStatus.Controls.Add(this.btn_Status);
            this.panelStatus.Location = new System.Drawing.Point(0, 64);
            this.panelStatus.Name = "panelStatus";
            this.panelStatus.Size = new System.Drawing.Size(275, 52);
            this.panelStatus.TabIndex = 8;
            // 
            // picBoxStatus
            // 
            this.picBoxStatus.Location = new System.Drawing.Point(22, 20);
            this.picBoxStatus.Name = "picBoxStatus";
            this.picBoxStatus.Size = new System.Drawing.Size(12, 12);
            this.picBoxStatus.TabIndex = 17;
            this.picBoxStatus.TabStop = false;
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblStatus.Location = new System.Drawing.Point(37, 18);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(18, 17);
            this.lblStatus.TabIndex = 16;
            this.lblStatus.Text = "…";
            this.lblStatus.Click += new System.EventHandler(this.lblStatus_Click);
            // 
            // btn_Status
            // 
            this.btn_Status.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btn_Status.BackColor = System.Drawing.Color.White;
            this.btn_Status.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.btn_Status.FlatAppearance.BorderColor = System.Drawing.Color.WhiteSmoke;
            this.btn_Status.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btn_Status.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btn_Status.Location = new System.Drawing.Point(189, 14);
            this.btn_Status.Margin = new System.Windows.Forms.Padding(0);
            this.btn_Status.Name = "btn_Status";
            this.btn_Status.Size = new System.Drawing.Size(66, 25);
            this.btn_Status.TabIndex = 0;
            this.btn_Status.Text = "停止同步";
            this.btn_Status.UseVisualStyleBackColor = false;
            this.btn_Status.Click += new System.EventHandler(this.btn_Status_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseClick);
            // 
            // picBoxNoticeTip
            // 
            this.picBoxNoticeTip.BackColor = System.Drawing.Color.White;
            this.picBoxNoticeTip.Location = new System.Drawing.Point(84, 200);
            this.picBoxNoticeTip.Name = "picBoxNoticeTip";
            this.picBoxNoticeTip.Size = new System.Drawing.Size(7, 7);
            this.picBoxNoticeTip.TabIndex = 19;
            this.picBoxNoticeTip.TabStop = false;
            this.picBoxNoticeTip.Visible = false;
            this.picBoxNoticeTip.WaitOnLoad = true;
            // 
            // lblUserTrueName
            // 
            this.lblUserTrueName.AutoSize = true;
            this.lblUserTrueName.Font = new System.Drawing.Font("微软雅黑", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblUserTrueName.Location = new System.Drawing.Point(64, 16);
            this.lblUserTrueName.Margin = new System.Windows.Forms.Padding(0);
            this.lblUserTrueName.Name = "lblUserTrueName";
            this.lblUserTrueName.Size = new System.Drawing.Size(0, 24);
            this.lblUserTrueName.TabIndex = 14;
            // 
            // lblUserTel
            // 
            this.lblUserTel.AutoSize = true;
            this.lblUserTel.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblUserTel.Location = new System.Drawing.Point(64, 41);
            this.lblUserTel.Name = "lblUserTel";
            this.lblUserTel.Size = new System.Drawing.Size(12, 17);
            this.lblUserTel.TabIndex = 15;
            this.lblUserTel.Text = " ";
            // 
            // panelUserinfo
            // 
            this.panelUserinfo.Controls.Add(this.lblUserTel);
            this.panelUserinfo.Controls.Add(this.lblUserTrueName);
            this.panelUserinfo.Location = new System.Drawing.Point(0, 0);
            this.panelUserinfo.Name = "panelUserinfo";
            this.panelUserinfo.Size = new System.Drawing.Size(275, 64);
            this.panelUserinfo.TabIndex = 7;
            // 
            // userPicBoxExit
            // 
            this.userPicBoxExit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.userPicBoxExit.ImageClick = null;
            this.userPicBoxExit.ImageHover = null;
            this.userPicBoxExit.ImageNormal = null;
            this.userPicBoxExit.ImageText = null;
            this.userPicBoxExit.Location = new System.Drawing.Point(10, 316);
            this.userPicBoxExit.Name = "userPicBoxExit";
            this.userPicBoxExit.Size = new System.Drawing.Size(255, 34);
            this.userPicBoxExit.TabIndex = 18;
            this.userPicBoxExit.TabStop = false;
            this.userPicBoxExit.TextColor = System.Drawing.Color.Empty;
            this.userPicBoxExit.TextFont = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.userPicBoxExit.Click += new System.EventHandler(this.userPicBoxExit_Click);
            // 
            // userPicBoxSettings
            // 
            this.userPicBoxSettings.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.userPicBoxSettings.ImageClick = null;
            this.userPicBoxSettings.ImageHover = null;
            this.userPicBoxSettings.ImageNormal = null;
            this.userPicBoxSettings.ImageText = null;
            this.userPicBoxSettings.Location = new System.Drawing.Point(10, 282);
            this.userPicBoxSettings.Name = "userPicBoxSettings";
            this.userPicBoxSettings.Size = new System.Drawing.Size(255, 34);
            this.userPicBoxSettings.TabIndex = 17;
            this.userPicBoxSettings.TabStop = false;
            this.userPicBoxSettings.TextColor = System.Drawing.Color.Empty;
            this.userPicBoxSettings.TextFont = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.userPicBoxSettings.Click += new System.EventHandler(this.userPicBoxSettings_Click);
            // 
            // userPicBoxVisitWeb
            // 
            this.userPicBoxVisitWeb.ImageClick = null;
            this.userPicBoxVisitWeb.ImageHover = null;
            this.userPicBoxVisitWeb.ImageNormal = null;
            this.userPicBoxVisitWeb.ImageText = null;
            this.userPicBoxVisitWeb.Location = new System.Drawing.Point(10, 160);
            this.userPicBoxVisitWeb.Name = "userPicBoxVisitWeb";
            this.userPicBoxVisitWeb.Size = new System.Drawing.Size(255, 34);
            this.userPicBoxVisitWeb.TabIndex = 15;
            this.userPicBoxVisitWeb.TabStop = false;
            this.userPicBoxVisitWeb.TextColor = System.Drawing.Color.Empty;
            this.userPicBoxVisitWeb.TextFont = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.userPicBoxVisitWeb.Click += new System.EventHandler(this.userPicBoxVisitWeb_Click);
            // 
            // userPicBoxOpenFolder
            // 
            this.userPicBoxOpenFolder.ImageClick = null;
            this.userPicBoxOpenFolder.ImageHover = null;
            this.userPicBoxOpenFolder.ImageNormal = null;
            this.userPicBoxOpenFolder.ImageText = null;
            this.userPicBoxOpenFolder.Location = new System.Drawing.Point(10, 126);
            this.userPicBoxOpenFolder.Name = "userPicBoxOpenFolder";
            this.userPicBoxOpenFolder.Size = new System.Drawing.Size(255, 34);
            this.userPicBoxOpenFolder.TabIndex = 14;
            this.userPicBoxOpenFolder.TabStop = false;
            this.userPicBoxOpenFolder.TextColor = System.Drawing.Color.Empty;
            this.userPicBoxOpenFolder.TextFont = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.userPicBoxOpenFolder.Click += new System.EventHandler(this.userPicBoxOpenFolder_Click);
            // 
            // userPicBoxNotifyList
            // 
            this.userPicBoxNotifyList.ImageClick = null;
            this.userPicBoxNotifyList.ImageHover = null;
            this.userPicBoxNotifyList.ImageNormal = null;
            this.userPicBoxNotifyList.ImageText = null;
            this.userPicBoxNotifyList.Location = new System.Drawing.Point(10, 194);
            this.userPicBoxNotifyList.Name = "userPicBoxNotifyList";
            this.userPicBoxNotifyList.Size = new System.Drawing.Size(255, 34);
            this.userPicBoxNotifyList.TabIndex = 16;
            this.userPicBoxNotifyList.TabStop = false;
            this.userPicBoxNotifyList.TextColor = System.Drawing.Color.Empty;
            this.userPicBoxNotifyList.TextFont = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.userPicBoxNotifyList.Visible = false;
            this.userPicBoxNotifyList.Click += new System.EventHandler(this.userPicBoxNotifyList_Click);
            this.userPicBoxNotifyList.Paint += new System.Windows.Forms.PaintEventHandler(this.userPicBoxNotifyList_Paint);
            // 
            // userPicBoxFeedback
            // 
            this.userPicBoxFeedback.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.userPicBoxFeedback.ImageClick = null;
            this.userPicBoxFeedback.ImageHover = null;
            this.userPicBoxFeedback.ImageNormal = null;
            this.userPicBoxFeedback.ImageText = null;
            this.userPicBoxFeedback.Location = new System.Drawing.Point(10, 248);
            this.userPicBoxFeedback.Name = "userPicBoxFeedback";
            this.userPicBoxFeedback.Size = new System.Drawing.Size(255, 34);
            this.userPicBoxFeedback.TabIndex = 20;
            this.userPicBoxFeedback.TabStop = false;
            this.userPicBoxFeedback.TextColor = System.Drawing.Color.Empty;
            this.userPicBoxFeedback.TextFont = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.userPicBoxFeedback.Click += new System.EventHandler(this.OnFeedbackClicked);
            // 
            // userPicBoxSignTool
            // 
            this.userPicBoxSignTool.ImageClick = null;
            this.userPicBoxSignTool.ImageHover = null;
            this.userPicBoxSignTool.ImageNormal = null;
            this.userPicBoxSignTool.ImageText = null;
            this.userPicBoxSignTool.Location = new System.Drawing.Point(10, 194);
            this.userPicBoxSignTool.Name = "userPicBoxSignTool";
            this.userPicBoxSignTool.Size = new System.Drawing.Size(255, 34);
            this.userPicBoxSignTool.TabIndex = 21;
            this.userPicBoxSignTool.TabStop = false;
            this.userPicBoxSignTool.TextColor = System.Drawing.Color.Empty;
            this.userPicBoxSignTool.TextFont = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.userPicBoxSignTool.Click += new System.EventHandler(this.OnUserPicBoxSignToolClick);
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(275, 360);
            this.Controls.Add(this.userPicBoxSignTool);
            this.Controls.Add(this.userPicBoxFeedback);
            this.Controls.Add(this.picBoxNoticeTip);
            this.Controls.Add(this.userPicBoxExit);
            this.Controls.Add(this.userPicBoxSettings);
            this.Controls.Add(this.userPicBoxVisitWeb);
            this.Controls.Add(this.userPicBoxOpenFolder);
            this.Controls.Add(this.panelStatus);
            this.Controls.Add(this.panelUserinfo);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormMain";
            this.Text = "CysaLia";
            this.SizeChanged += new System.EventHandler(this.FormMain_SizeChanged);
            this.panelStatus.ResumeLayout(false);
            this.panelStatus.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picBoxStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picBoxNoticeTip)).EndInit();
            this.panelUserinfo.ResumeLayout(false);
            this.panelUserinfo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxExit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxSettings)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxVisitWeb)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxOpenFolder)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxNotifyList)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxFeedback)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxSignTool)).EndInit();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Panel panelStatus;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.PictureBox picBoxStatus;
        private OverrideControl.UserPictureBox userPicBoxOpenFolder;
        private OverrideControl.UserPictureBox userPicBoxVisitWeb;
        private OverrideControl.UserPictureBox userPicBoxNotifyList;
        private OverrideControl.UserPictureBox userPicBoxSettings;
        private OverrideControl.UserPictureBox userPicBoxExit;
        private System.Windows.Forms.PictureBox picBoxNoticeTip;
        private System.Windows.Forms.Label lblUserTrueName;
        private System.Windows.Forms.Label lblUserTel;
        private System.Windows.Forms.Panel panelUserinfo;
        private System.Windows.Forms.Button btn_Status;
        private OverrideControl.UserPictureBox userPicBoxFeedback;
        private OverrideControl.UserPictureBox userPicBoxSignTool;
    }
}
