/*
 * One form instance is reused across calls to showNotifyForm and is only recreated after it has
 * been disposed. Each call rebuilds the panel from FormSuspension.TakeHistory, which also clears
 * the new-notice flag, and then brings the form to the front.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CysaLia.NoticeForm
{
    /// <summary>
    /// 通知列表: the kept file notices of FormSuspension, newest first, as view type 3 in a
    /// scrolling panel. Opening it clears the "new" flag.
    /// </summary>
    public partial class FormNotifyTotal : CCWin.SkinMain
    {
        private static FormNotifyTotal notifyTotal;

        public static void showNotifyForm()
        {
            if (notifyTotal == null || notifyTotal.IsDisposed)
            {
                notifyTotal = new FormNotifyTotal();
            }
            notifyTotal.FillNotices();
            FormCommon.SetFormToTop(notifyTotal);
        }

        public FormNotifyTotal()
        {
            InitializeComponent();
            this.Icon = Properties.Resources.logo1;
            this.Text = MidContext.GetString("NoticeList");
            lblEmpty.Text = MidContext.GetString("NoNotice");
        }

        private void FillNotices()
        {
            List<NotifyItem> items = FormSuspension.TakeHistory();
            panelNotices.SuspendLayout();
            // The views are copied to a list first, because disposing a control removes it from
            // panelNotices.Controls while that collection is being enumerated; lblEmpty is not a
            // view, so it stays.
            foreach (UserControlNotifyView old in new List<UserControlNotifyView>(panelNotices.Controls.OfType<UserControlNotifyView>()))
            {
                old.Dispose();
            }

            int top = 0;
            // The scrollbar width is held back so that a long list's scrollbar does not cover the
            // views.
            int width = panelNotices.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            foreach (NotifyItem item in items)
            {
                UserControlNotifyView view = new UserControlNotifyView();
                view.Width = width;
                view.BackColor = Color.White;
                view.setViewInfo(item, UserControlNotifyView.TYPE_NOTIFYDIALOG);
                view.Location = new Point(0, top);
                // Views stack downward, so heights of 60 and 60 give tops of 0, 60 and 120.
                top += view.Height;
                panelNotices.Controls.Add(view);
            }
            panelNotices.ResumeLayout();
            // The label shows only when there is no history.
            lblEmpty.Visible = items.Count == 0;
        }
    }
}
