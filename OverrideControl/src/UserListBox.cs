/*
 * Owner-drawn ListBox that paints every row itself, highlights the row under the mouse, and shows
 * a small clickable button image on rows whose Name is "status". OnMouseMove finds the row under
 * the cursor and stores it in MouseItem. It sets that row's IsFocus flag when the pointer is
 * inside the 16x16 button rectangle, then invalidates so OnPaint redraws the highlight.
 * OnMouseClick raises ItemButton only while that flag is set, and OnMouseLeave clears MouseItem so
 * no row stays highlighted.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.ComponentModel;


namespace OverrideControl

{
    public class UserListBox : ListBox
    {
        /// <summary>
        /// Row under the pointer, or null after the pointer leaves the control. OnPaint compares
        /// each row to it by reference to place the highlight.
        /// </summary>
        public ListBoxItem MouseItem = null;

        /// <summary>
        /// Assigned once in the constructor and never replaced, so Items returns the same instance
        /// for the control's lifetime.
        /// </summary>
        private ListBoxItemCollection m_Items = null;

        //定义一个按钮绑定一个事件
        public EventHandler  ItemButton;
        //自定义一张图片着png格公验咐式图片
        public Image ItemButtonImage = null;

        /// <summary>
        /// Created by InitializeComponent and released in Dispose(true).
        /// </summary>
        private IContainer components = null;


        public UserListBox()
        {
            InitializeComponent();
            m_Items = new ListBoxItemCollection(this);
            // With variable owner drawing, the base list calls OnMeasureItem for each row, which
            // fixes row heights at 40 px.
            this.DrawMode = DrawMode.OwnerDrawVariable;
            this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint, true);//控件自身会绘制
            this.SetStyle(System.Windows.Forms.ControlStyles.DoubleBuffer, true);
            this.SetStyle(System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);//双缓冲
            this.SetStyle(System.Windows.Forms.ControlStyles.ResizeRedraw, true);//当控件大小改变的时候，强制引发重绘
            this.SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);//阻止背景绘制
        }

        //获取Items世界
        public new ListBoxItemCollection Items
        {
            get { return m_Items; }
        }

        /// <summary>
        /// The base collection that ListBox lays out, so GetItemRectangle positions come from it
        /// rather than from Items.
        /// </summary>
        internal ListBox.ObjectCollection OldItemSource
        {
            get { return base.Items; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            
            if (this.Focused)
            {
                object focusItem = this.SelectedItem;
            }
            // Row i of Items is paired with GetItemRectangle(i), so Items and the base collection
            // must hold the same rows in the same order.
            for (int i = 0; i < Items.Count; i++)
            {
                Rectangle recItem = GetItemRectangle(i);               
               
                //绘制选中颜色池
                if (MouseItem == Items[i])
                {
                    // Translucent light blue band inset 2 px top and bottom. For example, a 40 px
                    // row at Y 80 is filled from Y 82 to 118.
                    using (SolidBrush brush0 = new SolidBrush(Color.FromArgb(200, 192, 224, 248)))
                    {                       
                        g.FillRectangle(brush0, new Rectangle(recItem.X, recItem.Y + 2, recItem.Width, recItem.Height -4));
                    }
                }

                //主菜单的呢称宽度

                int levelwidth = recItem.Left +15;
               
                    Font textFont = new Font("微软雅黑", 9);
                    // Rows with an image get 8 pt text shifted 40 px further right, at Left + 55
                    // and Top + 5. The 40x40 image is centred vertically at X + 5, which is flush
                    // with the top of a 40 px row.
                    if (Items[i].Image != null)
                    {
                        g.DrawString(Items[i].Text, new Font("微软雅黑", 8), new SolidBrush(this.ForeColor), levelwidth + 40, recItem.Top + 5);

                       g.InterpolationMode = InterpolationMode.HighQualityBilinear;//定义图片的插入模式
                        g.DrawImage(Items[i].Image, new Rectangle(recItem.X + 5, (recItem.Height -40) / 2 + recItem.Top, 40, 40));

                    }
                    else
                    {
                        // Text without an image is roughly centred: for a 40 px row at Y 80 it
                        // starts at Y 92.
                        g.DrawString(Items[i].Text, textFont, new SolidBrush(this.ForeColor), levelwidth, recItem.Y + recItem.Height / 2 - 8);
                    }

                 // The button is placed from Width rather than Right. On a 200 px row it spans X
                 // 172 to 188. Its separator is drawn only when the image is set.
                 if(Items[i].Name.Equals("status")){
                    if (ItemButtonImage != null) { 
                        g.DrawImage(this.ItemButtonImage, new Rectangle(recItem.Width - 28, (recItem.Height- 16) / 2 + recItem.Top, 16, 16));
                        // The line lies at Y + Height, the first pixel below the row.
                        g.DrawLine(Pens.LightGray, new Point(recItem.X, recItem.Y + recItem.Height), new Point(recItem.X + recItem.Width, recItem.Y + recItem.Height));
                    }
                   }
                if (Items[i].Name.Equals("NoticeList"))
                {
                    g.DrawLine(Pens.LightGray, new Point(recItem.X, recItem.Y + recItem.Height), new Point(recItem.X + recItem.Width, recItem.Y + recItem.Height));
                }
            }
            // Called after the custom drawing, so Paint subscribers draw on top of it.
            base.OnPaint(e);
        }

        protected override void OnMeasureItem(MeasureItemEventArgs e)
        {
            base.OnMeasureItem(e);
            // When Items is empty, the height given by the base call is kept.
            if (Items.Count > 0)
            {
                ListBoxItem myItem = Items[e.Index];
                e.ItemHeight = 40;
            }               
        }

       //公用委托事件
        protected override void OnSelectedIndexChanged(System.EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
        }


        /// <summary>
        /// Rows are scanned top to bottom and the loop stops at the first hit. Moving over empty
        /// space below the last row changes nothing and triggers no repaint.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            for (int i = 0; i < Items.Count; i++)
            {
                Rectangle recItem = GetItemRectangle(i);
                // Must match the button rectangle drawn in OnPaint. Only "status" rows draw it.
                Rectangle recImg = new Rectangle(recItem.Width - 28, (recItem.Height - 16) / 2 + recItem.Top, 16, 16);
                if (recItem.Contains(e.X, e.Y))
                {
                    if (MouseItem != Items[i])
                    {
                        MouseItem = Items[i];
                    }
                    // The button rectangle is computed for every row, so the name check keeps
                    // other rows from reacting to that spot.
                    if (recImg.Contains(e.X, e.Y) && Items[i].Name.Equals("status"))
                    {
                        MouseItem.IsFocus = true;
                        this.Cursor = Cursors.Hand;
                    }
                    else
                    {
                        MouseItem.IsFocus = false;
                        this.Cursor = Cursors.Arrow;
                    }
                    // Repaints the whole control on every move over a row so the highlight follows
                    // the pointer.
                    this.Invalidate();
                    break;
                }
            }

        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (MouseItem != null && MouseItem.IsFocus == true && ItemButton!=null)
            {
                // Sender and arguments are both null, so handlers identify the clicked row through
                // MouseItem.
                ItemButton.Invoke(null, null);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // The repaint then draws no highlight.
            MouseItem = null;
            this.Invalidate();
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
        /// Only creates the components container released by Dispose.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
