/*
 * Runs the tray popup of a sync client. Clicking the tray icon shows the form next to the cursor,
 * and the form hides again when it loses focus. The tray icon, its tooltip and the status line
 * reflect login, sync-folder, network, disk-space and sync state. A timer-type background thread
 * re-reads sync progress and marshals label updates onto the UI thread with Invoke. Events from
 * the sync controller, network helper, context and root-path assignment trigger the same redraw,
 * then stop syncing or resume it if no blocking condition remains. Menu entries open the folder,
 * website, settings, feedback and sign tool; launching the sign tool also starts pushing refreshed
 * tokens to it over an IPC channel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CysaLiaLib.PublicInformModules;
using CysaLiaLib.ResourcesStatus;
using CysaLiaLib.Utility;
using CysaLiaLib.ThreadMgr;
using CysaLiaLib.Controller;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Configuration;
using CysaLiaLib.Connection;
using Newtonsoft.Json;

namespace CysaLia
{
    internal partial class FormMain : CCWin.SkinMain
    {
        /// <summary>
        /// At most this many analyzing or syncing entries are fetched and passed to the analyzing
        /// text builder.
        /// </summary>
        private const int maxAnalyzingListCount = 2;
        /// <summary>
        /// Pixel width the status label may reach before RedrawLabelWhenSyncing trims analyzing
        /// text one character at a time; the 15-character limit below is applied first as a coarse
        /// cut.
        /// </summary>
        private const int maxLabelStatusWidth = 140;
        private const int maxLabelStatusTextLength = 15;
        /// <summary>
        /// Process name matched by ExitMonitorProcess; each process with this name is killed on
        /// exit.
        /// </summary>
        private const string monitorProcessName = "CysaLiaMonitor";

        /// <summary>
        /// Cached name drawn as initials in the avatar circle by panelUserinfo_Paint; set whenever
        /// user info is applied.
        /// </summary>
        private string trueName = "";

        private UserInfoBox _userInfo;

        /// <summary>
        /// Non-null once ConnectTokenUpdateService has succeeded, which makes later calls return
        /// early so the channel is registered and the token handler subscribed only once.
        /// </summary>
        private IpcChannel _tokenUpdateClientChannel;
        /// <summary>
        /// Remote proxy in the sign tool's process; assigning its DataSource publishes the
        /// encrypted tokens.
        /// </summary>
        private BindingSource _tokenUpdateService;

        public UserInfoBox UserInfo
        {
            get
            {
                return _userInfo;
            }
            set
            {
                // Only a different reference triggers the label refresh, so setting the same
                // object again does nothing.
                if (_userInfo != value)
                {
                    _userInfo = value;
                    if (UserInfo != null && UserInfo.CurrentUserInfo != null)
                    {
                        // The setter can be called from non-UI threads, so label and panel changes
                        // go through Invoke; this needs the handle created in the constructor.
                        this.Invoke(new MethodInvoker(() =>
                        {
                            lblUserTrueName.Text = UserInfo.CurrentUserInfo.trueName;
                            lblUserTel.Text = UserInfo.CurrentUserInfo.userTel;
                            trueName = UserInfo.CurrentUserInfo.trueName;
                            // Shrinks the user panel to end at the status panel's top (64),
                            // uncovering the status row and menu items that ShowCurrentWindow
                            // covers while the user info is missing.
                            panelUserinfo.Height = panelStatus.Top;
                        }));
                    }

                }
            }
        }

        private bool synchronized = true;
        /// <summary>
        /// Written each tick by the refresh thread; OnSynchronizedChanged, and with it a full tray
        /// redraw, runs only when the value flips, not on every tick.
        /// </summary>
        private bool Synchronized
        {
            get { return synchronized; }
            set
            {
                if (synchronized != value)
                {
                    synchronized = value;
                    OnSynchronizedChanged();
                }
            }
        }

        private MidContext Context;

        /// <summary>
        /// Taken from GlobalResources at field initialization, so the controller must exist before
        /// this form is constructed.
        /// </summary>
        private SyncController syncController = GlobalResources.MyController;
        /// <summary>
        /// Set by downErrorEventHandler and cleared by OnNotEnoughSpaceExceptionRecover; while
        /// true, the timer refresh is skipped and ExistsExceptionsToPreventRecoverSync blocks
        /// resuming.
        /// </summary>
        private bool IsDuringNotEnoughSpaceErrorStatus;

        /// <summary>
        /// One details window is created and reused each time the status label is clicked with a
        /// remaining count.
        /// </summary>
        private FormSyncingDetails formSyncingDetails;
        /// <summary>
        /// These three fields are written by the refresh thread and read later on the UI thread by
        /// RedrawOnStatusChange, so a redraw shows the last values the timer collected.
        /// </summary>
        private string[] analyzingFileList = new string[0];
        private List<string> syncingList = new List<string>();
        private FormMainLogout formMainLogout;
        private FormCollection formCollection;
        private int syncDetailsCount = 0;

        private bool _hasSignTool;

        public FormMain()
        {
            Context = MidContext.Context;
            InitializeComponent();
            // Checked once here; initControls reads the flag to hide the sign tool entry and
            // shrink the form, and OnPaint uses it to place the second separator.
            _hasSignTool = HasSignTool();
            formCollection = UIComponentFactory.Instance.GetFormCollection();
            formMainLogout = new FormMainLogout();
            Deactivate += FormMain_Deactivate;



            this.Opacity = 0; ///默认第一次加载的时候不显示
            notifyIcon.Icon = Properties.Resources.SyncNormalIcon;
            this.Icon = Properties.Resources.logo1;
            this.TopMost = true;
            this.Load += FormMain_Load;
            panelUserinfo.Paint += panelUserinfo_Paint;

            // These handlers run on whatever thread raises the event, which is why each one
            // marshals its UI work through Invoke.
            NimHelper.Instance.ConnectEvent += OnConnect;
            NimHelper.Instance.DisconnectEvent += OnDisconnect;

            syncController.SyncError += downErrorEventHandler;
            syncController.SyncStopped += OnSyncPaused;
            syncController.SyncRecovered += OnSyncRecovered;
            GlobalResources.rootPathAssigned += RootPathAssigned;
            Context.LoginoutEvent += OnLoginoutEvent;
            Context.DBInitedEvent += OnDBInitedEvent;

            this.initControls();
            this.CreateHandle();/// 创建Controller时一起创建此窗体的句柄，以便在线程成功启动后在第一时间内刷新界面; 若不创建句柄，则可能需要用户点击托盘图标后界面才会更新。

            // The timer thread calls RedrawInIntervals with the 1000 argument as its interval; the
            // hash code keeps the thread name distinct per form instance.
            IThreadTask refreshingThreadTask = ThreadManager.Instance.CreateThread(("同步明细刷新线程" + GetHashCode()), ThreadTaskType.TIMER, 1000, RedrawInIntervals);
            refreshingThreadTask.Start(null);

            formSyncingDetails = new FormSyncingDetails();
        }

        /// <summary>
        /// 窗体可见
        /// </summary>
        /// <returns></returns>
        private bool FormVisible()
        {
            // Any of these states means a label update would be invisible or could fail, so the
            // periodic refresh skips its work.
            if ((!this.IsHandleCreated) || this.IsDisposed || this.Disposing || (!this.Visible) || this.WindowState == FormWindowState.Minimized)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stored in lblStatus.Tag so the click handlers can tell which status the label currently
        /// shows.
        /// </summary>
        private enum ControlTag { duringFirstSyncCheck, syncingWithoutRemainCount, syncingWithRemainCount, synced, syncStopped, notExistRootFolder, notEnoughSpace, networkFailure, analyzing }

        private void RedrawInIntervals(object state)
        {
            // Refreshes the sync flag first, so a change of state redraws the tray before the
            // label detail is updated.
            Synchronized = SyncingRelatedUIUtility.IsSynchronized();
            RefreshSyncDetailsLabel();
        }

        private void RefreshSyncDetailsLabel()
        {
            // Each blocking condition is drawn by RedrawOnStatusChange instead, so the periodic
            // refresh only touches the label while sync is actually running and the popup is
            // visible.
            if (Context.IsLogout || string.IsNullOrEmpty(GlobalResources.RootPath) || !Directory.Exists(GlobalResources.RootPath)
                || !UIComponentFactory.Instance.GetNetworkInfo().IsConnected || IsDuringNotEnoughSpaceErrorStatus
                || !syncController.SyncRunning || !FormVisible())
            {
                return;
            }

            if (Synchronized)
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    // Combines the relative time from timeConvert with the localized suffix, for
                    // example a "just now" text when the last sync is under a minute old.
                    lblStatus.Text = timeConvert(syncController.LastSyncTime) + MidContext.GetString("Sync");
                    lblStatus.Tag = ControlTag.synced;
                }));
            }
            else
            {
                SyncInfoManager syncInfoManager = new SyncInfoManager();
                // Counts failed and in-transfer entries; a non-zero count shows the "remaining"
                // text and makes the label clickable for details.
                syncDetailsCount = syncInfoManager.GetAllFailedInfo().Count() + syncInfoManager.GetAllFileTransferInfo().Count();
                if (syncDetailsCount == 0)
                {
                    // Only when nothing is failed or transferring is the analyzing list read; if
                    // it is empty as well, up to two syncing resources from the tree are used
                    // instead.
                    analyzingFileList = syncController.AnalyzingFileList;

                    if (analyzingFileList == null || analyzingFileList.Length == 0)
                    {
                        syncingList = ResourcesStatus.Instance.GetAllSyncingResourceFromTree(maxAnalyzingListCount);
                    }
                }

                this.Invoke(new MethodInvoker(() =>
                {
                    RedrawLabelWhenSyncing(syncDetailsCount, analyzingFileList, syncingList);
                }));
            }
        }

        /// <summary>
        /// Picks one of three texts: analyzing names, plain "syncing", or a count such as
        /// "SyncingRemainCount" formatted with 7. Only analyzing text is trimmed to fit the label.
        /// </summary>
        private void RedrawLabelWhenSyncing(int syncDetailsCount, string[] analyzingFileList, List<string> syncingList)
        {
            if (syncDetailsCount == 0)
            {
                string analyzingText = SyncingRelatedUIUtility.GetAnalyzingText(analyzingFileList, syncingList, maxAnalyzingListCount);
                if (!string.IsNullOrEmpty(analyzingText))
                {
                    lblStatus.Text = analyzingText;
                    lblStatus.Tag = ControlTag.analyzing;
                }
                else
                {
                    lblStatus.Text = MidContext.GetString("Syncing");
                    lblStatus.Tag = ControlTag.syncingWithoutRemainCount;
                }
            }
            else
            {
                lblStatus.Text = string.Format(MidContext.GetString("SyncingRemainCount"), syncDetailsCount);
                lblStatus.Tag = ControlTag.syncingWithRemainCount;
            }

            // Because the label is auto-sized, its Width follows each shortened text. For an
            // 18-character name, the text is cut to 15 and then shortened one character per step
            // until the width is 140 or less. An ellipsis is appended at the end, so the result
            // may be slightly wider than 140.
            if ((ControlTag)lblStatus.Tag == ControlTag.analyzing && lblStatus.Text.Length > maxLabelStatusTextLength)
            {
                //先简单地截取一断
                lblStatus.Text = lblStatus.Text.Substring(0, maxLabelStatusTextLength);

                //再一层一层地更新截取
                for (int i = lblStatus.Text.Length - 1; lblStatus.Width > maxLabelStatusWidth && i > 0; i--)
                {
                    lblStatus.Text = lblStatus.Text.Substring(0, i);
                }

                lblStatus.Text = string.Format("{0}…", lblStatus.Text);
            }
        }
        public NotifyIcon NotifyIcon { get { return notifyIcon; } }

        private void panelUserinfo_Paint(object sender, PaintEventArgs e)
        {
            // Draws a 34-pixel gray circle at (20,20) as the avatar background, even when no name
            // is known.
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.FillEllipse(Brushes.Gray, 20, 20, 34, 34);

            if (string.IsNullOrEmpty(trueName))
                return;
            System.Drawing.Font font = new System.Drawing.Font("微软雅黑", 10);
            // One-character names are centered in the circle with a 1-pixel shift right. A
            // measured width of 20 gives x = 20 + (34-20)/2 + 1 = 28.
            if (trueName.Length == 1)
            {
                SizeF ss = e.Graphics.MeasureString(trueName, font);
                e.Graphics.DrawString(trueName, font, Brushes.White, 20 + (34 - ss.Width) / 2 + 1, 20 + (34 - ss.Height) / 2);

            }
            // Longer names draw only their last two characters, centered the same way.
            if (trueName.Length >= 2)
            {
                SizeF ss = e.Graphics.MeasureString(trueName.Substring(trueName.Length - 2), font);
                e.Graphics.DrawString(trueName.Substring(trueName.Length - 2), font, Brushes.White, 20 + (34 - ss.Width) / 2 + 1, 20 + (34 - ss.Height) / 2);

            }
            font.Dispose();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // The first separator at y 116 sits on the bottom edge of the status panel (64 + 52).
            e.Graphics.DrawLine(Pens.LightGray, new Point(0, 116), new Point(275, 116));
            // The second separator moves down 34 pixels, one menu item's height, when the sign
            // tool entry is shown.
            e.Graphics.DrawLine(Pens.LightGray, new Point(0, _hasSignTool ? 238 : 204), new Point(275, _hasSignTool ? 238 : 204));
        }

        private void initControls()
        {
            lblUserTrueName.ForeColor = ColorTranslator.FromHtml("#2c2e3b");
            lblUserTel.ForeColor = ColorTranslator.FromHtml("#b3b3b3");
            lblStatus.ForeColor = ColorTranslator.FromHtml("#2c2e3b");

            //打开同步文件夹
            userPicBoxOpenFolder.TextColor = ColorTranslator.FromHtml("#2c2e3b");
            userPicBoxOpenFolder.Text = MidContext.GetString("SyncFolders");
            userPicBoxOpenFolder.Visible = true;
            //访问web文件柜
            userPicBoxVisitWeb.TextColor = ColorTranslator.FromHtml("#2c2e3b");
            userPicBoxVisitWeb.Text = MidContext.GetString("VisitWebLogin");
            userPicBoxVisitWeb.Visible = true;

            //通知列表
            userPicBoxNotifyList.TextColor = ColorTranslator.FromHtml("#2c2e3b");
            userPicBoxNotifyList.Text = MidContext.GetString("NoticeList");

            //反馈问题
            userPicBoxFeedback.TextColor = ColorTranslator.FromHtml("#2c2e3b");
            userPicBoxFeedback.Text = MidContext.GetString("Feedback");
            userPicBoxFeedback.Visible = true;
            //设置
            userPicBoxSettings.TextColor = ColorTranslator.FromHtml("#2c2e3b");
            userPicBoxSettings.Text = MidContext.GetString("Settings");
            userPicBoxSettings.Visible = true;

            //签章工具
            userPicBoxSignTool.TextColor = ColorTranslator.FromHtml("#2c2e3b");
            userPicBoxSignTool.Text = MidContext.GetString("SignToolName");
            if (_hasSignTool)
            {
                userPicBoxSignTool.Visible = true;
            }
            else
            {
                userPicBoxSignTool.Visible = false;
                // Without the sign tool the form loses one item's height (34, from 360 to 326
                // client height), and the bottom-anchored Feedback, Settings and Exit entries move
                // up with the bottom edge.
                userPicBoxSignTool.Parent.Height -= userPicBoxSignTool.Height;
            }
            //退出
            userPicBoxExit.TextColor = ColorTranslator.FromHtml("#2c2e3b");
            userPicBoxExit.Text = MidContext.GetString("Exit");
            userPicBoxExit.Visible = true;

            btn_Status.FlatAppearance.MouseOverBackColor = ColorTranslator.FromHtml("#e1e3ea");
            btn_Status.FlatAppearance.MouseDownBackColor = ColorTranslator.FromHtml("#d1d3d8");
            btn_Status.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#ebebeb");

            // Clicks on the name and phone labels inside the user panel open settings as well.
            foreach (Control c in panelUserinfo.Controls)
            {
                c.Click += userPicBoxSettings_Click;
            }
        }

        private bool HasSignTool()
        {
            try
            {
                // A missing key yields null and Path.Combine then throws, which the catch turns
                // into false, as it does for any other failure.
                string signToolRelativePath = ConfigurationManager.AppSettings["SignToolRelativePath"];
                signToolRelativePath = System.IO.Path.Combine(Application.StartupPath, signToolRelativePath);
                return File.Exists(signToolRelativePath);
            }
            catch
            {
                return false;
            }
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            // Hides the form on its first load; from then on only ShowCurrentWindow makes it
            // visible.
            Hide();
        }

        private void FormMain_Deactivate(object sender, EventArgs e)
        {
            //点击了其他区域的时候自动关闭

            Hide();

        }

        private void FormMain_SizeChanged(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                // A minimized popup is removed from the taskbar and hidden, so it can only come
                // back through the tray icon.
                this.WindowState = FormWindowState.Minimized;
                this.ShowInTaskbar = false;
                this.Visible = false;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
        }

        private void notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            Context.Log.Debug("NotifyIcon clicked.");
            // A left click opens the normal view; any other button passes showMenu true, which
            // only matters while logged out.
            ShowCurrentWindow(e.Button != MouseButtons.Left);
        }

        public Form ShowCurrentWindow(bool showMenu = false)
        {
            Context.Log.Info("Start loading tray menu.");

            // While logged out, a left click brings up the login form, but only if a login has
            // begun; the login form is returned either way. Other clicks show the logout menu.
            if (Context.IsLogout)
            {
                if (showMenu == false)
                {
                    FormLoginNew formLogin = formCollection.LoginForm;
                    if (formLogin.BeginLogin)
                    {
                        formLogin.ShowTop();
                    }

                    return formLogin;
                }
                else
                {
                    formMainLogout.ShowTop();
                    return formMainLogout;
                }
            }

            // The form starts at opacity 0, so the first real display depends on setting it to 1
            // here.
            this.WindowState = FormWindowState.Normal;
            this.Opacity = 1;
            this.ShowInTaskbar = false;
            if (NoticeForm.FormSuspension.haveNewNotify())
            {
                picBoxNoticeTip.Visible = true;
            }

            if (UserInfo != null && UserInfo.CurrentUserInfo != null)
            {
                lblUserTrueName.Text = UserInfo.CurrentUserInfo.trueName;
                lblUserTel.Text = UserInfo.CurrentUserInfo.userTel;
                trueName = UserInfo.CurrentUserInfo.trueName;
                panelUserinfo.Height = panelStatus.Top;
            }
            else
            {
                // Without user info, the user panel is stretched down to the Exit entry and
                // brought to front, covering the status row and the upper menu entries until the
                // UserInfo setter shrinks it again.
                lblUserTrueName.Text = "正在登录...";
                lblUserTel.Text = "......";
                panelUserinfo.Height = userPicBoxExit.Top;
                panelUserinfo.BringToFront();
            }

            // Passing false lets labels update even though the form is not yet visible; the
            // default check would skip them.
            RedrawOnStatusChange(false);
            setFormLocation();
            Show();
            FormCommon.SwitchToThisWindow(this.Handle, true);
            Context.Log.Info("Loading tray menu success.");

            return this;
        }

        //窗体位置
        private void setFormLocation()
        {
            Rectangle maxWindow = Screen.PrimaryScreen.WorkingArea;
            Point p = Control.MousePosition;
            int screenWidth = maxWindow.Width;
            int x = Control.MousePosition.X;

            // All four taskbar positions are checked in turn, so the last matching check decides
            // the placement.
            if (FormCommon.GetTaskBarLocation() == TaskBarLocation.BOTTOM)/// 在任务栏底部
            {
                // With a 1920-pixel-wide work area and a 275-pixel form, a cursor at x 1700 gives
                // 1975 > 1900, so the form opens with LEFTTOP; at x 1500 it gives 1775 and
                // RIGHTTOP is used.
                if (x + Width > screenWidth - 20)
                    FormCommon.SetPosition(FormLocation.LEFTTOP, this, p);
                else
                    FormCommon.SetPosition(FormLocation.RIGHTTOP, this, p);
            }
            if (FormCommon.GetTaskBarLocation() == TaskBarLocation.TOP)
            {
                if (x + Width > screenWidth - 20)///靠右侧
                {
                    FormCommon.SetPosition(FormLocation.LEFTDOWN, this, p);
                }
                else
                {
                    FormCommon.SetPosition(FormLocation.RIGHTDOWN, this, p);
                }
            }
            if (FormCommon.GetTaskBarLocation() == TaskBarLocation.LEFT)
            {
                FormCommon.SetPosition(FormLocation.RIGHTTOP, this, p);
            }
            if (FormCommon.GetTaskBarLocation() == TaskBarLocation.RIGHT)
            {
                FormCommon.SetPosition(FormLocation.LEFTTOP, this, p);
            }
        }

        /// <summary>
        /// Turns a time into relative text, and returns "-" for a time in the future.
        /// </summary>
        private string timeConvert(DateTime specifiedTime)
        {
            DateTime nowTime = DateTime.Now;

            if (specifiedTime > nowTime)
                return "-";

            TimeSpan delta = nowTime - specifiedTime;
            if (delta.TotalMinutes < 1)
                return MidContext.GetString("JustNow");

            TimeSpan nowSpan = new TimeSpan(nowTime.Ticks);
            TimeSpan specifiedSpan = new TimeSpan(specifiedTime.Ticks);

            // The hour and day comparisons use whole-hour and whole-day boundaries of the tick
            // counts, not elapsed time. At 10:05, a time of 10:01 gives "4 minutes ago", while
            // 9:58 is only 7 minutes back but crosses the hour boundary and shows "today 9:58".
            if ((int)nowSpan.TotalHours - (int)specifiedSpan.TotalHours < 1)
                return (int)delta.TotalMinutes + MidContext.GetString("MinutesAgo");
            if ((int)nowSpan.TotalDays - (int)specifiedSpan.TotalDays < 1)
                return MidContext.GetString("Today") + specifiedTime.ToShortTimeString();
            // A time on the previous calendar day, however late, gets the "yesterday" text; older
            // times in the same year omit the year.
            if ((int)nowSpan.TotalDays - (int)specifiedSpan.TotalDays < 2)
                return MidContext.GetString("Yesterday") + specifiedTime.ToShortTimeString();

            if (nowTime.Year - specifiedTime.Year < 1)
                return specifiedTime.ToString("MM-dd HH:mm");

            return specifiedTime.ToString("yyyy-MM-dd HH:mm");
        }

        private void openSyncFolder()
        {
            // Does nothing while logged out or when the sync folder is unset or missing;
            // Process.Start on a directory path opens it in the shell.
            if (!string.IsNullOrEmpty(GlobalResources.RootPath) && Directory.Exists(GlobalResources.RootPath)
                && !Context.IsLogout)
            {
                Process.Start(GlobalResources.RootPath);
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "<Pending>")]
        private void settingsShow()
        {
            try
            {
                // A new settings form is built on each click, given the shared login form and the
                // current user info.
                FormSettings frmSet = new FormSettings(formCollection.LoginForm, UserInfo);
                FormCommon.SetFormToTop(frmSet);
            }
            catch (Exception err)
            {

                Context.Log.Error("Fail to show setting", err);
            }

        }

        private void selectRootPathShow()
        {
            try
            {
                FormSelectPosition formSelectPosition = formCollection.SelectPositionForm;
                formSelectPosition.UserInfo = UserInfo;
                // Skips showing the form while a position is already being set, so repeated clicks
                // do not stack windows.
                if (formSelectPosition.SettingPositionNow == false)
                {
                    FormCommon.SetFormToTop(formSelectPosition);
                }
            }
            catch (Exception err)
            {
                Context.Log.Error("Fail to show Select Root Form", err);
            }

        }

        /// <summary>
        /// Close() from AppExit ends here, so closing the form by any route runs the full shutdown.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            AppExitInternal();
        }

        private void AppExitInternal()
        {
            try
            {
                // The monitor is killed first, before any step that could throw. The finally block
                // always calls Application.Exit, even when a step fails.
                ExitMonitorProcess();
                this.Visible = false;
                Application.DoEvents();

                // When logged out, sync is not stopped and folder icons are not restored before
                // exit.
                if (Context.IsLogout)
                {
                    return;
                }

                syncController.StopSync();

                Context.Log.Info("Chage folder icon back begin.");

                IconOperation.RecoverAllFolderIconEx();

                Context.Log.Info("Chage folder icon back end.");

                Context.Log.Info("Application exit.");
            }
            catch (Exception ex)
            {
                Context.Log.Error("AppExitInternal", ex);
            }
            finally
            {
                Application.Exit();
            }
        }

        public void AppExit()
        {
            this.Close();
        }

        private void ExitMonitorProcess()
        {
            Process[] processes = Process.GetProcessesByName(monitorProcessName);
            foreach (Process process in processes)
            {
                // Every process with the monitor name is killed; a Kill failure propagates to
                // AppExitInternal's catch, skipping the remaining steps there.
                process.Kill();

            }
        }

        private void userPicBoxOpenFolder_Click(object sender, EventArgs e)
        {
            openSyncFolder();
        }

        private async void userPicBoxVisitWeb_Click(object sender, EventArgs e)
        {
            // The URL comes from an async lookup; the shell then opens it with the default
            // handler.
            String cysaliaWebHome = await GlobalResources.GetWebURLAutoLogin(GlobalResources.URLType.home);
            Process.Start(cysaliaWebHome);
        }

        private void userPicBoxNotifyList_Click(object sender, EventArgs e)
        {
            NoticeForm.FormNotifyTotal.showNotifyForm();
            // Opening the list clears the red dot that ShowCurrentWindow shows when new notices
            // exist.
            picBoxNoticeTip.Visible = false;
        }

        private void OnFeedbackClicked(object sender, EventArgs e)
        {
            FormFeedback.ShowForm();
        }

        private void userPicBoxSettings_Click(object sender, EventArgs e)
        {
            settingsShow();
        }

        private void OnUserPicBoxSignToolClick(object sender, EventArgs e)
        {
            // The tool's existence is checked again on each click because the file may have
            // changed since startup.
            string signToolRelativePath = ConfigurationManager.AppSettings["SignToolRelativePath"];
            signToolRelativePath = System.IO.Path.Combine(Application.StartupPath, signToolRelativePath);
            if (File.Exists(signToolRelativePath))
            {
                string args = string.Empty;
                try
                {
                    // Only the drive root of the sync folder is passed on. A RootPath of D:\Sync
                    // gives D:\, and a null UserInfo or CurrentUserInfo ends in the catch below.
                    DirectoryInfo dirInfo = new DirectoryInfo(GlobalResources.RootPath);
                    args = new SignToolParameters()
                    {
                        CurrentToken = GlobalResources.CurrentToken,
                        RefreshToken = GlobalResources.RefreshToken,
                        UserId = UserInfo.CurrentUserInfo.userID,
                        TrueName = UserInfo.CurrentUserInfo.trueName,
                        UserTel = UserInfo.CurrentUserInfo.userTel,
                        RootPath = dirInfo.Root.FullName,
                        ParentProcessId = Process.GetCurrentProcess().Id,
                        Server = GlobalResources.ServerAddress
                    }.ToString();

                    Process.Start(signToolRelativePath, args);

                    // Connecting after the launch lets the sign tool receive later token
                    // refreshes; the retries below give its channel time to come up.
                    ConnectTokenUpdateService();
                }
                catch (Exception ex)
                {
                    Log.GetDefaultLog().Error("启动签章工具失败：{0}", ex);
                }
            }
            else
            {
                Utility.CysaLiaMessageBox.ShowAsync("noSuchTool");
            }
        }

        private void ConnectTokenUpdateService()
        {
            // After one success, later launches reuse the existing connection.
            if (_tokenUpdateClientChannel != null)
                return;
            Exception ex = null;
            try
            {
                int retryCount = 0;
                // Up to five attempts, waiting 100, 200, 300, 400 and 500 ms after failures 1 to
                // 5. Any success clears the stored exception and leaves the loop.
                while (retryCount < 5)
                {
                    try
                    {
                        retryCount++;
                        _tokenUpdateClientChannel = new IpcChannel();
                        ChannelServices.RegisterChannel(_tokenUpdateClientChannel, false);
                        _tokenUpdateService = (BindingSource)RemotingServices.Connect(typeof(BindingSource), "ipc://BIMDSingtool_Channel/token");
                        ex = null;
                        // Removing before adding ensures the token handler is attached only once.
                        GlobalResources.TokenChanged -= GlobalResources_TokenChanged;
                        GlobalResources.TokenChanged += GlobalResources_TokenChanged;
                        break;
                    }
                    catch (Exception ex1)
                    {
                        _tokenUpdateClientChannel = null;
                        ex = ex1;
                        Thread.Sleep(100 * retryCount);
                    }
                }

                // Rethrowing inside the outer try routes the last failure to the single log call
                // below.
                if (ex != null)
                    throw ex;
            }
            catch (Exception ex1)
            {
                Log.GetDefaultLog().ErrorFormat("会话更新服务启动失败：{0}", ex1);
            }
        }

        void GlobalResources_TokenChanged(object sender, EventArgs e)
        {
            try
            {
                // The current token is sent first and the refresh token second; both are encrypted
                // and Base64-encoded before the list is assigned to the remote object.
                List<string> tokens = new List<string>();
                tokens.Add(Des(GlobalResources.CurrentToken));
                tokens.Add(Des(GlobalResources.RefreshToken));
                _tokenUpdateService.DataSource = tokens;
            }
            catch (Exception ex)
            {
                Log.GetDefaultLog().ErrorFormat("发布会话令牌失败：{0}", ex);
            }
        }

        private string Des(string str)
        {
            // DES in the provider's default CBC mode with PKCS7 padding. A 16-byte UTF-8 input
            // gains a full 8-byte pad block, giving 24 bytes and 32 Base64 characters. A null
            // input throws and is logged by the caller.
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider()
            {
                Key = Encoding.ASCII.GetBytes("<DESKEY>"),
                IV = Encoding.ASCII.GetBytes("<DES_IV>")
            })
            using (ICryptoTransform trans = des.CreateEncryptor())
            {
                var bytes = Encoding.UTF8.GetBytes(str);
                return Convert.ToBase64String(trans.TransformFinalBlock(bytes, 0, bytes.Length), Base64FormattingOptions.None);
            }
        }

        private void userPicBoxExit_Click(object sender, EventArgs e)
        {
            // The tray icon is disposed before closing; afterwards NotifyIconIsDispose makes any
            // later redraw return early.
            notifyIcon.Dispose();
            AppExit();
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "<Pending>")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "<Pending>")]
        private void lblStatus_Click(object sender, EventArgs e)
        {
            // A missing tag, or a missing sync folder, leads to the folder-selection form; only
            // the remaining-count state opens the details window, and other states ignore the
            // click.
            if (lblStatus.Tag == null || (ControlTag)lblStatus.Tag == ControlTag.notExistRootFolder)
            {
                selectRootPathShow();
                return;
            }

            if ((ControlTag)lblStatus.Tag == ControlTag.syncingWithRemainCount)
            {
                formSyncingDetails.Show();
            }
            return;
        }

        private void btn_Status_Click(object sender, EventArgs e)
        {
            Log.GetDefaultLog().Debug("Syncing status button is clicked!!");
            // The button text set in RedrawOnStatusChange decides the action: the localized Stop
            // text means sync is running.
            if (btn_Status.Text == MidContext.GetString("Stop"))
            {
                syncController.StopSync();
            }
            else if (lblStatus.Tag == null || (ControlTag)lblStatus.Tag == ControlTag.notExistRootFolder)
            {
                selectRootPathShow();
            }
            else
            {
                syncController.RecoverSync();
            }

            // The popup is hidden after any of the three actions.
            this.Hide();
        }

        private void OnLoginoutEvent()
        {
            // The redraw runs on the UI thread, but the stop or recover call stays on the thread
            // that raised the event.
            this.Invoke(new MethodInvoker(() =>
            {
                RedrawOnStatusChange();
            }));

            if (Context.IsLogout)
            {
                syncController.StopSync();
            }
            else
            {
                // Logging in resumes sync only if none of the blocking conditions hold.
                if (!ExistsExceptionsToPreventRecoverSync())
                {
                    syncController.RecoverSync();
                }
            }
        }

        private void OnDBInitedEvent()
        {
            // Resuming also needs the database, which ExistsExceptionsToPreventRecoverSync checks
            // through Context.DBInited.
            if (!ExistsExceptionsToPreventRecoverSync())
            {
                syncController.RecoverSync();
            }
        }

        private void RootPathAssigned(string path)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                RedrawOnStatusChange();
            }));

            if (!ExistsExceptionsToPreventRecoverSync())
            {
                syncController.RecoverSync();
            }
        }

        private void OnDisconnect()
        {
            this.Invoke(new MethodInvoker(() =>
            {
                // The notice uses id 2, the same value OnConnect passes to closeErrorNotifyForm,
                // so reconnecting removes it.
                NoticeForm.FormSuspension.newNotify(new NoticeForm.NotifyItem(2, "网络连接异常,无法进行同步", "请查看计算机网络或防火墙设置"));
                RedrawOnStatusChange();
                syncController.StopSync();
            }));
        }

        public void OnConnect()
        {
            Context.IsReadCookie = false;
            this.Invoke(new MethodInvoker(() =>
            {
                NoticeForm.FormSuspension.closeErrorNotifyForm(2);
                RedrawOnStatusChange();

                if (!ExistsExceptionsToPreventRecoverSync())
                {
                    syncController.RecoverSync();
                }
            }));
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "<Pending>")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "<Pending>")]
        private void downErrorEventHandler(object sender, SyncErrorArgs e)
        {
            // Only the not-enough-space error is handled; other error types are ignored here.
            if (e.Type == ErrorType.NOT_ENOUGH_SPACE_EXCEPTION)
            {
                // The flag is set before the Invoke, so checks made on other threads see the
                // blocked state at once.
                IsDuringNotEnoughSpaceErrorStatus = true;
                this.Invoke(new MethodInvoker(() =>
                {
                    // Uses id 1, which OnNotEnoughSpaceExceptionRecover closes when sync is
                    // recovered.
                    NoticeForm.NotifyItem notify = new NoticeForm.NotifyItem(1, string.Format("存储空间不足,无法进行同步!"),
                         string.Format("请尝试清理磁盘空间"));
                    NoticeForm.FormSuspension.newNotify(notify);
                    RedrawOnStatusChange();
                    syncController.StopSync();
                }));
            }
        }

        /// <summary>
        /// Clears the space error on every sync recovery, whether or not the error was set.
        /// </summary>
        private void OnNotEnoughSpaceExceptionRecover()
        {
            this.Invoke(new MethodInvoker(() =>
              {
                  NoticeForm.FormSuspension.closeErrorNotifyForm(1);

                  IsDuringNotEnoughSpaceErrorStatus = false;
                  RedrawOnStatusChange();


                  if (!ExistsExceptionsToPreventRecoverSync())
                  {
                      syncController.RecoverSync();
                  }
              }));
        }

        /// <summary>
        /// Returns true if any of five conditions holds: logged out, sync folder unset or missing,
        /// network down, not-enough-space error active, or database not initialized.
        /// </summary>
        private bool ExistsExceptionsToPreventRecoverSync()
        {
            if (Context.IsLogout)
                return true;

            if (string.IsNullOrEmpty(GlobalResources.RootPath) || !Directory.Exists(GlobalResources.RootPath))
                return true;

            if (!UIComponentFactory.Instance.GetNetworkInfo().IsConnected)
                return true;

            if (IsDuringNotEnoughSpaceErrorStatus)
                return true;

            if (!Context.DBInited)
                return true;

            return false;
        }

        private void OnSyncRecovered()
        {
            OnNotEnoughSpaceExceptionRecover();
            this.Invoke(new MethodInvoker(() =>
            {
                RedrawOnStatusChange();
            }));
        }

        private void OnSyncPaused()
        {
            this.Invoke(new MethodInvoker(() =>
            {
                RedrawOnStatusChange();
            }));
        }

        private void OnSynchronizedChanged()
        {
            this.Invoke(new MethodInvoker(() =>
            {
                RedrawOnStatusChange();
            }));
        }

        ///重绘托盘的状态
        private void RedrawOnStatusChange(bool checkVisible = true)
        {
            Console.WriteLine("redraw");
            // Nothing is drawn before the handle exists or after the tray icon's internal window
            // is gone.
            if (!this.IsHandleCreated
                || NotifyIconIsDispose(notifyIcon))
                return;

            // Logged out takes priority over all other states and also hides the popup.
            if (Context.IsLogout)
            {
                notifyIcon.Text = MidContext.GetString("LoginCYSALIA");
                notifyIcon.Icon = Properties.Resources.SyncNormalIcon;
                this.Visible = false;
                return;
            }

            bool isRunning = syncController.SyncRunning;
            bool isConnected = UIComponentFactory.Instance.GetNetworkInfo().IsConnected;

            // The button is hidden while offline. Its text, Stop or Recover, follows the running
            // state and is compared in btn_Status_Click.
            btn_Status.Visible = isConnected;
            btn_Status.Text = isRunning ? MidContext.GetString("Stop") : MidContext.GetString("Recover");

            // The remaining states are checked in a fixed priority: missing sync folder, offline,
            // not enough space, stopped, synchronized, then syncing. The tray text and icon always
            // change, but the popup's labels change only when checkVisible is false or the form is
            // visible.
            if (string.IsNullOrEmpty(GlobalResources.RootPath)
                || !Directory.Exists(GlobalResources.RootPath))
            {
                notifyIcon.Text = MidContext.GetString("TrayHoverNotExistedRootPath");
                notifyIcon.Icon = Properties.Resources.SyncNormalIcon;
                if (!checkVisible || this.Visible)
                {
                    picBoxStatus.Image = Properties.Resources.exception;
                    lblStatus.Text = MidContext.GetString("NotExistedBIMDisk");
                    lblStatus.Tag = ControlTag.notExistRootFolder;
                }
            }
            else if (!isConnected)
            {
                notifyIcon.Text = MidContext.GetString("TrayHoverNetworkException");
                notifyIcon.Icon = Properties.Resources.SyncExceptionIcon;


                if (!checkVisible || this.Visible)
                {
                    picBoxStatus.Image = Properties.Resources.exception;
                    lblStatus.Text = MidContext.GetString("NetworkFailure");
                    lblStatus.Tag = ControlTag.networkFailure;
                }
            }
            else if (IsDuringNotEnoughSpaceErrorStatus)
            {
                notifyIcon.Text = MidContext.GetString("TrayHoverNotEnoughStage");
                notifyIcon.Icon = Properties.Resources.SyncExceptionIcon;

                if (!checkVisible || this.Visible)
                {
                    picBoxStatus.Image = Properties.Resources.exception;
                    lblStatus.Text = MidContext.GetString("NotEnoughStorage");
                    lblStatus.Tag = ControlTag.notEnoughSpace;

                }
            }
            else if (!isRunning)
            {
                notifyIcon.Text = MidContext.GetString("SyncStop");

                // The pause icon is set only when an icon is already assigned.
                if (notifyIcon.Icon != null)
                {
                    notifyIcon.Icon = Properties.Resources.SyncPauseIcon;
                }

                if (!checkVisible || this.Visible)
                {
                    picBoxStatus.Image = Properties.Resources.SyncPause;
                    lblStatus.Text = MidContext.GetString("SyncStop");
                    lblStatus.Tag = ControlTag.syncStopped;
                }
            }
            else if (Synchronized)
            {
                notifyIcon.Text = MidContext.GetString("SyncFinished");
                notifyIcon.Icon = Properties.Resources.SyncNormalIcon;

                if (!checkVisible || this.Visible)
                {
                    picBoxStatus.Image = Properties.Resources.Synchronized;
                    lblStatus.Text = timeConvert(syncController.LastSyncTime) + MidContext.GetString("Sync");
                    lblStatus.Tag = ControlTag.synced;
                }
            }
            else
            {
                notifyIcon.Text = MidContext.GetString("Syncing");
                notifyIcon.Icon = Properties.Resources.SyncingIcon;

                if (!checkVisible || this.Visible)
                {
                    picBoxStatus.Image = Properties.Resources.Synchronizing;
                    // Reuses the count and lists last collected by the refresh thread rather than
                    // querying them again.
                    RedrawLabelWhenSyncing(syncDetailsCount, analyzingFileList, syncingList);
                }
            }
        }

        /// <summary>
        /// 该方法，用于判断托盘状态是否已经被销毁(如果资源管理器崩溃，NotifyIcon会被销毁，如果没有正确处理的话，将会导致重绘过程报错。
        /// 详情参考:http://stackoverflow.com/questions/9545619/detect-that-notifyicon-has-disposed-itself
        /// </summary>
        /// <param name="notifyIcon"></param>
        /// <returns></returns>
        private bool NotifyIconIsDispose(NotifyIcon notifyIcon)
        {
            // Reads NotifyIcon's non-public instance field named window; null there is taken to
            // mean the icon has released its underlying window.
            FieldInfo fieldInfo = typeof(NotifyIcon).GetField("window", BindingFlags.Instance | BindingFlags.NonPublic);
            return fieldInfo.GetValue(notifyIcon) == null;
        }

        private void userPicBoxNotifyList_Paint(object sender, PaintEventArgs e)
        {
            if (picBoxNoticeTip.Visible)
            {
                // Draws a 6-pixel pink dot straight onto the 7-pixel tip box through
                // CreateGraphics whenever the notify list entry repaints and the tip is visible.
                using (Graphics g = picBoxNoticeTip.CreateGraphics())
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    using (SolidBrush rectBrush = new SolidBrush(ColorTranslator.FromHtml("#fa3e7d")))
                    {
                        g.FillEllipse(rectBrush, 0, 0, 6, 6);
                    }
                }
            }
        }
    }
}
