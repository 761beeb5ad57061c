/*
 * Dialog with a notice label, two image buttons and a close icon, whose title is painted by hand
 * above a separator line. Button and notice texts are written straight into the controls, so the
 * setters only work after the constructor has built them. Button clicks go to virtual hooks that
 * subclasses override, and any exception from a hook is logged instead of raised.
 */
using CysaLiaLib.Utility;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CysaLia
{
    /// <summary>
    /// prompt message window
    /// </summary>
    public partial class PromptWindow : CCWin.SkinMain
    {
        public string Title { get; set; }

        public string LeftButtonText { set => button_left.ImageText = value; }

        public string RightButtonText { set => button_right.ImageText = value; }

        public string NoticeText { set => lblNotice.Text = value; }

        public PromptWindow()
        {
            InitializeComponent();

            button_left.TextColor = ColorTranslator.FromHtml("#f7001b");
            button_right.TextColor = GlobalResources.CommonColor;
            lblNotice.ForeColor = GlobalResources.CommonColor;
            this.Icon = Properties.Resources.logo1;
        }



        /// <summary>
        /// The title is centred in the 60-pixel band above the line drawn at y=60 and shifted 4
        /// pixels right. A 100-pixel-wide title on a 400-pixel-wide form starts at x=154.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            e.Graphics.DrawLine(new System.Drawing.Pen(ColorTranslator.FromHtml("#ecedf2")), new Point(0, 60), new Point(this.Width, 60));

            SizeF titleSize = e.Graphics.MeasureString(Title, new Font("微软雅黑", 13.5f));
            e.Graphics.DrawString(Title, new Font("微软雅黑", 13.5f), new SolidBrush(GlobalResources.CommonColor), new PointF((this.Width - titleSize.Width) / 2 + 4, (60 - titleSize.Height) / 2));
        }

        private void PromptWindow_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Releasing capture and then sending the non-client button-down message with the
                // caption hit-test code hands the drag to Windows, so the form can be moved by
                // pressing anywhere on its background.
                GlobalResources.ReleaseCapture();
                GlobalResources.SendMessage(Handle, 0x00A1, 2, 0);
            }
        }
        private void picBox_Close_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Empty by default, so the buttons do nothing unless a subclass overrides these hooks.
        /// </summary>
        protected virtual void onLeftButtonClick(object sender, EventArgs e)
        {

        }
        protected virtual void onRightButtonClick(object sender, EventArgs e)
        {
            
        }
        
        private void button_left_Click(object sender, EventArgs e)
        {
            try
            {
                onLeftButtonClick(sender, e);
            }
            catch (Exception ex)
            {
                Log.GetDefaultLog().Error(ex);
            }
        }

        private void button_right_Click(object sender, EventArgs e)
        {
            try
            {
                onRightButtonClick(sender, e);
            }
            catch (Exception ex)
            {
                Log.GetDefaultLog().Error(ex);
            }
        }
    }
}
