namespace CysaLia
{
    partial class FormSyncingDetails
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
            this.lblTransfers = new System.Windows.Forms.Label();
            this.listTransfers = new System.Windows.Forms.ListView();
            this.colTransferFile = new System.Windows.Forms.ColumnHeader();
            this.colTransferType = new System.Windows.Forms.ColumnHeader();
            this.colTransferProgress = new System.Windows.Forms.ColumnHeader();
            this.colTransferStatus = new System.Windows.Forms.ColumnHeader();
            this.colTransferError = new System.Windows.Forms.ColumnHeader();
            this.lblFailed = new System.Windows.Forms.Label();
            this.listFailed = new System.Windows.Forms.ListView();
            this.colFailedOperation = new System.Windows.Forms.ColumnHeader();
            this.colFailedPath = new System.Windows.Forms.ColumnHeader();
            this.colFailedNewPath = new System.Windows.Forms.ColumnHeader();
            this.colFailedError = new System.Windows.Forms.ColumnHeader();
            this.refreshTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lblTransfers
            // 
            this.lblTransfers.Font = new System.Drawing.Font("微软雅黑", 10.5F);
            this.lblTransfers.Location = new System.Drawing.Point(12, 10);
            this.lblTransfers.Name = "lblTransfers";
            this.lblTransfers.Size = new System.Drawing.Size(300, 24);
            this.lblTransfers.TabIndex = 0;
            // 
            // listTransfers
            // 
            this.listTransfers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colTransferFile,
            this.colTransferType,
            this.colTransferProgress,
            this.colTransferStatus,
            this.colTransferError});
            this.listTransfers.FullRowSelect = true;
            this.listTransfers.Location = new System.Drawing.Point(12, 36);
            this.listTransfers.Name = "listTransfers";
            this.listTransfers.Size = new System.Drawing.Size(616, 180);
            this.listTransfers.TabIndex = 1;
            this.listTransfers.View = System.Windows.Forms.View.Details;
            this.colTransferFile.Width = 280;
            this.colTransferType.Width = 90;
            this.colTransferProgress.Width = 60;
            this.colTransferStatus.Width = 60;
            this.colTransferError.Width = 120;
            // 
            // lblFailed
            // 
            this.lblFailed.Font = new System.Drawing.Font("微软雅黑", 10.5F);
            this.lblFailed.Location = new System.Drawing.Point(12, 226);
            this.lblFailed.Name = "lblFailed";
            this.lblFailed.Size = new System.Drawing.Size(300, 24);
            this.lblFailed.TabIndex = 2;
            // 
            // listFailed
            // 
            this.listFailed.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colFailedOperation,
            this.colFailedPath,
            this.colFailedNewPath,
            this.colFailedError});
            this.listFailed.FullRowSelect = true;
            this.listFailed.Location = new System.Drawing.Point(12, 252);
            this.listFailed.Name = "listFailed";
            this.listFailed.Size = new System.Drawing.Size(616, 180);
            this.listFailed.TabIndex = 3;
            this.listFailed.View = System.Windows.Forms.View.Details;
            this.colFailedOperation.Width = 110;
            this.colFailedPath.Width = 220;
            this.colFailedNewPath.Width = 140;
            this.colFailedError.Width = 140;
            // 
            // refreshTimer
            // 
            this.refreshTimer.Interval = 1000;
            this.refreshTimer.Tick += new System.EventHandler(this.refreshTimer_Tick);
            // 
            // FormSyncingDetails
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(640, 444);
            this.Controls.Add(this.lblTransfers);
            this.Controls.Add(this.listTransfers);
            this.Controls.Add(this.lblFailed);
            this.Controls.Add(this.listFailed);
            this.MaximizeBox = false;
            this.Name = "FormSyncingDetails";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label lblTransfers;
        private System.Windows.Forms.ListView listTransfers;
        private System.Windows.Forms.ColumnHeader colTransferFile;
        private System.Windows.Forms.ColumnHeader colTransferType;
        private System.Windows.Forms.ColumnHeader colTransferProgress;
        private System.Windows.Forms.ColumnHeader colTransferStatus;
        private System.Windows.Forms.ColumnHeader colTransferError;
        private System.Windows.Forms.Label lblFailed;
        private System.Windows.Forms.ListView listFailed;
        private System.Windows.Forms.ColumnHeader colFailedOperation;
        private System.Windows.Forms.ColumnHeader colFailedPath;
        private System.Windows.Forms.ColumnHeader colFailedNewPath;
        private System.Windows.Forms.ColumnHeader colFailedError;
        private System.Windows.Forms.Timer refreshTimer;
    }
}
