/*
 * Draws a progress bar by hand instead of with the system visual style. With UserPaint on, OnPaint
 * fills the whole client area with BackColor, then paints a ForeColor strip from the left whose
 * width is Value's share of Maximum.
 */
using System.Windows.Forms;
using System.Drawing;

namespace LiveUpdate.CommonControl
{
    public class UserProgressBar : ProgressBar
    {
        public UserProgressBar()
        {
            //设置控件的一些样式可见，该方法继承自Control类
            this.SetStyle(ControlStyles.UserPaint, true);
        }
        //重写OnPaint函数
        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rec = this.ClientRectangle;
            //设置没有绘制部分的区域
            Rectangle restRec = new Rectangle(rec.Location, rec.Size);
            //设置画笔的颜色
            SolidBrush restSolidBrush = new SolidBrush(this.BackColor);
            //绘制没有绘制部分
            using (restSolidBrush)
            {
                e.Graphics.FillRectangle(restSolidBrush, restRec);
            }
            //计算已经绘制的宽度
            int recWidth = (int)((rec.Width) * ((double)this.Value / (double)this.Maximum));
            //设置已经绘制的区域
            restRec.Width = recWidth;
            //设置已经绘制的画笔的颜色
            SolidBrush foreColorBrush = new SolidBrush(this.ForeColor);
            //绘制已经绘制的区域
            using (foreColorBrush)
            {
                // The second fill reuses the full-size rectangle narrowed to recWidth; for a
                // 200-pixel-wide bar at Value 30 of Maximum 100 it covers the left 60 pixels.
                e.Graphics.FillRectangle(foreColorBrush, restRec);
            }
        }
    }
}
