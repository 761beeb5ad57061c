/*
 * Text box that shows BackGroundText in grey as a placeholder while it holds no text and lacks
 * focus, drawing it in WndProc after the normal paint.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Security.Permissions;

namespace OverrideControl
{
    public class UserTextBoxs : System.Windows.Forms.TextBox
    {

        const Int32 WM_PAINT = 0xF;
        const Int32 WM_COPY = 0x301;

        private Icon iCon_Tip;
        private IContainer components;

        public UserTextBoxs()
        {
            InitializeComponent();
        }

        private string backGroundText = "";
        [Description("BackGround Text")]
        public string BackGroundText
        {
            get { return this.backGroundText; }
            set { this.backGroundText = value; }
        }

        [Description("IconTip")]
        public Icon Icon_Tip { get { return iCon_Tip; } set { this.iCon_Tip = value; } }

        protected override void WndProc(ref Message m)
        {
            // Default handling runs first so the hint lands on top of what the native control has
            // just painted.
            base.WndProc(ref m);

            if (m.Msg == WM_PAINT)
            {
                using (Graphics g = this.CreateGraphics())
                {
                    // The check runs on every WM_PAINT, so the hint stops being drawn on the first
                    // paint after the box gains focus or gets text.
                    if (string.IsNullOrEmpty(this.Text) && !this.Focused)
                    {
                        SizeF size = g.MeasureString(this.backGroundText, this.Font);
                        g.DrawString(this.backGroundText, this.Font, new SolidBrush(ColorTranslator.FromHtml("#999999")), new PointF(0, (this.Height - size.Height) / 2f));
                    }
                }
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

        /// <summary>
        /// Creating the container here means Dispose always has a non-null components to release.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
