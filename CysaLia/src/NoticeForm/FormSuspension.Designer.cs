namespace CysaLia.NoticeForm
{
    partial class FormSuspension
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
            this.fileTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // fileTimer
            // 
            this.fileTimer.Interval = fileNoticeShowTime;
            // 
            // FormSuspension
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(350, 70);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FormSuspension";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "CysaLia";
            this.TopMost = true;
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Timer fileTimer;
    }
}
