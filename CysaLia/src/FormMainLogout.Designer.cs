namespace CysaLia
{
    partial class FormMainLogout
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMainLogout));
            this.userPicBoxExit = new OverrideControl.UserPictureBox();
            this.userPicBoxVisitWeb = new OverrideControl.UserPictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxExit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxVisitWeb)).BeginInit();
            this.SuspendLayout();
            // 
            // userPicBoxExit
            // 
            this.userPicBoxExit.ImageClick = null;
            this.userPicBoxExit.ImageHover = null;
            this.userPicBoxExit.ImageNormal = null;
            this.userPicBoxExit.ImageText = null;
            this.userPicBoxExit.Location = new System.Drawing.Point(8, 44);
            this.userPicBoxExit.Name = "userPicBoxExit";
            this.userPicBoxExit.Size = new System.Drawing.Size(255, 34);
            this.userPicBoxExit.TabIndex = 20;
            this.userPicBoxExit.TabStop = false;
            this.userPicBoxExit.TextColor = System.Drawing.Color.Empty;
            this.userPicBoxExit.TextFont = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.userPicBoxExit.Click += new System.EventHandler(this.userPicBoxExit_Click);
            // 
            // userPicBoxVisitWeb
            // 
            this.userPicBoxVisitWeb.ImageClick = null;
            this.userPicBoxVisitWeb.ImageHover = null;
            this.userPicBoxVisitWeb.ImageNormal = null;
            this.userPicBoxVisitWeb.ImageText = null;
            this.userPicBoxVisitWeb.Location = new System.Drawing.Point(8, 10);
            this.userPicBoxVisitWeb.Name = "userPicBoxVisitWeb";
            this.userPicBoxVisitWeb.Size = new System.Drawing.Size(255, 34);
            this.userPicBoxVisitWeb.TabIndex = 19;
            this.userPicBoxVisitWeb.TabStop = false;
            this.userPicBoxVisitWeb.TextColor = System.Drawing.Color.Empty;
            this.userPicBoxVisitWeb.TextFont = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.userPicBoxVisitWeb.Click += new System.EventHandler(this.userPicBoxVisitWeb_Click);
            // 
            // FormMainLogout
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(275, 88);
            this.Controls.Add(this.userPicBoxExit);
            this.Controls.Add(this.userPicBoxVisitWeb);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormMainLogout";
            this.Opacity = 0D;
            this.Text = "CysaLia";
            this.SizeChanged += new System.EventHandler(this.FormMainLogout_SizeChanged);
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxExit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.userPicBoxVisitWeb)).EndInit();
            this.ResumeLayout(false);
        }

        private OverrideControl.UserPictureBox userPicBoxExit;
        private OverrideControl.UserPictureBox userPicBoxVisitWeb;
    }
}
