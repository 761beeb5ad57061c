/*
 * A WinForms dialog that lets the user choose which fixed drive holds the local CYSALIA folder,
 * showing how much space is needed and how much is free. On construction it records the free space
 * of each fixed drive, suggests one, and builds a borderless drop-down form listing them all. When
 * the form is shown, it loads the required size, suggests a drive again with that size, and
 * repaints the path panel. The panel's paint writes the chosen path into rootPath, and a drop-down
 * click overwrites it. Confirming creates or reuses that folder, opens it and saves the path
 * through UserInfo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Linq.Expressions;
using Utility;
using System.IO;

namespace CysaLia
{
    internal class FormSelectPosition : CCWin.SkinMain
    {
        /// <summary>
        /// Free space in GB for each fixed drive, keyed by DriveInfo.Name (for example "D:\").
        /// Being static, it is shared by every instance of the form.
        /// </summary>
        static Dictionary<string, double> DiskfreeSpaceDic = new Dictionary<string, double>();
        private bool _settingPositionNow;
        /// <summary>
        /// Reports true while the dialog is visible or while the OK handler is running, whose
        /// finally block clears the flag.
        /// </summary>
        public bool SettingPositionNow
        {
            get { return Visible || _settingPositionNow; }
            private set { _settingPositionNow = value; }
        }

        /// <summary>
        /// Only the OK handler reads this, to store the chosen path.
        /// </summary>
        public UserInfoBox UserInfo { private get; set; }
        #region Variables

        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat a press on the client area
        /// like a press on the title bar, so the borderless form can be dragged.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;

        private MidContext Context;
        /// <summary>
        /// Compared directly with the GB values in DiskfreeSpaceDic, so it is treated as GB; it
        /// stays 0 until initUserInfoResult runs.
        /// </summary>
        private double NecessarySize;
        /// <summary>
        /// Stored with a trailing backslash so it matches the DiskfreeSpaceDic keys, for example
        /// "C:" becomes "C:\".
        /// </summary>
        private string SystemDiskName;
        private Form dropDownForm;
        private bool isHoverPanelRoot;
        private double availableSpace;
        /// <summary>
        /// An empty string means no drive has been suggested yet, and panel_Path_Paint then draws
        /// nothing.
        /// </summary>
        private string availableDisk = "";
        /// <summary>
        /// A null value tells panel_Path_Paint to build the path from availableDisk; otherwise it
        /// holds the user's choice.
        /// </summary>
        private string rootPath;

        private System.ComponentModel.IContainer components = null;
        private Label labelSyncNotice;
        private Label lblNecessary;
        private Label lblNecessarySize;
        private Label lblAvailable;
        private OverrideControl.UserPicBoxIcon picBox_Close;
        private OverrideControl.UserPictureBox picBox_OK;
        private Panel panel_Path;

        #endregion

        #region Constructor

        public FormSelectPosition()
        {
            InitializeComponent();
            Context = MidContext.Context;
            dropDownForm = new Form();
            labelSyncNotice.ForeColor = CysaLiaLib.Utility.GlobalResources.CommonColor;
            lblAvailable.ForeColor = CysaLiaLib.Utility.GlobalResources.CommonColor;
            lblNecessarySize.ForeColor = CysaLiaLib.Utility.GlobalResources.CommonColor;
            lblNecessary.ForeColor = CysaLiaLib.Utility.GlobalResources.CommonColor;
            this.StartPosition = FormStartPosition.CenterScreen;
            initialUI();
            this.ActiveControl = panel_Path;
        }

        #endregion

        #region Protected Method

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A separator line at y = 60 ends the title band, and the title is centred inside that
            // 60-pixel band.
            e.Graphics.DrawLine(new Pen(ColorTranslator.FromHtml("#ecedf2")), new Point(0, 60), new Point(Width, 60));
            SizeF titleSize = e.Graphics.MeasureString(MidContext.GetString("SelectingRootpath"), new Font("微软雅黑", 13.5f));
            e.Graphics.DrawString(MidContext.GetString("SelectingRootpath"), new Font("微软雅黑", 13.5f), new SolidBrush(CysaLiaLib.Utility.GlobalResources.CommonColor), new PointF((Width - titleSize.Width) / 2 + 4f, (60 - titleSize.Height) / 2));
            // The rectangle sits one pixel outside panel_Path (31,137 with size 458×38), so it
            // frames the panel, and its colour darkens while the mouse hovers.
            if (isHoverPanelRoot)
            {
                e.Graphics.DrawRectangle(new Pen(ColorTranslator.FromHtml("#d2d3d9")), new Rectangle(30, 136, 460, 40));
            }
            else
            {
                e.Graphics.DrawRectangle(new Pen(ColorTranslator.FromHtml("#e5e5e5")), new Rectangle(30, 136, 460, 40));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Private Method

        /// <summary>
        /// Truncates to one decimal place rather than rounding: 12.345 gives (int)123.45 = 123,
        /// shown as "12.3GB". Values below 1 GB switch to MB: 0.25 × 1024 × 10 = 2560, shown as
        /// "256MB".
        /// </summary>
        string getDiskAvailable(double availValue)
        {
            string tempstring = "";
            if (availValue >= 1)
            {
                tempstring += (int)(availValue * 10) / 10.0 + "GB";
            }
            else
            {
                tempstring += (int)(availValue * 1024 * 10) / 10.0 + "MB";
            }
            return tempstring;
        }

        /// <summary>
        /// Builds the drop-down once, with one row per DiskfreeSpaceDic entry stacked at multiples
        /// of the panel height. Drives that appear later are not listed.
        /// </summary>
        private void initialDropDown()
        {
            dropDownForm.StartPosition = FormStartPosition.Manual;
            dropDownForm.Location = this.PointToScreen(new Point(panel_Path.Location.X - 1, panel_Path.Location.Y + panel_Path.Height));
            dropDownForm.Width = panel_Path.Width + 3;
            dropDownForm.Height = panel_Path.Height * DiskfreeSpaceDic.Count;
            dropDownForm.BackColor = Color.White;
            dropDownForm.FormBorderStyle = FormBorderStyle.None;
            dropDownForm.Icon = Properties.Resources.logo1;
            for (int i = 0; i < DiskfreeSpaceDic.Count; i++)
            {
                OverrideControl.UserPanel panel = new OverrideControl.UserPanel();
                panel.PathFont = new Font("微软雅黑", 10.5f);
                panel.AvailFont = new Font("微软雅黑", 9f);
                panel.PathFontColor = CysaLiaLib.Utility.GlobalResources.CommonColor;
                panel.AvailFontColor = ColorTranslator.FromHtml("#b2b2b2");
                // Keys and Values are listed from the same unmodified dictionary, so index i pairs
                // each drive with its own free space. PathText becomes rootPath when the row is
                // clicked.
                panel.PathText = DiskfreeSpaceDic.Keys.ToList()[i] + MidContext.GetString("CYSALIAName");
                panel.AvailText = MidContext.GetString("AvailableSize") + getDiskAvailable(DiskfreeSpaceDic.Values.ToList()[i]);
                panel.MouseMoveColor = ColorTranslator.FromHtml("#eeeeee");
                panel.MouseLeaveColor = Color.White;
                panel.Width = panel_Path.Width + 3;
                panel.Height = panel_Path.Height;
                panel.Location = new Point(0, panel_Path.Height * i);
                panel.Visible = true;
                if (i == DiskfreeSpaceDic.Count - 1)
                {
                    panel.LastPanel = true;
                }
                panel.Click += new EventHandler(panelItem_click);
                dropDownForm.Controls.Add(panel);
            }
            // Any loss of focus hides the drop-down, which is how clicking elsewhere closes it.
            dropDownForm.Deactivate += new EventHandler(dropDownForm_Deactivate);
        }

        #endregion

        #region Event Trigger

        private void dropDownForm_Deactivate(object sender, EventArgs e)
        {
            dropDownForm.Hide();
        }

        /// <summary>
        /// Runs after the form is shown. A failure only logs, so lblNecessarySize keeps its
        /// previous text and NecessarySize stays 0.
        /// </summary>
        private void initUserInfoResult()
        {
            try
            {
                Context.Log.Debug("Initialize neccesary size");
                NecessarySize = new UserInfoBox().CurrentUserInfo.totalSize / 1024.0 / 1024.0;
                // The label uses "#0.00", which rounds (2.345 becomes "2.35GB"), unlike the
                // truncation in getDiskAvailable. A value of 0.5 is shown as "512.00MB".
                if (NecessarySize < 1)
                {
                    lblNecessarySize.Text = (NecessarySize * 1024).ToString("#0.00") + "MB";
                }
                else
                {
                    lblNecessarySize.Text = NecessarySize.ToString("#0.00") + "GB";
                }
                // The drive was suggested before the size was known: suggest it again and show it.
                CheckAvailableDisk();
                // Clearing rootPath makes the Refresh repaint from the new suggestion, which also
                // discards any drive already picked from the drop-down.
                rootPath = null;
                panel_Path.Refresh();
            }
            catch (Exception ex)
            {
                Context.Log.ErrorFormat("Initialize neccesary size failed: {0}", ex.Message);
            }
        }

        private void initialUI()
        {
            Context.Log.Info("Initialize selecting root path position");
            picBox_OK.TextColor = Color.White;
            SystemDiskName = getSystemDisk() + @"\";
            getHardDiskFreeSpace();
            // This runs before the Shown handler fills NecessarySize, so at this point the size
            // comparisons in CheckAvailableDisk see 0.
            CheckAvailableDisk();
            panel_Path.Paint += new PaintEventHandler(panel_Path_Paint);
            panel_Path.MouseMove += new MouseEventHandler(panel_Path_MouseMove);
            panel_Path.MouseLeave += new EventHandler(panel_Path_MouseLeave);
            initialDropDown();
            Icon = Properties.Resources.logo1;
        }

        /// <summary>
        /// The whole form is invalidated, not just the panel, because the hover border is drawn in
        /// the form's OnPaint.
        /// </summary>
        private void panel_Path_MouseLeave(object sender, EventArgs e)
        {
            isHoverPanelRoot = false;
            Invalidate();
        }

        private void panel_Path_MouseMove(object sender, MouseEventArgs e)
        {
            isHoverPanelRoot = true;
            Invalidate();
        }

        private void panel_Path_Paint(object sender, PaintEventArgs e)
        {
            // Until a drive has been suggested there is nothing to draw. The first paint writes
            // rootPath from the suggested drive; later paints redraw rootPath, the user's choice.
            if (availableDisk != "" && rootPath == null)
            {
                rootPath_Paint(e.Graphics, availableDisk + MidContext.GetString("CYSALIAName"));
                lblAvailable.Text = MidContext.GetString("AvailableSize") + getDiskAvailable(availableSpace);
            }
            else if (rootPath != null)
            {
                rootPath_Paint(e.Graphics, rootPath);
            }
        }

        /// <summary>
        /// This picks the suggested drive. It prefers the non-system fixed drive with the most free
        /// space if that drive fits NecessarySize. Otherwise it uses the system drive if that has
        /// strictly more room, and otherwise it falls back to the largest non-system drive anyway.
        /// If the system drive is the only entry, it is used.
        /// </summary>
        private void CheckAvailableDisk()
        {
            // Sorting by free space in descending order makes First() the largest drive left after
            // the system drive is removed.
            var diskList = DiskfreeSpaceDic.OrderByDescending(o => o.Value).ToDictionary(o => o.Key, p => p.Value);
            diskList.Remove(SystemDiskName);
            if (diskList.Count > 0)
            {
                if (diskList.Values.First() >= NecessarySize)
                {
                    availableDisk = diskList.Keys.First();
                    availableSpace = diskList.Values.First();
                }
                else
                {
                    // The comparison is strict. With a need of 5, a largest other drive of 3 and a
                    // system drive of 8, the system drive is chosen. If the system drive had
                    // exactly 5, the code would fall back to the drive with 3.
                    if (DiskfreeSpaceDic[SystemDiskName] > NecessarySize)
                    {
                        availableDisk = SystemDiskName;
                        availableSpace = DiskfreeSpaceDic[SystemDiskName];
                    }
                    else
                    {
                        availableDisk = diskList.Keys.First();
                        availableSpace = diskList.Values.First();
                    }
                }
            }
            else
            {
                availableDisk = DiskfreeSpaceDic.Keys.First();
                availableSpace = DiskfreeSpaceDic.Values.First();
            }
        }

        /// <summary>
        /// Besides drawing the text, with a dropdown image at the right edge, this stores the text
        /// in rootPath. The OK handler therefore uses whatever path was last painted.
        /// </summary>
        private void rootPath_Paint(Graphics g, string text)
        {
            g.Clear(Color.White);
            Font font = new Font("微软雅黑", 10.5f);
            SizeF size = g.MeasureString(text, font);
            g.DrawString(text, font, new SolidBrush(CysaLiaLib.Utility.GlobalResources.CommonColor), 20, (panel_Path.Height - size.Height) / 2);
            g.DrawImage(MidContext.GetImage("SelectPositonBG"), new Point(panel_Path.Width - 22, 17));
            rootPath = text;
        }

        /// <summary>
        /// Only DriveType.Fixed drives are recorded. TotalFreeSpace is in bytes and divided by
        /// 1024³, so 53687091200 bytes becomes 50. An exception stops the loop and keeps the drives
        /// already added.
        /// </summary>
        private void getHardDiskFreeSpace()
        {
            Context.Log.Info("Get computer hard disk information.");
            double freeSpace = 0;
            DriveInfo[] driveList = DriveInfo.GetDrives();   //获取驱动器列表   
            try
            {
                foreach (DriveInfo d in driveList)
                {
                    if (d.DriveType == DriveType.Fixed)
                    {
                        freeSpace = Convert.ToDouble(d.TotalFreeSpace) / 1024 / 1024 / 1024;
                        DiskfreeSpaceDic.Add(d.Name, freeSpace);
                    }
                }
            }
            catch (Exception ex)
            {
                Context.Log.Error("getHardDiskFreeSpace", ex);
            }
        }

        private string getSystemDisk()
        {
            return Environment.ExpandEnvironmentVariables(@"%systemdrive%");
        }

        /// <summary>
        /// Setting the flag keeps SettingPositionNow true while the dialog is hidden during the
        /// message box.
        /// </summary>
        private void picBox_OK_Click(object sender, EventArgs e)
        {
            try
            {
                SettingPositionNow = true;
                // An existing folder needs the user to confirm reusing it. Any other answer shows
                // the dialog again so another drive can be picked.
                if (Directory.Exists(rootPath))
                {
                    Hide();
                    var result = Utility.CysaLiaMessageBox.ShowSync("duplicateRootFolderName", this, rootPath);
                    if (result == Utility.CysaLiaMessageBox.BIMMesssageBoxResult.confirm || result == Utility.CysaLiaMessageBox.BIMMesssageBoxResult.confirm2)
                    {
                        // This check is repeated because the folder may have been removed while
                        // the message box was open.
                        if (!Directory.Exists(rootPath))
                        {
                            Directory.CreateDirectory(rootPath);
                        }
                        CysaLiaLib.Utility.IconOperation.ChangeFolderIcon(rootPath, CysaLiaLib.Entity.BIMObjectType.Null);
                        InitialRootPath(rootPath);
                        // Process.Start on a folder path opens it in the shell's file browser.
                        System.Diagnostics.Process.Start(rootPath);
                        Initializer.addUserFav("CYSALIA", rootPath);
                        Hide();
                        UserInfo.UpdateRootPathToDB(rootPath);
                    }
                    else
                    {
                        Show();
                    }
                }
                else
                {
                    Directory.CreateDirectory(rootPath);
                    CysaLiaLib.Utility.IconOperation.ChangeFolderIcon(rootPath,CysaLiaLib.Entity.BIMObjectType.Null);
                    System.Diagnostics.Process.Start(rootPath);
                    Initializer.addUserFav("CYSALIA", rootPath);
                    Hide();
                    InitialRootPath(rootPath);
                    UserInfo.UpdateRootPathToDB(rootPath);
                }
            }
            finally
            {
                SettingPositionNow = false;
            }
        }

        /// <summary>
        /// Reads the field this.rootPath rather than the parameter; both callers pass that same
        /// field.
        /// </summary>
        private void InitialRootPath(string rootPath)
        {
            Context.Log.Info("First login initialize root path");
            Initializer.FirstTimeLogin(this.rootPath);
            Context.Log.Info("Initialize finish");
        }

        /// <summary>
        /// SendMessage returns only after the drag ends. The following lines then move the
        /// drop-down back under panel_Path at the form's new position.
        /// </summary>
        private void FormSelectPosition_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                CysaLiaLib.Utility.GlobalResources.ReleaseCapture();
                CysaLiaLib.Utility.GlobalResources.SendMessage(this.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
                dropDownForm.Left = this.PointToScreen(new Point(panel_Path.Location.X, panel_Path.Location.Y + panel_Path.Height)).X - 1;
                dropDownForm.Top = this.PointToScreen(new Point(panel_Path.Location.X, panel_Path.Location.Y + panel_Path.Height)).Y;
            }
        }

        #endregion

        #region UI Event Handler

        /// <summary>
        /// Closing the dialog runs the same path as OK, so the current selection is accepted rather
        /// than cancelled.
        /// </summary>
        private void picBox_Close_Click(object sender, EventArgs e)
        {
            picBox_OK_Click(null, null);
        }

        /// <summary>
        /// The location is recalculated each time so the drop-down lines up with the panel wherever
        /// the form now is.
        /// </summary>
        private void panel_Path_MouseDown(object sender, MouseEventArgs e)
        {
            dropDownForm.Location = this.PointToScreen(new Point(panel_Path.Location.X - 1, panel_Path.Location.Y + panel_Path.Height));
            dropDownForm.Visible = true;
        }

        private void panelItem_click(object sender, EventArgs e)
        {
            OverrideControl.UserPanel panel = sender as OverrideControl.UserPanel;
            // Draws straight onto the panel so the choice appears at once. Because rootPath is
            // then non-null, later paints keep redrawing it.
            rootPath_Paint(panel_Path.CreateGraphics(), panel.PathText);
            lblAvailable.Text = panel.AvailText;
            dropDownForm.Visible = false;
            rootPath = panel.PathText;
        }

        private void FormSelectPosition_Shown(object sender, EventArgs e)
        {
            // BeginInvoke puts the size lookup after the current message, so the window finishes
            // appearing before initUserInfoResult runs on the UI thread.
            BeginInvoke(new Action(() =>
            {
                initUserInfoResult();
            }));
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Layout for the dialog. The label texts set here are placeholders that the runtime code
        /// replaces, and panel_Path sits just inside the border that OnPaint draws.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSelectPosition));
            this.labelSyncNotice = new Label();
            this.lblNecessary = new Label();
            this.lblNecessarySize = new Label();
            this.lblAvailable = new Label();
            this.panel_Path = new Panel();
            this.picBox_OK = new OverrideControl.UserPictureBox();
            this.picBox_Close = new OverrideControl.UserPicBoxIcon();
            ((System.ComponentModel.ISupportInitialize)(this.picBox_OK)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picBox_Close)).BeginInit();
            this.SuspendLayout();
            // 
            // labelSyncNotice
            // 
            this.labelSyncNotice.Font = new Font("微软雅黑", 10.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.labelSyncNotice.Location = new Point(27, 75);
            this.labelSyncNotice.Name = "labelSyncNotice";
            this.labelSyncNotice.Size = new Size(466, 40);
            this.labelSyncNotice.TabIndex = 0;
            this.labelSyncNotice.Text = "云端的所有项目文件都将同步到CYSALIA云盘文件夹下，在本地电脑上编辑项目文件也会实时同步到云端。";
            // 
            // lblNecessary
            // 
            this.lblNecessary.AutoSize = true;
            this.lblNecessary.Font = new Font("微软雅黑", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.lblNecessary.Location = new Point(28, 185);
            this.lblNecessary.Name = "lblNecessary";
            this.lblNecessary.Size = new Size(92, 17);
            this.lblNecessary.TabIndex = 4;
            this.lblNecessary.Text = "所需存储空间：";
            // 
            // lblNecessarySize
            // 
            this.lblNecessarySize.AutoSize = true;
            this.lblNecessarySize.Font = new Font("微软雅黑", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.lblNecessarySize.Location = new Point(113, 185);
            this.lblNecessarySize.Name = "lblNecessarySize";
            this.lblNecessarySize.Size = new Size(59, 17);
            this.lblNecessarySize.TabIndex = 5;
            this.lblNecessarySize.Text = "106.2MB";
            // 
            // lblAvailable
            // 
            this.lblAvailable.AutoSize = true;
            this.lblAvailable.Font = new Font("微软雅黑", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.lblAvailable.Location = new Point(173, 185);
            this.lblAvailable.Name = "lblAvailable";
            this.lblAvailable.Size = new Size(92, 17);
            this.lblAvailable.TabIndex = 6;
            this.lblAvailable.Text = "可用存储空间：";
            // 
            // panel_Path
            // 
            this.panel_Path.Location = new Point(31, 137);
            this.panel_Path.Name = "panel_Path";
            this.panel_Path.Size = new Size(458, 38);
            this.panel_Path.TabIndex = 19;
            this.panel_Path.MouseDown += new MouseEventHandler(this.panel_Path_MouseDown);
            // 
            // picBox_OK
            // 
            this.picBox_OK.Image = ((Image)(resources.GetObject("picBox_OK.Image")));
            this.picBox_OK.ImageClick = ((Image)(resources.GetObject("picBox_OK.ImageClick")));
            this.picBox_OK.ImageHover = ((Image)(resources.GetObject("picBox_OK.ImageHover")));
            this.picBox_OK.ImageNormal = ((Image)(resources.GetObject("picBox_OK.ImageNormal")));
            this.picBox_OK.ImageText = "确认";
            this.picBox_OK.Location = new Point(209, 245);
            this.picBox_OK.Name = "picBox_OK";
            this.picBox_OK.Size = new Size(102, 40);
            this.picBox_OK.TabIndex = 16;
            this.picBox_OK.TabStop = false;
            this.picBox_OK.TextColor = Color.Empty;
            this.picBox_OK.TextFont = new Font("微软雅黑", 10.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.picBox_OK.Click += new EventHandler(this.picBox_OK_Click);
            // 
            // picBox_Close
            // 
            this.picBox_Close.Image = ((Image)(resources.GetObject("picBox_Close.Image")));
            this.picBox_Close.ImageClick = ((Image)(resources.GetObject("picBox_Close.ImageClick")));
            this.picBox_Close.ImageHover = ((Image)(resources.GetObject("picBox_Close.ImageHover")));
            this.picBox_Close.ImageNormal = ((Image)(resources.GetObject("picBox_Close.ImageNormal")));
            this.picBox_Close.Location = new Point(482, 0);
            this.picBox_Close.Name = "picBox_Close";
            this.picBox_Close.Size = new Size(30, 40);
            this.picBox_Close.TabIndex = 15;
            this.picBox_Close.TabStop = false;
            this.picBox_Close.Click += new EventHandler(this.picBox_Close_Click);
            // 
            // FormSelectPosition
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(520, 315);
            this.Controls.Add(this.panel_Path);
            this.Controls.Add(this.picBox_OK);
            this.Controls.Add(this.picBox_Close);
            this.Controls.Add(this.labelSyncNotice);
            this.Controls.Add(this.lblAvailable);
            this.Controls.Add(this.lblNecessarySize);
            this.Controls.Add(this.lblNecessary);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSelectPosition";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "请选择CYSALIA云盘位置";
            this.Shown += new EventHandler(this.FormSelectPosition_Shown);
            this.MouseDown += new MouseEventHandler(this.FormSelectPosition_MouseDown);
            ((System.ComponentModel.ISupportInitialize)(this.picBox_OK)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picBox_Close)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
