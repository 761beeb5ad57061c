using CysaLia.NoticeForm;
using System;
using Utility;

namespace CysaLia
{
    public class CysaLiaMessageBoxSuspension : CysaLiaMessageBox
    {
        /// <summary>
        /// Notices are dropped without a tray icon. They are marshalled to the UI thread because
        /// FormSuspension is a form.
        /// </summary>
        public override void DoShowAsync(CysaLiaMessage message, ResultReceiver resultReceiver, params object[] stringFormatParams)
        {
            if (notifyIcon == null)
            {
                return;
            }
            invokerControl.BeginInvoke((Action)(() =>
            {
                int notifyType = 1;
                // TryParse always assigns its out argument, so a subType that fails to parse is
                // given the default of 1 again.
                if (!Int32.TryParse(message.subType, out notifyType))
                {
                    notifyType = 1;
                }
                FormSuspension.newNotify(new NotifyItem(notifyType, string.Format(message.content, stringFormatParams), string.Format(message.subContent, stringFormatParams)));
            }));
        }
    }
}
