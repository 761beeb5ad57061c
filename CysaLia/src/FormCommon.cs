/*
 * Static helpers for the desktop shell: the connectivity check and the cookie clear go through
 * WinINet, while the form helpers bring a window to the front, work out where the taskbar sits
 * from the primary screen's working area, and place a form beside the mouse point. The methods
 * share no state and can be called in any order.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using CysaLiaLib.Utility;
using System.Drawing;
using System.Media;

namespace CysaLia
{
    public class FormCommon
    {
        [DllImport("user32.dll", EntryPoint = "SwitchToThisWindow")]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetSetCookie(string lpszUrlName, string lpszCookieName, string lpszCookieData);

        [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
        public static extern bool InternetGetConnectedState(out int connectionDescription, int reservedValue);

        /// <summary>
        /// 判断网络是否连接
        /// </summary>
        public static bool IsNetWorkConnected()
        {
            int desc = 0;
            // The connection-description flags written to desc are discarded; only the returned
            // bool is used.
            return InternetGetConnectedState(out desc, 0);
        }

        /// <summary>
        /// 将窗体从最小化中还原到最上层
        /// </summary>
        /// <param name="form">目标窗体</param>
        public static void SetFormToTop(Form form)
        {
            // SwitchToThisWindow works on the native handle, and the WindowState, Activate and
            // Show steps then restore a minimized or hidden form and give it focus.
            SwitchToThisWindow(form.Handle, true);
            form.WindowState = FormWindowState.Normal;
            form.Activate();
            form.Show();
        }

        /// <summary>
        /// 获取任务栏的位置
        /// </summary>
        /// <returns>返回任务栏的位置</returns>
        public static TaskBarLocation GetTaskBarLocation()
        {
            TaskBarLocation barLocation = TaskBarLocation.BOTTOM;
            // A full-width working area means a horizontal taskbar: a working area that starts
            // below Y 0 puts it on TOP, otherwise it stays BOTTOM. A narrower working area means a
            // vertical taskbar, and the working area's left offset tells LEFT from RIGHT; e.g.
            // WorkingArea.Left 60 gives LEFT.
            if (Screen.PrimaryScreen.WorkingArea.Width == Screen.PrimaryScreen.Bounds.Width)
            {
                if (Screen.PrimaryScreen.WorkingArea.Top > 0)
                    barLocation = TaskBarLocation.TOP;
            }
            else
            {
                if (Screen.PrimaryScreen.WorkingArea.Left > 0)
                    barLocation = TaskBarLocation.LEFT;
                else
                    barLocation = TaskBarLocation.RIGHT;
            }
            return barLocation;
        }

        /// <summary>
        /// 根据坐标计算当前设置窗口的位置
        /// </summary>
        /// <param name="location">鼠标点击任务栏图标的位置</param>
        /// <param name="form">设置窗口</param>
        /// <param name="mousePoint">鼠标坐标</param>
        public static void SetPosition(FormLocation location, Form form, Point mousePoint)
        {
            // The location names which side of the mouse point the form goes to; e.g. mouse (1000,
            // 700) with a 300x200 form and LEFTTOP gives Left 700 and Top 490, so the bottom edge
            // sits 10 pixels above the pointer. Any other value leaves the form where it is.
            switch (location)
            {
                case FormLocation.LEFTTOP:
                    form.Left = mousePoint.X - form.Width;
                    form.Top = mousePoint.Y - form.Height - 10;
                    break;
                case FormLocation.LEFTDOWN:
                    form.Left = mousePoint.X - form.Width;
                    form.Top = mousePoint.Y;
                    break;
                case FormLocation.RIGHTTOP:
                    form.Left = mousePoint.X;
                    form.Top = mousePoint.Y - form.Height - 10;
                    break;
                case FormLocation.RIGHTDOWN:
                    form.Left = mousePoint.X;
                    form.Top = mousePoint.Y;
                    break;
            }
        }

        /// <summary>
        /// 清除IE中的access-token Cookie
        /// </summary>
        public static void ClearIECookie()
        {
            // The URL is built from the http scheme and GlobalResources.BIMHostName, and the
            // access-token cookie for it is overwritten with an empty value in the WinINet cookie
            // store that IE reads.
            UriBuilder urlBuilder = new UriBuilder("http", GlobalResources.BIMHostName);
            InternetSetCookie(urlBuilder.ToString(), "access-token", ""); 
        }

        
    }
}
