/*
 * Declares a four-value notice kind enumeration and an interface whose implementers store an item
 * with an integer type and return both.
 */
using System;
namespace CysaLia.NoticeForm
{
    public enum SuspensionType
    {
        None = 0,

        Error = 1,

        NotifyMsg = 2,

        NotifyMsgTotal = 3,

    }

    interface INotifyView
    {
        void setViewInfo(Object item, int type);

        int getViewType();

        Object getViewInfo();
    }
}
