/*
 * A picture box that swaps among three images with the mouse and draws centred text over the
 * image. Setting ImageNormal also shows it at once. Entering shows ImageHover, pressing shows
 * ImageClick and leaving restores ImageNormal, and each swap is skipped when that image is null.
 * Nothing handles the button release, so the click image stays until the pointer leaves.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OverrideControl
{
    public class UserPictureBox  :PictureBox
    {
		private const Int32 WM_PAINT = 0x000F;
		private const Int32 WM_GETDLGCODE = 0x0087;

		private Image _hoverImage;
		private Image _normalImage;
		private Image _clickImage;

		public UserPictureBox()
		{
			this.InitializeComponent();
		}

		[Description("ImageHover")]
		public Image ImageHover
		{
			get
			{
				return this._hoverImage;
			}
			set
			{
				this._hoverImage = value;
			}
		}

		[Description("ImageNormal")]
		public Image ImageNormal
		{
			get
			{
				return this._normalImage;
			}
			set
			{
				base.Image = value;
				this._normalImage = value;
			}
		}

		[Description("ImageClick")]
		public Image ImageClick
		{
			get
			{
				return this._clickImage;
			}
			set
			{
				this._clickImage = value;
			}
		}
        [Description("Font")]
        public Font TextFont
        {
            get;
            set;
        }
        [Description("ImageText")]
        public String ImageText
        {
            get;
            set;
        }
        [Description("TextColor")]
        public Color TextColor
        {
            get;
            set;
        }

		/// <summary>
		/// 重绘鼠标进入
		/// </summary>
		/// <param name="e"></param>
		protected override void OnMouseEnter(EventArgs e)
		{
			if (this.ImageHover != null)
			{
				base.Image = this.ImageHover;
			}

			base.OnMouseEnter(e);
		}

		/// <summary>
		/// 重绘鼠标离开
		/// </summary>
		/// <param name="e"></param>
		protected override void OnMouseLeave(EventArgs e)
		{
			if (this.ImageNormal != null)
			{
				base.Image = this.ImageNormal;
			}

			base.OnMouseLeave(e);
		}

		/// <summary>
		/// 重绘鼠标点击事件
		/// </summary>
		/// <param name="mevent"></param>
		protected override void OnMouseDown(MouseEventArgs mevent)
		{
			// Here the base handler runs before the image swap, while enter and leave swap first
			// and then call the base.
			base.OnMouseDown(mevent);

			if (this.ImageClick != null)
			{
				base.Image = this.ImageClick;
			}
		}


		/// <summary>
		/// 重绘
		/// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            //绘制父类的部分
            base.OnPaint(e);
            // Menu rows set Text and leave ImageText empty.
            string text = string.IsNullOrEmpty(this.ImageText) ? this.Text : this.ImageText;
            // The text is measured in TextFont and placed at half the leftover space on each axis;
            // a 100 x 30 control with 40 x 14 text draws it at (30, 8). TextFont has no default
            // here, and measuring with a null font throws, so it must be set before the control
            // paints.
            SizeF sizeText = e.Graphics.MeasureString(text, this.TextFont);
            //在控件中央输出文字
            e.Graphics.DrawString(text, this.TextFont, new System.Drawing.SolidBrush(this.TextColor), new System.Drawing.PointF((this.Width - sizeText.Width) / 2, (this.Height - sizeText.Height) / 2));
		}

		protected override void Dispose(bool disposing)
		{
			// Disposes the container created in InitializeComponent before the base disposal.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region InitializeComponent

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
        private System.ComponentModel.IContainer components;
    }
}
