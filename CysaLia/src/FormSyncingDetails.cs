/*
 * Shows two lists, the file transfers under way and the failed sync operations, both rebuilt from
 * one fresh SyncInfoManager on each refresh. The timer runs only while the form is visible, so
 * hidden windows do no work. Becoming visible also refreshes at once. A close by the user turns
 * into a hide, so the one instance and its controls are reused on the next show.
 */
using System;
using System.Windows.Forms;
using CysaLiaLib.PublicInformModules;

namespace CysaLia
{
    /// <summary>
    /// 同步明细: the file transfers in progress and the failed operations, read from
    /// SyncInfoManager and refreshed every second while the window shows. Built once by FormMain:
    /// closing only hides it.
    /// </summary>
    public partial class FormSyncingDetails : CCWin.SkinMain
    {
        /// <summary>
        /// The designer leaves all captions empty, so they are filled from MidContext strings after
        /// InitializeComponent; both lists share the "SyncDetailsFile" caption for their path
        /// column.
        /// </summary>
        public FormSyncingDetails()
        {
            InitializeComponent();
            this.Icon = Properties.Resources.logo1;
            this.Text = MidContext.GetString("SyncDetails");
            lblTransfers.Text = MidContext.GetString("SyncDetailsTransfers");
            lblFailed.Text = MidContext.GetString("SyncDetailsFailed");
            colTransferFile.Text = MidContext.GetString("SyncDetailsFile");
            colTransferType.Text = MidContext.GetString("SyncDetailsType");
            colTransferProgress.Text = MidContext.GetString("SyncDetailsProgress");
            colTransferStatus.Text = MidContext.GetString("SyncDetailsStatus");
            colTransferError.Text = MidContext.GetString("SyncDetailsError");
            colFailedOperation.Text = MidContext.GetString("SyncDetailsOperation");
            colFailedPath.Text = MidContext.GetString("SyncDetailsFile");
            colFailedNewPath.Text = MidContext.GetString("SyncDetailsNewPath");
            colFailedError.Text = MidContext.GetString("SyncDetailsError");
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Enabled follows Visible, so hiding the form also stops the ticks.
            refreshTimer.Enabled = Visible;
            if (Visible)
            {
                // Refresh now, so the lists are not empty or stale for the first second.
                RefreshDetails();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Only a user close is cancelled; other close reasons, such as application exit, let
            // the form close normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            RefreshDetails();
        }

        private void RefreshDetails()
        {
            // Each refresh builds a new manager and reads both lists from that one instance.
            SyncInfoManager syncInfoManager = new SyncInfoManager();

            // Every refresh clears and refills all rows, so any selection is lost each second;
            // BeginUpdate and EndUpdate hold off repainting until the refill is done.
            listTransfers.BeginUpdate();
            listTransfers.Items.Clear();
            foreach (FileTransferInfo info in syncInfoManager.GetAllFileTransferInfo())
            {
                // The subitem order must match the column order: file, type, progress, status,
                // error. "P0" multiplies by 100 and rounds, so 0.375 shows as about 38 %.
                listTransfers.Items.Add(new ListViewItem(new string[]
                {
                    info.FilePath,
                    info.TransferType.ToString(),
                    info.Progress.ToString("P0"),
                    info.Status.ToString(),
                    info.Exception == null ? "" : info.Exception.Message
                }));
            }
            listTransfers.EndUpdate();

            listFailed.BeginUpdate();
            listFailed.Items.Clear();
            foreach (SyncInfo info in syncInfoManager.GetAllFailedInfo())
            {
                // A null NewPath or Exception shows as an empty cell.
                listFailed.Items.Add(new ListViewItem(new string[]
                {
                    info.OperationType.ToString(),
                    info.ResourcePath,
                    info.NewPath ?? "",
                    info.Exception == null ? "" : info.Exception.Message
                }));
            }
            listFailed.EndUpdate();
        }
    }
}
