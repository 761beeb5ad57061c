/*
 * Collects a feedback text and sends it through MidContext.UploadLogFile, then shows the outcome
 * in a coloured label. ShowForm keeps one window in a static field and reuses it. Send disables
 * the button until the callback OnSent runs. OnSent moves back onto the UI thread to re-enable the
 * button and report success or failure.
 */
using System;
using System.Drawing;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Utility;

namespace CysaLia
{
    /// <summary>
    /// 反馈问题: the user's text, with the log folder attached when chosen, sent through
    /// MidContext.UploadLogFile; the answer shows in the window.
    /// </summary>
    public partial class FormFeedback : CCWin.SkinMain
    {
        /// <summary>
        /// Holds the single window; ShowForm replaces it once it has been disposed.
        /// </summary>
        private static FormFeedback feedbackForm;

        public static void ShowForm()
        {
            if (feedbackForm == null || feedbackForm.IsDisposed)
            {
                feedbackForm = new FormFeedback();
            }
            FormCommon.SetFormToTop(feedbackForm);
        }

        public FormFeedback()
        {
            InitializeComponent();
            this.Icon = Properties.Resources.logo1;
            this.Text = MidContext.GetString("Feedback");
            lblContent.Text = MidContext.GetString("FeedbackContent");
            lblContent.ForeColor = GlobalResources.CommonColor;
            chkAttachLog.Text = MidContext.GetString("FeedbackAttachLog");
            btnSend.ImageText = MidContext.GetString("FeedbackSend");
            btnSend.TextColor = GlobalResources.CommonColor;
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            Send();
        }

        /// <summary>
        /// Sends the text; with the log attached the upload runs in the background and its answer
        /// comes back through the callback.
        /// </summary>
        internal void Send()
        {
            string text = txtContent.Text.Trim();
            // Whitespace-only input counts as empty after Trim, so nothing is sent and the message
            // shows in red.
            if (string.IsNullOrEmpty(text))
            {
                ShowResult(MidContext.GetString("FeedbackEmpty"), false);
                return;
            }

            // The button stays disabled until OnSent runs, so another click can't start a second
            // upload in the meantime.
            btnSend.Enabled = false;
            ShowResult(MidContext.GetString("FeedbackSending"), true);
            MidContext.Context.UploadLogFile(null, UploadLogParameter.LogType.用户反馈, text, !chkAttachLog.Checked, OnSent);
        }

        private void OnSent(Exception ex)
        {
            // The window may have closed while the upload ran; BeginInvoke on a disposed form
            // would throw, so the answer is dropped.
            if (IsDisposed)
            {
                return;
            }
            BeginInvoke(new Action(() =>
            {
                btnSend.Enabled = true;
                if (ex == null)
                {
                    txtContent.Text = "";
                    ShowResult(MidContext.GetString("FeedbackSucceeded"), true);
                }
                else
                {
                    ShowResult(MidContext.GetString("FeedbackFailed"), false);
                }
            }));
        }

        private void ShowResult(string text, bool ok)
        {
            lblResult.ForeColor = ok ? GlobalResources.CommonColor : Color.Red;
            lblResult.Text = text;
        }
    }
}
