namespace CysaLia.NoticeForm
{
    partial class FormNotifyTotal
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
            this.panelNotices = new System.Windows.Forms.Panel();
            this.lblEmpty = new System.Windows.Forms.Label();
            this.panelNotices.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelNotices
            // 
            this.panelNotices.AutoScroll = true;
            this.panelNotices.BackColor = System.Drawing.Color.White;
            this.panelNotices.Controls.Add(this.lblEmpty);
            this.panelNotices.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelNotices.Name = "panelNotices";
            this.panelNotices.TabIndex = 0;
            // 
            // lblEmpty
            // 
            this.lblEmpty.Font = new System.Drawing.Font("微软雅黑", 10.5F);
            this.lblEmpty.ForeColor = System.Drawing.ColorTranslator.FromHtml("#999999");
            this.lblEmpty.Location = new System.Drawing.Point(20, 20);
            this.lblEmpty.Name = "lblEmpty";
            this.lblEmpty.Size = new System.Drawing.Size(310, 24);
            this.lblEmpty.TabIndex = 1;
            // 
            // FormNotifyTotal
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(370, 480);
            this.Controls.Add(this.panelNotices);
            this.MaximizeBox = false;
            this.Name = "FormNotifyTotal";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.panelNotices.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Panel panelNotices;
        private System.Windows.Forms.Label lblEmpty;
    }
}
