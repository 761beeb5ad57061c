/*
 * Renders one notification inside a WinForms control in one of four layouts, chosen by a type
 * code: a popup change notice, a popup error notice, a tray-list entry, or a popup summary that
 * counts several changes. setViewInfo(item, type) stores the item and the type, then calls the
 * matching layout method. That method measures text, fixes the drawing rectangles and sets the
 * control's height. OnPaint later draws the stored strings into those rectangles. The mouse
 * overrides switch the cursor, and a click opens the item's file in Explorer, its folder, or the
 * summary form. The one-argument setViewInfo updates an existing view and repaints it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Utility;
namespace CysaLia.NoticeForm
{
    /// <summary>
    /// 每一个view显示的内容
    /// </summary>
    public class UserControlNotifyView : UserControl, INotifyView
    {
        #region 一些常量
        /// <summary>
        /// Type codes passed to setViewInfo. The same value selects the layout method, the OnPaint
        /// branch and the mouse behaviour, so all three must agree for a given view.
        /// </summary>
        public const int TYPE_NOTIFYPC = 1;//气泡窗中显示的
        public const int TYPE_ERRORPC = 2;//气泡窗中显示的
        public const int TYPE_NOTIFYDIALOG = 3;//托盘列表显示的
        public const int TYPE_NOTIFYALLPC = 4;//气泡窗中显示的
        /// <summary>
        /// Drawn as the second line of the summary layout. Its measured rectangle is also the only
        /// area that shows a hand cursor and opens the summary form.
        /// </summary>
        private const string NOTIFYALL_CLICKCONTENT = "点击查看详情";
        #endregion
        /// <summary>
        /// Holds a NotifyItem for types 1 to 3 and a List&lt;NotifyItem&gt; for type 4. The casts
        /// in OnPaint, OnMouseClick and setViewInfo depend on this pairing.
        /// </summary>
        private object mNotifyItem;
        /// <summary>
        /// Stays zero until setViewInfo(item, type) runs. Zero matches no branch, so OnPaint draws
        /// only the base control and clicks do nothing.
        /// </summary>
        private int mType;//type
        #region 界面显示的内容
        private string mUserName;
        private string mOperationName;
        private string mTime;
        private string mFileName;
        private string mProjectName;

        private string mErrorName;
        private string mErrorSolution;
        #endregion
        #region 定义字体
        /// <summary>
        /// Static fonts shared by every instance. The strikeout variant replaces the bold font for
        /// the file text when the item's opCode is 2.
        /// </summary>
        static readonly Font _bigFont = new Font("微软雅黑", 10.5f, FontStyle.Bold);
        static readonly Font _bigFontMiddleLine = new Font("微软雅黑", 10.5f, FontStyle.Bold | FontStyle.Strikeout);
        static readonly Font _smallFont = new Font("微软雅黑", 9);
        #endregion
        #region 系统提醒界面UI参数和值
        /// <summary>
        /// The file name prefixed with enough spaces to leave a blank lead at the start of the
        /// first line; the user name and operation are painted over that lead.
        /// </summary>
        private string mNotifyPcString;
        /// <summary>
        /// Rect1 holds the user name, Rect2 the operation name right after it, Rect3 the padded
        /// file text block, and Rect4 the project line below.
        /// </summary>
        private Rectangle mNotifyPcRect1;
        private Rectangle mNotifyPcRect2;
        private Rectangle mNotifyPcRect3;
        private Rectangle mNotifyPcRect4;
        #endregion
        #region 关注任务文件变化界面UI参数和值
        /// <summary>
        /// The file name prefixed with a fixed run of 16 spaces. OnPaint covers that lead with a
        /// white band and draws the operation name on it.
        /// </summary>
        private string mNotifyTcString;
        /// <summary>
        /// Rect1 holds the change-count line; Rect2 bounds the click prompt and serves as its hit
        /// area.
        /// </summary>
        private Rectangle mNotifyAllRect1;
        private Rectangle mNotifyAllRect2;
        #endregion
        #region 失败通知界面UI参数和值
        /// <summary>
        /// Rect1 holds the error title and Rect2 the solution line, both full width.
        /// </summary>
        private Rectangle mNotifyErrorRect1;
        private Rectangle mNotifyErrorRect2;
        #endregion
        #region 托盘通知界面UI参数和值
        /// <summary>
        /// Rect1 holds the padded file text, starting at y 45 below the user-name and time row;
        /// Rect2 holds the project line.
        /// </summary>
        private Rectangle mNotifyTcRect1;
        private Rectangle mNotifyTcRect2;
        #endregion        

        /// <summary>
        /// Only applies the designer settings; every rectangle stays empty until setViewInfo
        /// computes the layout.
        /// </summary>
        public UserControlNotifyView()
        {
            InitializeComponent();
        }

        #region 自己添加方法
        /// <summary>
        /// 设置系统右下角整体提示界面值和参数
        /// </summary>
        /// <param name="userNameValue"></param>
        /// <param name="operationNameValue"></param>
        /// <param name="fileNameValue"></param>
        /// <param name="projectNameValue"></param>
        private void setNotifyFloatInfo(string userNameValue, string operationNameValue, string fileNameValue, string projectNameValue)
        {
            mUserName = userNameValue;
            mFileName = fileNameValue;
            mOperationName = operationNameValue;
            mProjectName = projectNameValue;
            // Measures with a temporary Graphics, which is disposed before the height is set.
            Graphics g = this.CreateGraphics();
            //获取人名文字宽度
            SizeF userNameSize = g.MeasureString(mUserName, _bigFont);
            // Caps the name width at 120 px so a long name cannot push the operation far right;
            // OnPaint trims the overflow with an ellipsis. Example: a measured width of 150
            // becomes 120, so Rect1 is 121 wide.
            userNameSize.Width = Math.Min(120, userNameSize.Width);//默认我设置了最大宽度是120
            mNotifyPcRect1 = new Rectangle();
            mNotifyPcRect1.Location = new Point(20, 15);
            // Adding 1 offsets the truncation of the float measure to int, so the text is not
            // clipped by a pixel.
            mNotifyPcRect1.Size = new Size((int)userNameSize.Width + 1, (int)userNameSize.Height + 1);
            //获取操作名称文字宽度
            SizeF opSize = g.MeasureString(mOperationName, _bigFont);
            mNotifyPcRect2 = new Rectangle();
            // The operation starts where the name rectangle ends, on the same top line at y 15.
            mNotifyPcRect2.Location = new Point(20 + mNotifyPcRect1.Width, 15);
            mNotifyPcRect2.Size = new Size((int)opSize.Width + 1, (int)opSize.Height + 1);
            //需要知道空格的宽度
            SizeF spaceSize = g.MeasureString(" ", _bigFont);
            // Converts the combined name and operation width into a count of spaces. Example: name
            // 60 px, operation 40 px, space 4 px gives 25 spaces, plus 5 makes 30, a blank lead of
            // about 120 px that leaves a gap after the operation.
            int spaceNumbers = (int)((userNameSize.Width + opSize.Width) / spaceSize.Width);
            spaceNumbers += 5;
            string spaceStr = "".PadLeft(spaceNumbers);
            mNotifyPcString = spaceStr + mFileName;
            // The padded text must fit between 20 px margins on each side to get a single line;
            // otherwise the block is two lines tall and EllipsisPath trims anything beyond that.
            if (g.MeasureString(mNotifyPcString, _bigFont).Width < this.Width - 40)
            {
                mNotifyPcRect3 = new Rectangle();
                // Starts at the same point as Rect1, so the name and operation sit exactly over
                // the blank lead of the padded text.
                mNotifyPcRect3.Location = new Point(20, 15);
                mNotifyPcRect3.Size = new Size(this.Width - 40, _bigFont.Height); 
            }
            else
            {
                mNotifyPcRect3 = new Rectangle();
                mNotifyPcRect3.Location = new Point(20, 15);
                mNotifyPcRect3.Size = new Size(this.Width - 40, _bigFont.Height * 2);
            }
            g.Dispose();

            mNotifyPcRect4 = new Rectangle();
            mNotifyPcRect4.Location = new Point(20, mNotifyPcRect3.Y + mNotifyPcRect3.Height + 5);
            mNotifyPcRect4.Size = new Size(this.Width - 40, _smallFont.Height);
            // Height is the 15 px top margin, the file block, a 5 px gap, the small line and a 15
            // px bottom margin; with big font height H and small height h, a one-line block gives
            // 35 + H + h.
            this.Height = 15 + mNotifyPcRect3.Height + 5 + mNotifyPcRect4.Height + 15;//总高度
        }
        /// <summary>
        /// 设置系统右下角错误提示信息
        /// </summary>
        /// <param name="errorNameValue"></param>
        /// <param name="errorSolutionValue"></param>
        private void setErrorFloatInfo(string errorNameValue, string errorSolutionValue)
        {
            // Uses fixed one-line rectangles without measuring, so a long title or solution is
            // trimmed or clipped, not wrapped. This is also called again by the one-argument
            // setViewInfo to replace the error shown.
            mErrorName = errorNameValue;
            mErrorSolution = errorSolutionValue;
            mNotifyErrorRect1 = new Rectangle();
            mNotifyErrorRect1.Location = new Point(20, 15);
            mNotifyErrorRect1.Size = new Size(this.Width - 40, _bigFont.Height);
            mNotifyErrorRect2 = new Rectangle();
            mNotifyErrorRect2.Location = new Point(20, mNotifyErrorRect1.Y + mNotifyErrorRect1.Height + 5);
            mNotifyErrorRect2.Size = new Size(this.Width - 40, _smallFont.Height);
            this.Height = 15 + mNotifyErrorRect1.Height + 5 + mNotifyErrorRect2.Height + 15;//总高度
        }
        /// <summary>
        /// 设置菜单栏通知界面信息
        /// </summary>
        /// <param name="timeValue"></param>
        /// <param name="userNameValue"></param>
        /// <param name="operationNameValue"></param>
        /// <param name="fileNameValue"></param>
        /// <param name="projectNameValue"></param>
        private void setNotifyDialogInfo(string timeValue, string userNameValue, string operationNameValue, string fileNameValue, string projectNameValue)
        {
            mTime = timeValue;
            mUserName = userNameValue;
            mFileName = fileNameValue;
            mOperationName = operationNameValue;
            mProjectName = projectNameValue;
            // Unlike the popup layout, the lead is a fixed 16 spaces, which pairs with the fixed
            // 67 px white band drawn in OnPaint.
            mNotifyTcString = "                " + mFileName;
            Graphics g = this.CreateGraphics();
            // Same one-or-two-line choice as the popup layout, using the same 40 px of total side
            // margins.
            if (g.MeasureString(mNotifyTcString, _bigFont).Width < this.Width - 40)
            {
                mNotifyTcRect1 = new Rectangle();
                // The top 45 px are left for the user name and time, which OnPaint draws at y 23.
                mNotifyTcRect1.Location = new Point(20, 45);
                mNotifyTcRect1.Size = new Size(this.Width - 40, _bigFont.Height);
            }
            else
            {
                mNotifyTcRect1 = new Rectangle();
                mNotifyTcRect1.Location = new Point(20, 45);
                mNotifyTcRect1.Size = new Size(this.Width - 40, _bigFont.Height * 2);
            }
            g.Dispose();
            mNotifyTcRect2 = new Rectangle();
            mNotifyTcRect2.Location = new Point(20, mNotifyTcRect1.Y + mNotifyTcRect1.Height + 5);
            mNotifyTcRect2.Size = new Size(this.Width - 40, _smallFont.Height);
            // Height here starts from the 45 px top offset instead of 15, then adds the file
            // block, a 5 px gap, the project line and a 15 px bottom margin.
            this.Height = 45 + mNotifyTcRect1.Height + 5 + mNotifyTcRect2.Height + 15;//总高度            
        }
        /// <summary>
        /// 设置气泡窗关注任务通知界面信息
        /// </summary>
        private void setNotifyAllFloatInfo()
        {
            mNotifyAllRect1 = new Rectangle();
            mNotifyAllRect1.Location = new Point(20, 15);
            // The count line is one fixed line; its text is built in OnPaint from the current list
            // size, so appending items needs no new layout.
            mNotifyAllRect1.Size = new Size(this.Width - 40, _bigFont.Height);
            Graphics g = this.CreateGraphics();
            // Measures the prompt wrapped at Width - 20, so Rect2 covers only the prompt text and
            // clicks beside it are ignored.
            SizeF tempSize = g.MeasureString(NOTIFYALL_CLICKCONTENT, _bigFont, this.Width - 20);
            g.Dispose();
            mNotifyAllRect2 = new Rectangle();
            mNotifyAllRect2.Location = new Point(20, mNotifyAllRect1.Y + mNotifyAllRect1.Height + 5);
            mNotifyAllRect2.Size = new Size((int)tempSize.Width + 1, (int)tempSize.Height + 1);
            // Height follows the same margin pattern as the popup layouts: 15 + first line + 5 +
            // prompt + 15.
            this.Height = 15 + mNotifyAllRect1.Height + 5 + mNotifyAllRect2.Height + 15;
        }

        #endregion
        #region 重写方法

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Each branch reads the rectangles set by its matching layout method. These were
            // computed from Width at setViewInfo time, so a later width change is not reflected
            // until setViewInfo runs again.
            if (mType == TYPE_NOTIFYPC)//气泡窗系统提醒界面    
            {
                // Popup types draw a separator along the top edge; the tray type draws it along
                // the bottom edge instead.
                e.Graphics.DrawLine(new Pen(_colorLine), new Point(0, 1), new Point(this.Width, 1));
                using (Brush brush = new SolidBrush(_colorBlack))
                {
                    StringFormat textFormat = StringFormat.GenericDefault;
                    textFormat.Trimming = StringTrimming.EllipsisPath;
                    NotifyItem tempItem = mNotifyItem as NotifyItem;
                    // An opCode of 2 selects the strikeout font for the whole padded file text;
                    // every other code uses the plain bold font.
                    if (tempItem.opCode == 2)
                    {
                        e.Graphics.DrawString(mNotifyPcString, _bigFontMiddleLine, brush, mNotifyPcRect3, textFormat);    //做删除线
                    }
                    else
                    {
                        e.Graphics.DrawString(mNotifyPcString, _bigFont, brush, mNotifyPcRect3, textFormat);
                    }
                }
                //把覆盖的文本输出
                using (Brush brush = new SolidBrush(System.Drawing.Color.White))
                {
                    // These white fills must come after the file text and before the name and
                    // operation. They blank out whatever part of the file text fell under Rect1
                    // and Rect2 so the overlaid text stays legible.
                    e.Graphics.FillRectangle(brush, mNotifyPcRect1);
                }
                using (Brush brush = new SolidBrush(System.Drawing.Color.White))
                {
                    e.Graphics.FillRectangle(brush, mNotifyPcRect2);
                }
                //绘制临时用户和操作信息
                using (Brush brush = new SolidBrush(_colorLight1))
                {
                    StringFormat textFormat = StringFormat.GenericDefault;
                    textFormat.Alignment = StringAlignment.Near;//左对齐
                    textFormat.LineAlignment = StringAlignment.Near;
                    textFormat.Trimming = StringTrimming.EllipsisCharacter;//多出部分展示为...
                    // The name uses a lighter colour than the operation, and both trim with an
                    // ellipsis inside their measured rectangles.
                    e.Graphics.DrawString(mUserName, _bigFont, brush, mNotifyPcRect1, textFormat);
                }
                using (Brush brush = new SolidBrush(_colorBlack))
                {
                    StringFormat textFormat = StringFormat.GenericDefault;
                    textFormat.Alignment = StringAlignment.Near;//左对齐
                    textFormat.LineAlignment = StringAlignment.Near;
                    textFormat.Trimming = StringTrimming.EllipsisCharacter;//多出部分展示为...
                    e.Graphics.DrawString(mOperationName, _bigFont, brush, mNotifyPcRect2, textFormat);
                }
                using (Brush brush = new SolidBrush(_colorLight))
                {
                    // Drawn without a StringFormat, so a long project name wraps within Rect4 and
                    // is clipped to its one-line height.
                    e.Graphics.DrawString(mProjectName, _smallFont, brush, mNotifyPcRect4);
                }

            }
            else if (mType == TYPE_ERRORPC)//气泡窗失败通知界面
            {
                e.Graphics.DrawLine(new Pen(_colorLine), new Point(0, 1), new Point(this.Width, 1));
                using (Brush brush = new SolidBrush(System.Drawing.Color.Red))
                {
                    StringFormat textFormat = StringFormat.GenericDefault;
                    // The title and solution are centred horizontally, and the title trims long
                    // text with EllipsisPath.
                    textFormat.Alignment = StringAlignment.Center;//left-right居中
                    textFormat.Trimming = StringTrimming.EllipsisPath;
                    e.Graphics.DrawString(mErrorName, _bigFont, brush, mNotifyErrorRect1, textFormat);
                }
                using (Brush brush = new SolidBrush(_colorLight))
                {
                    StringFormat textFormat = StringFormat.GenericDefault;
                    textFormat.Alignment = StringAlignment.Center;//left-right居中
                    e.Graphics.DrawString(mErrorSolution, _smallFont, brush, mNotifyErrorRect2, textFormat);
                }
            }
            else if (mType == TYPE_NOTIFYDIALOG)//托盘列表通知界面
            {
                //绘制用户名和时间
                using (Brush brush = new SolidBrush(_colorLight))
                {
                    // The user name is drawn at a fixed point above the file block, with no width
                    // limit.
                    e.Graphics.DrawString(mUserName, _smallFont, brush, 20, 23);
                }
                using (Brush brush = new SolidBrush(_colorLight))
                {
                    SizeF timeSize = e.Graphics.MeasureString(mTime, _smallFont);
                    // Sets a floor on the time width so its start is measured from the right edge.
                    // Example: width 350, time measured at 40 becomes 50, giving x = 350 - 50 - 1
                    // = 299, so short times share that left edge while longer ones start further
                    // left.
                    if (timeSize.Width < 50)//左对齐
                    {
                        timeSize.Width = 50;
                    }
                    e.Graphics.DrawString(mTime, _smallFont, brush, this.Width - timeSize.Width - 1, 23);
                }
                //绘制操作
                using (Brush brush = new SolidBrush(_colorBlack))
                {
                    StringFormat textFormat = StringFormat.GenericDefault;
                    textFormat.Alignment = StringAlignment.Near;
                    textFormat.Trimming = StringTrimming.EllipsisPath;
                    NotifyItem tempItem = mNotifyItem as NotifyItem;
                    if (tempItem.opCode == 2)
                    {
                        e.Graphics.DrawString(mNotifyTcString, _bigFontMiddleLine, brush, mNotifyTcRect1, textFormat);    //做删除线
                    }
                    else
                    {
                        e.Graphics.DrawString(mNotifyTcString, _bigFont, brush, mNotifyTcRect1, textFormat);
                    }

                }
                using (Brush brush = new SolidBrush(_colorLight1))
                {
                    using (Brush brush2 = new SolidBrush(System.Drawing.Color.White))
                    {
                        // Covers a fixed 67 px band at the start of the file line, over the 16
                        // leading spaces, then the operation name is drawn on top without
                        // trimming.
                        e.Graphics.FillRectangle(brush2, mNotifyTcRect1.X, mNotifyTcRect1.Y, 67, _bigFont.Height);
                    }
                    e.Graphics.DrawString(mOperationName, _bigFont, brush, mNotifyTcRect1.X, mNotifyTcRect1.Y);
                }
                using (Brush brush = new SolidBrush(_colorLight))
                {
                    e.Graphics.DrawString(mProjectName, _smallFont, brush, mNotifyTcRect2);
                }
                // The bottom separator uses the final Height set by setNotifyDialogInfo.
                e.Graphics.DrawLine(new Pen(_colorLine), new Point(0, this.Height - 1), new Point(this.Width, this.Height - 1));
            }
            else if (mType == TYPE_NOTIFYALLPC)//气泡窗关注任务通知界面一次显示多个内容
            {
                e.Graphics.DrawLine(new Pen(_colorLine), new Point(0, 1), new Point(this.Width, 1));
                using (Brush brush = new SolidBrush(_colorLight))
                {
                    // The count line appears only when the stored item is a list; the click prompt
                    // below is drawn in any case.
                    List<NotifyItem> notifyItems = mNotifyItem as List<NotifyItem>;
                    if (notifyItems != null)
                    {
                        e.Graphics.DrawString(string.Format("关注任务下共有 {0} 项文件变更", notifyItems.Count), _bigFont, brush, mNotifyAllRect1);
                    }
                }
                using (Brush brush = new SolidBrush(_colorBlack))
                {
                    e.Graphics.DrawString(NOTIFYALL_CLICKCONTENT, _bigFont, brush, mNotifyAllRect2);
                }
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // For the change popup the whole control is clickable in OnMouseClick, so the hand
            // cursor covers the whole control; the other types set the cursor per position in
            // OnMouseMove.
            if (mType == TYPE_NOTIFYPC)//气泡窗系统提醒界面
            {
                if(this.Cursor != Cursors.Hand)
                    this.Cursor = Cursors.Hand;
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (mType == TYPE_NOTIFYPC)//气泡窗系统提醒界面
            {
                if(this.Cursor != Cursors.Default)
                    this.Cursor = Cursors.Default;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (mType == TYPE_NOTIFYALLPC)//气泡窗关注任务通知界面
            {
                // The cursor is assigned only when it differs, so moving within the same area does
                // not reassign it on every event.
                if(mNotifyAllRect2.Contains(e.Location))
                {
                    if (this.Cursor != Cursors.Hand)
                        this.Cursor = Cursors.Hand;
                }
                else
                {
                    if (this.Cursor != Cursors.Default)
                        this.Cursor = Cursors.Default;
                }
            }
            // Independent of the type-4 check above; only one can match, since mType holds a
            // single value.
            if (mType == TYPE_NOTIFYDIALOG)//托盘列表通知界面
            {
                if (mNotifyTcRect1.Contains(e.Location))
                {
                    if (this.Cursor != Cursors.Hand)
                        this.Cursor = Cursors.Hand;
                }
                else
                {
                    if (this.Cursor != Cursors.Default)
                        this.Cursor = Cursors.Default;
                }
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (mType == TYPE_NOTIFYPC)//气泡窗系统提醒界面
            {
                NotifyItem tempItem = mNotifyItem as NotifyItem;
                // If the file exists, it is shown selected in Explorer. Otherwise the parent
                // folder is opened if it exists, and if neither exists the message keyed
                // "resourceNotFound" is shown.
                if(System.IO.File.Exists(tempItem.filePath))
                {
                    ShowSelectedInExplorer.FileOrFolder(tempItem.filePath, false);
                }
                else
                {
                    string pathFolder = System.IO.Path.GetDirectoryName(tempItem.filePath);
                    if (System.IO.Directory.Exists(pathFolder))
                    {
                        System.Diagnostics.Process.Start(pathFolder);
                    }
                    else
                    {
                        CysaLiaMessageBox.ShowAsync("resourceNotFound");
                    }
                }
            }
            else if (mType == TYPE_NOTIFYALLPC)//气泡窗关注任务通知界面
            {
                // Only a click inside the prompt rectangle opens the summary form.
                if (mNotifyAllRect2.Contains(e.Location))
                {
                    FormNotifyTotal.showNotifyForm();
                }
            }
            else if (mType == TYPE_NOTIFYDIALOG)//托盘列表通知界面
            {
                // Only a click on the file text block opens the target, using the same file, then
                // folder, then message fallback as the popup.
                if (mNotifyTcRect1.Contains(e.Location))
                {
                    NotifyItem tempItem = mNotifyItem as NotifyItem;
                    if (System.IO.File.Exists(tempItem.filePath))
                    {
                        ShowSelectedInExplorer.FileOrFolder(tempItem.filePath, false);
                    }
                    else
                    {
                        string pathFolder = System.IO.Path.GetDirectoryName(tempItem.filePath);
                        if (System.IO.Directory.Exists(pathFolder))
                        {
                            System.Diagnostics.Process.Start(pathFolder);
                        }
                        else
                        {
                            CysaLiaMessageBox.ShowAsync("resourceNotFound");
                        }
                    }
                }
            }
        }

        #endregion


        #region 实现INotifyView接口
        /// <summary>
        /// Sets the item and type first because the layout methods, OnPaint and the mouse handlers
        /// all read them. Call this after the control's final Width is set, since every layout
        /// derives its rectangles and height from Width. For type 4 the item is not read here, but
        /// it must be a List&lt;NotifyItem&gt; for the count and later additions.
        /// </summary>
        public void setViewInfo(object item, int type)
        {
            mNotifyItem = item;
            mType = type;
            if (type == TYPE_NOTIFYPC)//气泡窗系统提醒界面
            {
                NotifyItem tempItem = mNotifyItem as NotifyItem;
                setNotifyFloatInfo(tempItem.userName, tempItem.getOpName(), tempItem.fileName, tempItem.projectName);
            }
            else if (type == TYPE_ERRORPC)//气泡窗失败通知界面
            {
                NotifyItem tempItem = mNotifyItem as NotifyItem;
                setErrorFloatInfo(tempItem.errorMsg, tempItem.errorSolution);
            }
            else if (type == TYPE_NOTIFYDIALOG)//托盘列表通知界面
            {
                NotifyItem tempItem = mNotifyItem as NotifyItem;
                setNotifyDialogInfo(tempItem.getDelayTime(), tempItem.userName, tempItem.getOpName(), tempItem.fileName, tempItem.projectName);
            }
            else if (type == TYPE_NOTIFYALLPC)//气泡窗关注任务通知界面
            {
                setNotifyAllFloatInfo();
            }
        }

        /// <summary>
        /// Updates a view that is already configured: it acts only for the error and summary types,
        /// and only when the argument is a NotifyItem; all other calls are ignored.
        /// </summary>
        public void setViewInfo(object item)
        {
            if (mType == TYPE_ERRORPC)//气泡窗失败通知界面
            {
                if (item is NotifyItem)
                {
                    mNotifyItem = item;
                    NotifyItem tempItem = mNotifyItem as NotifyItem;
                    // Recomputes the error layout for the new item before Invalidate, so the
                    // repaint uses the new text.
                    setErrorFloatInfo(tempItem.errorMsg, tempItem.errorSolution);
                    this.Invalidate();
                }
            }
            if (mType == TYPE_NOTIFYALLPC)//气泡窗关注任务通知界面
            {
                if (item is NotifyItem)//说明不是第一次
                {
                    //每次设置一个新的
                    List<NotifyItem> tempItems = mNotifyItem as List<NotifyItem>;
                    // Appends to the list stored by the first setViewInfo call. The height stays
                    // unchanged because the count remains one line; only the number changes on
                    // repaint.
                    tempItems.Add(item as NotifyItem);
                    this.Invalidate();
                }
            }
        }

        public int getViewType()
        {
            return mType;
        }

        /// <summary>
        /// Returns the item as stored, which is the growing list for the summary type.
        /// </summary>
        public object getViewInfo()
        {
            return mNotifyItem;
        }
        #endregion

        #region 必须添加方法
        /// <summary>
        /// InitializeComponent never assigns components, so only the base disposal runs; the static
        /// fonts and colours belong to the class and are not disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码
        private System.ComponentModel.IContainer components;

        /// <summary> 
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // UserControlNotifyView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.DoubleBuffered = true;
            this.Name = "UserControlNotifyView";
            this.Size = new System.Drawing.Size(350, 140);
            this.ResumeLayout(false);

        }

        #endregion
        #endregion

        #region 定义颜色值
        /// <summary>
        /// Static colours shared by all instances: _colorLight for secondary text such as project,
        /// time and count, _colorLight1 for names and operations, _colorBlack for file text and the
        /// prompt, and _colorLine for separators.
        /// </summary>
        static readonly Color _colorLight = System.Drawing.ColorTranslator.FromHtml("#999999");
        static readonly Color _colorLight1 = System.Drawing.ColorTranslator.FromHtml("#666666");
        static readonly Color _colorBlack = System.Drawing.ColorTranslator.FromHtml("#333333");
        static readonly Color _colorLine = System.Drawing.ColorTranslator.FromHtml("#ecedf2");
        #endregion
    }
}
