/*
 * Text box that paints a grey hint over itself while it is empty and unfocused. It also swallows
 * balloon-tip and copy messages before the native control sees them. The hint text comes from
 * BackGroundText and is drawn in WndProc right after the default WM_PAINT handling.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Security.Permissions;

namespace OverrideControl
{
    public class UserTextBoxPwd : System.Windows.Forms.TextBox
    {

        const Int32 WM_PAINT = 0xF;
        const Int32 WM_COPY = 0x301;
        const Int32 EM_SHOWBALLOONTIP = 0x1503;

        private Icon iCon_Tip;
        private IContainer components;

        public UserTextBoxPwd()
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
            switch(m.Msg)
            {
                // Balloon-tip requests are answered with 0 and never reach the native edit
                // control, so no tip is shown.
                case EM_SHOWBALLOONTIP:
                    m.Result = (IntPtr)0;
                    return;
            }
            // WM_COPY is dropped, so copying the text to the clipboard does nothing. Every other
            // message goes to the base handler.
            if (m.Msg != WM_COPY)
                base.WndProc(ref m);
            if (m.Msg == WM_PAINT)
            {
                using (Graphics g = this.CreateGraphics())
                {
                    if (string.IsNullOrEmpty(this.Text) && !this.Focused)
                    {
                        SizeF size = g.MeasureString(this.backGroundText, this.Font);
                        // The hint starts at the left edge and is centered vertically: a
                        // 24-pixel-high box with a 16-pixel text height gives Y = 4.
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

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
