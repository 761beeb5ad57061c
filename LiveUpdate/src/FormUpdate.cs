/*
 * Shows the updater's small progress window. Loading the window gives the shared LiveUpdateDealer
 * the command line and this window's handle, then starts the update. Each message passed to
 * showMessage is logged, shown as text and set as the progress bar's value.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LiveUpdate.CommonControl;
using LiveUpdate.Engine;

namespace LiveUpdate
{
    /// <summary>
    /// Progress window: starts the update when it loads and shows each message of
    /// LiveUpdateDealer. After "升级完成" it starts the program again and closes; after "升级失败"
    /// it stays open with the failure.
    /// </summary>
    public class FormUpdate : Form
    {
        private CommandLine cmdInfo;
        private UserProgressBar progressBar;
        private Label labelMessage;

        public FormUpdate(CommandLine cmdInfo)
        {
            this.cmdInfo = cmdInfo;
            InitializeComponent();
            this.Text = cmdInfo.programTitle;
        }

        private void FormUpdate_Load(object sender, EventArgs e)
        {
            LiveUpdateDealer dealer = LiveUpdateDealer.inst();
            dealer.cmdInfo = cmdInfo;
            // Reading Handle in Load is safe because Load runs after the window's handle has been
            // created.
            dealer.mainHandle = this.Handle;
            dealer.startUpdate();
        }

        /// <summary>
        /// 显示升级消息, on this window's thread.
        /// </summary>
        public void showMessage(LiveUpdateDealer.MessageItem item)
        {
            Loger.writeLogFile(item.msg);
            labelMessage.Text = item.msg;
            progressBar.Value = item.step;
            // Only the exact text "升级完成" at step 100 restarts the program and closes the window.
            // Any other message, including step 100 with a different text, leaves the window open.
            if (item.step == 100 && item.msg == "升级完成")
            {
                if (File.Exists(cmdInfo.startProgramName))
                {
                    Process.Start(cmdInfo.startProgramName);
                }
                Close();
            }
        }

        private void InitializeComponent()
        {
            this.labelMessage = new Label();
            this.progressBar = new UserProgressBar();
            this.SuspendLayout();
            this.labelMessage.Location = new Point(12, 15);
            this.labelMessage.Size = new Size(376, 20);
            this.progressBar.Location = new Point(12, 45);
            this.progressBar.Size = new Size(376, 16);
            this.progressBar.ForeColor = Color.FromArgb(0, 122, 204);
            this.ClientSize = new Size(400, 80);
            this.Controls.Add(this.labelMessage);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Load += new EventHandler(this.FormUpdate_Load);
            this.ResumeLayout(false);
        }
    }
}
