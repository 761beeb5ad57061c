using System;
using CysaLiaLib.Db;

namespace CysaLia.NoticeForm
{
    /// <summary>
    /// 通知内容: an error notice (type 1 disk full, 2 network, or the type a "suspension" message
    /// box names) or a file-change notice (opCode as OperationNotificationItem.ONRType).
    /// </summary>
    public class NotifyItem
    {
        public int type;
        public int opCode;
        public string filePath;
        public string userName;
        public string fileName;
        public string projectName;
        public string errorMsg;
        public string errorSolution;
        public DateTime time = DateTime.Now;

        public NotifyItem(int type, string errorMsg, string errorSolution)
        {
            this.type = type;
            this.errorMsg = errorMsg;
            this.errorSolution = errorSolution;
        }

        /// <summary>
        /// An item made with an error message is shown as an error bubble, keyed by its type.
        /// </summary>
        public bool IsError
        {
            get { return errorMsg != null; }
        }

        public string getOpName()
        {
            switch ((OperationNotificationItem.ONRType)opCode)
            {
                case OperationNotificationItem.ONRType.add:
                    return MidContext.GetString("NoticeOpAdd");
                case OperationNotificationItem.ONRType.edit:
                    return MidContext.GetString("NoticeOpEdit");
                case OperationNotificationItem.ONRType.delete:
                    return MidContext.GetString("NoticeOpDelete");
                case OperationNotificationItem.ONRType.restore:
                    return MidContext.GetString("NoticeOpRestore");
                default:
                    return "";
            }
        }

        /// <summary>
        /// How long ago the notice came, in the words of the tray status line.
        /// </summary>
        public string getDelayTime()
        {
            TimeSpan delta = DateTime.Now - time;
            if (delta.TotalMinutes < 1)
                return MidContext.GetString("JustNow");
            if (delta.TotalHours < 1)
                return (int)delta.TotalMinutes + MidContext.GetString("MinutesAgo");
            if (time.Date == DateTime.Today)
                return MidContext.GetString("Today") + time.ToShortTimeString();
            if (time.Date == DateTime.Today.AddDays(-1))
                return MidContext.GetString("Yesterday") + time.ToShortTimeString();
            return time.ToString("MM-dd HH:mm");
        }
    }
}
