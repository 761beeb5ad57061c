/*
 * Static entry points drive one shared bubble window. newNotify stores each non-error item at
 * index 0 of the history and sets the new flag, then hands the item to AddNotice if bubbles are
 * enabled. views keeps the stacked bubbles in the order they were added, and fileView points at
 * the single file bubble; RemoveView clears that pointer. Every add or remove ends in Relayout,
 * which stacks the views, fits the form's height to them, anchors it at the bottom right of the
 * primary screen, and hides it when it is empty. A restartable timer drops the file bubble after a
 * quiet spell.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CysaLiaLib.Utility;

namespace CysaLia.NoticeForm
{
    /// <summary>
    /// 右下角气泡窗: a stack of UserControlNotifyView. Error notices (view type 2) stay, one per
    /// item type, until closeErrorNotifyForm closes that type; file notices show as view type 1,
    /// several as one type-4 view, and go after a while. File notices are kept for the notice
    /// list (FormNotifyTotal) with a "new" flag. GlobalResources.EnableNotifyWindow switches the
    /// bubbles on and off.
    /// </summary>
    public partial class FormSuspension : CCWin.SkinMain
    {
        /// <summary>
        /// The interval in milliseconds that the designer assigns to fileTimer.
        /// </summary>
        private const int fileNoticeShowTime = 8000;

        private static FormSuspension suspension;
        /// <summary>
        /// Read and written only under lock, in newNotify and TakeHistory.
        /// </summary>
        private static readonly List<NotifyItem> history = new List<NotifyItem>();
        private static bool hasNewNotify;

        private readonly List<UserControlNotifyView> views = new List<UserControlNotifyView>();
        /// <summary>
        /// Null when no file bubble is shown.
        /// </summary>
        private UserControlNotifyView fileView;

        /// <summary>
        /// Builds the bubble window on the UI thread; newNotify and closeErrorNotifyForm are called
        /// on that thread.
        /// </summary>
        public static void init()
        {
            // A disposed form is replaced, so the calls that follow never touch a dead window.
            if (suspension == null || suspension.IsDisposed)
            {
                suspension = new FormSuspension();
            }
        }

        public static void newNotify(NotifyItem item)
        {
            init();
            // Error items get a bubble but never go into the history.
            if (!item.IsError)
            {
                lock (history)
                {
                    history.Insert(0, item);
                }
                // The flag is set even when bubbles are switched off, so the notice list still
                // counts as new.
                hasNewNotify = true;
            }

            if (GlobalResources.EnableNotifyWindow)
            {
                suspension.AddNotice(item);
            }
        }

        public static bool haveNewNotify()
        {
            return hasNewNotify;
        }

        public static void closeErrorNotifyForm(int type)
        {
            // If the window was never built or has been disposed, there is nothing to close.
            if (suspension == null || suspension.IsDisposed)
            {
                return;
            }
            UserControlNotifyView view = suspension.FindErrorView(type);
            if (view != null)
            {
                suspension.RemoveView(view);
            }
        }

        /// <summary>
        /// The kept file notices, newest first; reading them clears the "new" flag.
        /// </summary>
        internal static List<NotifyItem> TakeHistory()
        {
            // The flag is cleared first, and a copy is returned so that callers can iterate it
            // outside the lock.
            hasNewNotify = false;
            lock (history)
            {
                return new List<NotifyItem>(history);
            }
        }

        public FormSuspension()
        {
            InitializeComponent();
            this.Icon = Properties.Resources.logo1;
            // One-shot behaviour: the timer stops itself, then removes the file bubble if one is
            // still there.
            fileTimer.Tick += (s, e) =>
            {
                fileTimer.Stop();
                if (fileView != null)
                {
                    RemoveView(fileView);
                }
            };
        }

        /// <summary>
        /// The bubble does not take the focus from the window in use.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        private void AddNotice(NotifyItem item)
        {
            if (item.IsError)
            {
                // Errors are keyed by item.type, so a repeat of the same type updates the existing
                // bubble instead of stacking a second one.
                UserControlNotifyView errorView = FindErrorView(item.type);
                if (errorView != null)
                {
                    errorView.setViewInfo(item);
                }
                else
                {
                    errorView = AddView(item, UserControlNotifyView.TYPE_ERRORPC);
                    // Clicking an error bubble dismisses it.
                    errorView.MouseClick += (s, e) => RemoveView((UserControlNotifyView)s);
                }
            }
            else
            {
                // The file bubble has three states. With none, a single type-1 view is made; with
                // a single view, it is replaced by a merged type-4 view holding the old and new
                // items; with a merged view, the new item is passed to it. For example, three file
                // notices in a row give type 1, then type 4 with two items, and then that same
                // view receives the third.
                if (fileView == null)
                {
                    fileView = AddView(item, UserControlNotifyView.TYPE_NOTIFYPC);
                }
                else if (fileView.getViewType() == UserControlNotifyView.TYPE_NOTIFYPC)
                {
                    // The old item is read before RemoveView disposes the view that holds it.
                    List<NotifyItem> items = new List<NotifyItem>() { (NotifyItem)fileView.getViewInfo(), item };
                    // RemoveView nulls fileView and lays out the window; fileView is set again on
                    // the next line.
                    RemoveView(fileView);
                    fileView = AddView(items, UserControlNotifyView.TYPE_NOTIFYALLPC);
                }
                else
                {
                    fileView.setViewInfo(item);
                }
                // Stop then Start restarts the countdown, so the bubble lasts fileNoticeShowTime
                // after the latest file notice.
                fileTimer.Stop();
                fileTimer.Start();
            }
            Relayout();
        }

        private UserControlNotifyView AddView(object info, int viewType)
        {
            UserControlNotifyView view = new UserControlNotifyView();
            view.Width = ClientSize.Width;
            view.BackColor = Color.White;
            view.setViewInfo(info, viewType);
            views.Add(view);
            Controls.Add(view);
            return view;
        }

        private UserControlNotifyView FindErrorView(int type)
        {
            // Returns the first matching error view, or null if there is none.
            return views.Find(v => v.getViewType() == UserControlNotifyView.TYPE_ERRORPC && ((NotifyItem)v.getViewInfo()).type == type);
        }

        private void RemoveView(UserControlNotifyView view)
        {
            // Clearing the pointer makes the next file notice start a new single view instead of
            // using a disposed one.
            if (view == fileView)
            {
                fileView = null;
            }
            views.Remove(view);
            Controls.Remove(view);
            view.Dispose();
            Relayout();
        }

        private void Relayout()
        {
            // With no views left the form is hidden but kept, so it can be shown again.
            if (views.Count == 0)
            {
                Hide();
                return;
            }

            int top = 0;
            foreach (UserControlNotifyView view in views)
            {
                view.Location = new Point(0, top);
                top += view.Height;
            }
            // Only the height changes: views of 60 and 80 give a client height of 140.
            ClientSize = new Size(ClientSize.Width, top);

            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            // The window sits 10 pixels in from the right and bottom edges of the working area,
            // which leaves out the taskbar.
            Location = new Point(workingArea.Right - Width - 10, workingArea.Bottom - Height - 10);
            if (!Visible)
            {
                Show();
            }
            // TopMost is set again on every layout.
            TopMost = true;
        }
    }
}
