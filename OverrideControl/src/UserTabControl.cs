/*
 * Draws a tab control by hand, with its tabs stacked down the left side. The constructor first
 * fixes the tab layout, then turns on user painting with double buffering, so OnPaint replaces the
 * default tab drawing. OnPaint stretches a background image over the control, draws a divider at
 * the right edge of the tab strip, and writes each page caption at a computed position, then draws
 * the selected caption again in its own color.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace OverrideControl
{
    public class UserTabControl : TabControl
    {
        private IContainer components;

        public UserTabControl()
        {
            InitializeComponent();

            TabSet();

            // UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint,
            // OptimizedDoubleBuffer avoids flicker, ResizeRedraw repaints on resize, and
            // UpdateStyles applies the flags.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();


        }

        private void TabSet()
        {
            this.DrawMode = TabDrawMode.OwnerDrawFixed;//DrawMode属性设置为OwnerDrawFixed
            // Left alignment with fixed sizing gives every tab the same width, so OnPaint can read
            // the strip width from the first tab alone.
            this.Alignment = TabAlignment.Left;
            this.SizeMode = TabSizeMode.Fixed;
            this.Multiline = true;
        }


        #region - DefaultProperty -
        Color _tabFontColor = Color.Black;
        Color _tabFillColor = Color.White;
        /// <summary>
        /// The DefaultValue matches the initializer, so the designer serializes this font only when
        /// it is changed.
        /// </summary>
        [Description("TabFont")]
        [DefaultValue(typeof(Font), "黑体, 13.5")]
        public Font TabFont { get; set; } = new Font("黑体", 13.5f);
        [Description("TabFont Color")]
        public Color TabFontColor
        {
            get { return this._tabFontColor; }
            set
            {
                this._tabFontColor = value;
            }
        }
        [Description("TabSelected Font Color")]
        [DefaultValue(typeof(Color), "Black")]
        public Color TabSelectedFontColor { get; set; } = Color.Black;
        [Description("Tab fill color")]
        public Color TabFillColor
        {
            get { return this._tabFillColor; }
            set
            {
                this._tabFillColor = value;
            }
        }
        #endregion

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The background is drawn first so the divider and captions paint over it.
            e.Graphics.DrawImage(global::OverrideControl.Properties.Resources.backimage, 0, 0, this.Width, this.Height);
            // Divider at the right edge of the tab strip, taken from the first tab, so it is drawn
            // only when a tab page exists.
            if (this.TabCount > 0)
                e.Graphics.DrawLine(new Pen(ColorTranslator.FromHtml("#ecedf2")), new Point(GetTabRect(0).Width, 0), new Point(GetTabRect(0).Width, this.Height));
            for (int i = 0; i < this.TabCount; i++)
            {
                Rectangle r = GetTabRect(i);
                SizeF size = TextRenderer.MeasureText(TabPages[i].Text, this.Font);
                PointF point = new PointF();
                // Captions are placed by arithmetic rather than inside GetTabRect: X is fixed at
                // 30 and each row moves down by 30 plus the measured text height, so with a height
                // of 20 the captions sit at Y 25, 75 and 125.
                point.X = 15 + 15;
                point.Y = 25 + i * (30 + size.Height);
                e.Graphics.DrawString(TabPages[i].Text, this.TabFont, new SolidBrush(this.TabFontColor), point.X, point.Y);
                // The selected caption is drawn a second time, over the normal one, in
                // TabSelectedFontColor. The antialias setting stays on the Graphics for later
                // iterations.
                if (this.SelectedIndex == i)
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.DrawString(TabPages[i].Text, this.TabFont, new SolidBrush(this.TabSelectedFontColor), point.X, point.Y);
                }
            }
        }

        /// <summary>
        /// Draws one tab's caption in a fixed font with a black brush, vertically centered and left
        /// aligned within that tab's rectangle.
        /// </summary>
        private void tabLeft_DrawItem(object sender, DrawItemEventArgs e)
        {
            Graphics g = e.Graphics;

            Font f = new Font("微软雅黑", 9.0f);
            System.Drawing.SolidBrush blackBrush = new System.Drawing.SolidBrush(Color.Black);
            RectangleF textRectangle = GetTabRect(e.Index);
            StringFormat sf = new StringFormat();
            sf.LineAlignment = StringAlignment.Center;
            sf.Alignment = StringAlignment.Near;

            g.DrawString(this.Controls[e.Index].Text, f, blackBrush, textRectangle, sf);


        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // UserTabControl
            // 
            this.ResumeLayout(false);

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
