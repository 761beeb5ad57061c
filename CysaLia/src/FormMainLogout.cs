/*
 * Shows a small topmost menu near the mouse, hidden from the taskbar, with two localized entries:
 * one opens the login web page and one asks the main form to exit the application. The form starts
 * fully transparent from the designer and only becomes visible once shown. From then on, losing
 * focus hides it, so callers bring it back through ShowTop, which places it beside the cursor
 * according to where the taskbar sits.
 */
using CysaLiaLib.Utility;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CysaLia
{
    public partial class FormMainLogout : CCWin.SkinMain
    {
        private System.Drawing.Rectangle screenArea;

        public FormMainLogout()
        {
            InitializeComponent();

            screenArea = Screen.GetWorkingArea(this);
            userPicBoxVisitWeb.TextColor = ColorTranslator.FromHtml("#2c2e3b");
            userPicBoxVisitWeb.Text = MidContext.GetString("VisitWebLogin");
            userPicBoxExit.TextColor = ColorTranslator.FromHtml("#2c2e3b");
            userPicBoxExit.Text = MidContext.GetString("Exit");

            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.Icon = Properties.Resources.logo1;
        }

        private void FormMainLogout_VisibleChanged(object sender, EventArgs e)
        {
        }
        
        /// <summary>
        /// Opacity is 0 from the designer, so raising it here keeps the form from appearing before
        /// it is first shown. Deactivate is attached here rather than in the constructor, so hiding
        /// on focus loss only starts after the first display.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this.Opacity = 1;
            this.Deactivate += FormMainLogout_Deactivate;
        }

        private void FormMainLogout_Deactivate(object sender, EventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// Picks a corner relative to the mouse from the taskbar side. For a bottom or top taskbar
        /// it switches to the left variant when the form would come within 20 pixels of the
        /// screen's right edge. For example, with a screen width of 1920, a form 275 wide and the
        /// mouse at 1700, 1975 &gt; 1900 gives LEFTTOP. If no taskbar side matches, the form keeps
        /// its previous position.
        /// </summary>
        public void ShowTop()
        {
            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            int screenWidth = workingArea.Width;
            int mouseX = MousePosition.X;

            if (FormCommon.GetTaskBarLocation() == TaskBarLocation.BOTTOM)
            {
                if (mouseX + Width > screenWidth - 20)
                {
                    FormCommon.SetPosition(FormLocation.LEFTTOP, this, MousePosition);
                }
                else
                {
                    FormCommon.SetPosition(FormLocation.RIGHTTOP, this, MousePosition);
                }
            }

            if (FormCommon.GetTaskBarLocation() == TaskBarLocation.TOP)
            {
                if (mouseX + Width > screenWidth - 20)
                {
                    FormCommon.SetPosition(FormLocation.LEFTDOWN, this, MousePosition);
                }
                else
                {
                    FormCommon.SetPosition(FormLocation.RIGHTDOWN, this, MousePosition);
                }
            }

            if (FormCommon.GetTaskBarLocation() == TaskBarLocation.LEFT)
            {
                FormCommon.SetPosition(FormLocation.RIGHTTOP, this, MousePosition);
            }

            if (FormCommon.GetTaskBarLocation() == TaskBarLocation.RIGHT)
            {
                FormCommon.SetPosition(FormLocation.LEFTTOP, this, MousePosition);
            }

            this.Show();

            // Switching to the window makes it the active one, so a later click elsewhere raises
            // Deactivate and hides it again.
            FormCommon.SwitchToThisWindow(Handle, true);
        }

        private void userPicBoxVisitWeb_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(GlobalResources.GetWebURL(GlobalResources.URLType.login));
        }

        private void userPicBoxExit_Click(object sender, EventArgs e)
        {
            UIComponentFactory.Instance.GetFormCollection().MainForm.AppExit();
        }

        private void FormMainLogout_SizeChanged(object sender, EventArgs e)
        {
            // A minimized menu is taken out of the taskbar and made invisible instead of staying
            // minimized.
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
                Visible = false;
                
            }
        }
    }
}
