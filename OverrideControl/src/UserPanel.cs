/*
 * Panel that shows two strings on one line, PathText and AvailText, each with its own font and
 * colour, and changes its fill while hovered. OnPaint draws the resting look: it uses
 * MouseLeaveColor as the background and draws a light gray border. OnMouseMove and OnMouseLeave
 * draw straight to the screen through CreateGraphics, filling with MouseMoveColor or
 * MouseLeaveColor and redrawing both strings at the same positions OnPaint uses. All three
 * routines repeat the same layout arithmetic, so any change to positions must be made in each.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;

namespace OverrideControl
{
    public class UserPanel : Panel
    {
        /// <summary>
        /// Backing field for LastPanel; false by default.
        /// </summary>
        private bool isLastPanel = false;

        private IContainer components = null;

        /// <summary>
        /// Default hover and resting fills, used until the properties are set.
        /// </summary>
        private Color _mouseMoveColor = Color.White;
        private Color _mouseLeaveColor = Color.LightGray;
        private Color _pathFontColor = Color.Black;
        private Color _availFontColor = Color.LightGray;
        /// <summary>
        /// Builds the components container released by Dispose.
        /// </summary>
        public UserPanel()
        {
            InitializeComponent();
        }

        public UserPanel(PanelParams panelParams)
        {

        }

        /// <summary>
        /// Drawn 20 px from the left, centred vertically using its measured height.
        /// </summary>
        [Description("PathText")]
        public string PathText
        {
            get;
            set;
        }

        /// <summary>
        /// Starts 40 px past PathText's measured width. Its bottom sits 3 px below PathText's: with
        /// Height 40, PathText 20 high and AvailText 14 high, PathText spans Y 10 to 30 and
        /// AvailText spans Y 19 to 33.
        /// </summary>
        [Description("AvailText")]
        public string AvailText
        {
            get;
            set;
        }

        /// <summary>
        /// No default font is assigned in this class.
        /// </summary>
        [Description("PathFont")]
        public Font PathFont
        {
            get;
            set;
        }

        [Description("AvailFont")]
        public Font AvailFont
        {
            get;
            set;
        }

        /// <summary>
        /// Read on each mouse move, so a new value shows on the next move, not immediately.
        /// </summary>
        [Description("MouseMoveColor")]
        public Color MouseMoveColor
        {
            get
            {
                return this._mouseMoveColor;
            }
            set
            {
                this._mouseMoveColor = value;
            }
        }

        /// <summary>
        /// Serves both as the resting background in OnPaint and as the fill drawn on mouse leave.
        /// </summary>
        [Description("MouseLeaveColor")]
        public Color MouseLeaveColor
        {
            get
            {
                return this._mouseLeaveColor;
            }
            set
            {
                this._mouseLeaveColor = value;
            }
        }

        [Description("PathFontColor")]
        public Color PathFontColor
        {
            get
            {
                return this._pathFontColor;
            }
            set
            {
                this._pathFontColor = value;
            }
        }

        [Description("AvailFontColor")]
        public Color AvailFontColor
        {
            get
            {
                return this._availFontColor;
            }
            set
            {
                this._availFontColor = value;
            }
        }

        /// <summary>
        /// Adds a separator on the panel's last pixel row in every drawing routine.
        /// </summary>
        [Description("LastPanel")]
        public bool LastPanel
        {
            get
            {
                return this.isLastPanel;
            }
            set
            {
                this.isLastPanel = value;
            }
        }

        /// <summary>
        /// Draws directly on each move instead of invalidating, so the next OnPaint restores the
        /// resting look.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            using (Graphics g = this.CreateGraphics())
            {
                SizeF pathSize = g.MeasureString(this.PathText, this.PathFont);
                SizeF availSize = g.MeasureString(this.AvailText, this.AvailFont);
                // Starts at (1,1) and is 2 px narrower so the left, right and top border pixels
                // survive; the extra height is clipped.
                g.FillRectangle(new SolidBrush(this.MouseMoveColor), 1, 1, this.Width - 2, this.Height);
                g.DrawString(this.PathText, this.PathFont, new SolidBrush(this.PathFontColor), 20, (this.Height - pathSize.Height) / 2);               
                g.DrawString(this.AvailText, this.AvailFont, new SolidBrush(this.AvailFontColor), 40 + pathSize.Width, (this.Height + pathSize.Height) / 2 - availSize.Height + 3);              

                if (this.LastPanel)
                {
                    // Needed again because the fill has just covered the bottom pixel row.
                    g.DrawLine(new Pen(ColorTranslator.FromHtml("#dedfe2")), 0, this.Height - 1, this.Width - 1, this.Height - 1);
                }
            }

        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            using (Graphics g = this.CreateGraphics())
            {
                SizeF pathSize = g.MeasureString(this.PathText, this.PathFont);
                SizeF availSize = g.MeasureString(this.AvailText, this.AvailFont);

                // Keeps BackColor matching the resting fill so the framework's background painting
                // agrees with it.
                this.BackColor = this.MouseLeaveColor;
               
                g.FillRectangle(new SolidBrush(this.MouseLeaveColor), 1, 1, this.Width - 2, this.Height);
                g.DrawString(this.PathText, this.PathFont, new SolidBrush(this.PathFontColor), 20, (this.Height - pathSize.Height) / 2);            
                g.DrawString(this.AvailText, this.AvailFont, new SolidBrush(this.AvailFontColor), 40 + pathSize.Width, (this.Height + pathSize.Height) / 2 - availSize.Height + 3);                
                if (this.LastPanel)
                {
                    g.DrawLine(new Pen(ColorTranslator.FromHtml("#dedfe2")), 0, this.Height - 1, this.Width - 1, this.Height - 1);
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;

            SizeF pathSize = g.MeasureString(this.PathText, this.PathFont);
            SizeF availSize = g.MeasureString(this.AvailText, this.AvailFont);

            // Resets the background to the resting colour, so any repaint drops the hover look.
            this.BackColor = this.MouseLeaveColor;
            g.DrawString(this.PathText, this.PathFont, new SolidBrush(this.PathFontColor), 20, (this.Height - pathSize.Height) / 2);          
            g.DrawString(this.AvailText, this.AvailFont, new SolidBrush(this.AvailFontColor), 40 + pathSize.Width, (this.Height + pathSize.Height) / 2 - availSize.Height + 3);           
            // The height of Height + 2 pushes the bottom side outside the panel, so only the top,
            // left and right sides show. LastPanel supplies the bottom line.
            g.DrawRectangle(new Pen(ColorTranslator.FromHtml("#dedfe2")), 0, 0, this.Width - 1, this.Height + 2);          

            if (this.LastPanel)
            {
                g.DrawLine(new Pen(ColorTranslator.FromHtml("#dedfe2")), 0, this.Height - 1, this.Width - 1, this.Height - 1);
            }
        }

        /// <summary>
        /// Releases the container built by InitializeComponent before the base panel is disposed.
        /// </summary>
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
