namespace CysaLiaLib.Controller
{
    /// <summary>
    /// 处于停止同步时发生
    /// </summary>
    public delegate void ChangeToNotSynchronizedEventHandler();
    /// <summary>
    /// 处于同步时发生
    /// </summary>
    public delegate void ChangeToSynchronizedEventHandler();
    /// <summary>
    /// 在同步状态且所有本地任务结束时发生
    /// </summary>
    public delegate void EndLocalTaskEventHandler();
    /// <summary>
    /// 在同步状态且所有通知任务结束时发生
    /// </summary>
    public delegate void EndNotificationEventHandler();
    /// <summary>
    /// Sync error categories passed on to UI handlers.
    /// </summary>
    public enum ErrorType
    {
        NotEnoughSpace,
        NOT_ENOUGH_SPACE_EXCEPTION = NotEnoughSpace,
    }
    /// <summary>
    /// 在处理本地任务时发生
    /// </summary>
    public delegate void HandlingLocalTaskEventHandler();
    /// <summary>
    /// 在处理通知任务时发生
    /// </summary>
    public delegate void HandlingNotificationEventHandler();
    /// <summary>
    /// 在同步状态且还没有本地任务时发生
    /// </summary>
    public delegate void NoLocalTaskEventHandler();
    /// <summary>
    /// 在同步状态且还没有通知任务时发生
    /// </summary>
    public delegate void NoNotificationEventHandler();
    /// <summary>
    /// 在同步状态和暂停状态相互切换时发生
    /// </summary>
    public delegate void SyncPausedEventHandler();
    /// <summary>
    /// Raised when sync resumes after being paused.
    /// </summary>
    public delegate void SyncRecoveredEventHandler();
    /// <summary>
    /// 在同步出错时发生
    /// </summary>
    public delegate void SyncingErrorEventHandler(object sender, SyncErrorArgs e);
}
