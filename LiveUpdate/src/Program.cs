/*
 * Starts the updater: it builds a CommandLine, and when its expressSuccess flag is false it logs
 * the raw arguments and shows a message box instead of opening FormUpdate.
 */
using System;
using System.Windows.Forms;
using LiveUpdate.Engine;

namespace LiveUpdate
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。参数: 下载地址|下载方式|ftp用户|ftp密码|客户端执行文件名称|执行文件的标识
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, or WinForms throws.
            Application.SetCompatibleTextRenderingDefault(false);

            CommandLine cmdInfo = new CommandLine();
            if (!cmdInfo.expressSuccess)
            {
                Loger.writeLogFile("升级参数错误: " + string.Join(" ", Environment.GetCommandLineArgs()));
                MessageBox.Show("升级参数错误", "LiveUpdate");
                return;
            }
            Application.Run(new FormUpdate(cmdInfo));
        }
    }
}
