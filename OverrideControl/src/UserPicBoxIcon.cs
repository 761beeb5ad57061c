/*
 * Swaps the image a PictureBox shows as the pointer moves over it. The ImageNormal picture shows
 * at rest and comes back when the pointer leaves. ImageHover replaces it on entry and ImageClick
 * on a press. A state with no image set keeps the current picture.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace OverrideControl
{
    /// <summary>
    /// Picture button without text (close buttons): shows ImageHover on enter, ImageClick on
    /// press and ImageNormal again on leave.
    /// </summary>
    public class UserPicBoxIcon : PictureBox
    {
        private Image _normalImage;

        [Description("ImageHover")]
        public Image ImageHover { get; set; }

        [Description("ImageNormal")]
        public Image ImageNormal
        {
            get { return this._normalImage; }
            set
            {
                // Setting ImageNormal displays the image at once and also remembers it for
                // OnMouseLeave.
                base.Image = value;
                this._normalImage = value;
            }
        }

        [Description("ImageClick")]
        public Image ImageClick { get; set; }

        protected override void OnMouseEnter(EventArgs e)
        {
            if (this.ImageHover != null)
            {
                base.Image = this.ImageHover;
            }
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (this.ImageNormal != null)
            {
                base.Image = this.ImageNormal;
            }
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// The pressed image stays after the button is released and is replaced only when the
        /// pointer leaves.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            base.OnMouseDown(mevent);
            if (this.ImageClick != null)
            {
                base.Image = this.ImageClick;
            }
        }
    }
}
