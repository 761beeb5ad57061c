namespace CysaLia
{
    partial class FormFeedback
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
            this.lblContent = new System.Windows.Forms.Label();
            this.txtContent = new System.Windows.Forms.TextBox();
            this.chkAttachLog = new System.Windows.Forms.CheckBox();
            this.lblResult = new System.Windows.Forms.Label();
            this.btnSend = new OverrideControl.UserPictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.btnSend)).BeginInit();
            this.SuspendLayout();
            // 
            // lblContent
            // 
            this.lblContent.Font = new System.Drawing.Font("微软雅黑", 10.5F);
            this.lblContent.Location = new System.Drawing.Point(20, 15);
            this.lblContent.Name = "lblContent";
            this.lblContent.Size = new System.Drawing.Size(360, 24);
            this.lblContent.TabIndex = 0;
            // 
            // txtContent
            // 
            this.txtContent.Font = new System.Drawing.Font("微软雅黑", 10.5F);
            this.txtContent.Location = new System.Drawing.Point(20, 42);
            this.txtContent.MaxLength = 500;
            this.txtContent.Multiline = true;
            this.txtContent.Name = "txtContent";
            this.txtContent.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtContent.Size = new System.Drawing.Size(360, 150);
            this.txtContent.TabIndex = 1;
            // 
            // chkAttachLog
            // 
            this.chkAttachLog.Checked = true;
            this.chkAttachLog.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.chkAttachLog.Location = new System.Drawing.Point(20, 200);
            this.chkAttachLog.Name = "chkAttachLog";
            this.chkAttachLog.Size = new System.Drawing.Size(360, 24);
            this.chkAttachLog.TabIndex = 2;
            // 
            // lblResult
            // 
            this.lblResult.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.lblResult.Location = new System.Drawing.Point(20, 240);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(250, 40);
            this.lblResult.TabIndex = 3;
            // 
            // btnSend
            // 
            this.btnSend.Image = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.btnSend.ImageClick = global::CysaLia.Properties.Resources.userPic_Logout_ImageClick;
            this.btnSend.ImageHover = global::CysaLia.Properties.Resources.userPic_Logout_ImageHover;
            this.btnSend.ImageNormal = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.btnSend.Location = new System.Drawing.Point(285, 236);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(95, 40);
            this.btnSend.TabIndex = 4;
            this.btnSend.TabStop = false;
            this.btnSend.TextColor = System.Drawing.Color.Empty;
            this.btnSend.TextFont = new System.Drawing.Font("微软雅黑", 10.5F);
            this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
            // 
            // FormFeedback
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(400, 290);
            this.Controls.Add(this.lblContent);
            this.Controls.Add(this.txtContent);
            this.Controls.Add(this.chkAttachLog);
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.btnSend);
            this.MaximizeBox = false;
            this.Name = "FormFeedback";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            ((System.ComponentModel.ISupportInitialize)(this.btnSend)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label lblContent;
        private System.Windows.Forms.TextBox txtContent;
        private System.Windows.Forms.CheckBox chkAttachLog;
        private System.Windows.Forms.Label lblResult;
        private OverrideControl.UserPictureBox btnSend;
    }
}
