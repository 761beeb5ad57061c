namespace CysaLia
{
    partial class PromptWindow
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
            this.lblNotice = new System.Windows.Forms.Label();
            this.button_left = new OverrideControl.UserPictureBox();
            this.button_right = new OverrideControl.UserPictureBox();
            this.picBox_Close = new OverrideControl.UserPicBoxIcon();
            ((System.ComponentModel.ISupportInitialize)(this.button_left)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.button_right)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picBox_Close)).BeginInit();
            this.SuspendLayout();
            // 
            // lblNotice
            // 
            this.lblNotice.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblNotice.Location = new System.Drawing.Point(30, 79);
            this.lblNotice.Name = "lblNotice";
            this.lblNotice.Size = new System.Drawing.Size(347, 47);
            this.lblNotice.TabIndex = 1;
            // 
            // button_left
            // 
            this.button_left.Image = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.button_left.ImageClick = global::CysaLia.Properties.Resources.userPic_Logout_ImageClick;
            this.button_left.ImageHover = global::CysaLia.Properties.Resources.userPic_Logout_ImageHover;
            this.button_left.ImageNormal = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.button_left.Location = new System.Drawing.Point(95, 167);
            this.button_left.Name = "button_left";
            this.button_left.Size = new System.Drawing.Size(95, 40);
            this.button_left.TabIndex = 7;
            this.button_left.TabStop = false;
            this.button_left.TextColor = System.Drawing.Color.Empty;
            this.button_left.TextFont = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.button_left.Click += new System.EventHandler(this.button_left_Click);
            // 
            // button_right
            // 
            this.button_right.Image = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.button_right.ImageClick = global::CysaLia.Properties.Resources.userPic_Logout_ImageClick;
            this.button_right.ImageHover = global::CysaLia.Properties.Resources.userPic_Logout_ImageHover;
            this.button_right.ImageNormal = global::CysaLia.Properties.Resources.userPic_Logout_ImageNormal;
            this.button_right.Location = new System.Drawing.Point(210, 167);
            this.button_right.Name = "button_right";
            this.button_right.Size = new System.Drawing.Size(95, 40);
            this.button_right.TabIndex = 8;
            this.button_right.TabStop = false;
            this.button_right.TextColor = System.Drawing.Color.Empty;
            this.button_right.TextFont = new System.Drawing.Font("微软雅黑", 10.5F);
            this.button_right.Click += new System.EventHandler(this.button_right_Click);
            // 
            // picBox_Close
            // 
            this.picBox_Close.Image = global::CysaLia.Properties.Resources.picBox_Close_ImageNormal;
            this.picBox_Close.ImageClick = global::CysaLia.Properties.Resources.picBox_Close_ImageClick;
            this.picBox_Close.ImageHover = global::CysaLia.Properties.Resources.picBox_Close_ImageHover;
            this.picBox_Close.ImageNormal = global::CysaLia.Properties.Resources.picBox_Close_ImageNormal;
            this.picBox_Close.Location = new System.Drawing.Point(362, 0);
            this.picBox_Close.Name = "picBox_Close";
            this.picBox_Close.Size = new System.Drawing.Size(30, 40);
            this.picBox_Close.TabIndex = 9;
            this.picBox_Close.TabStop = false;
            this.picBox_Close.Click += new System.EventHandler(this.picBox_Close_Click);
            // 
            // PromptWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(400, 236);
            this.Controls.Add(this.picBox_Close);
            this.Controls.Add(this.button_right);
            this.Controls.Add(this.button_left);
            this.Controls.Add(this.lblNotice);
            this.Name = "PromptWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.PromptWindow_MouseDown);
            ((System.ComponentModel.ISupportInitialize)(this.button_left)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.button_right)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picBox_Close)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label lblNotice;
        private OverrideControl.UserPictureBox button_left;
        private OverrideControl.UserPictureBox button_right;
        private OverrideControl.UserPicBoxIcon picBox_Close;
    }
}
