/*
 * Shared lifecycle for upload and download tasks: a state machine driven by Start, Pause, Stop and
 * Reset, a worker thread and cancellation. Start creates one managed thread whose callback, Run,
 * calls the subclass's RunInternal with a fresh RunContext. Pause and Stop cancel the thread, the
 * current IFileTransfer and that context together. Run then maps the outcome to the complete,
 * failed or removed state and raises the matching event. State changes use a check, then the lock,
 * then the same check again; events are raised outside the lock.
 */
using CysaLiaLib.Common;
using CysaLiaLib.Connection.BIM;
using static CysaLiaLib.Entity.FactorySet;
using CysaLiaLib.ThreadMgr;
using CysaLiaLib.Utility;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Threading;

namespace CysaLiaLib.Sync.FileTransfer
{
    /// <summary>
    /// 提供文件传输中（上传或下载）复用代码的基类
    /// </summary>
    internal abstract class FileTransferTaskBase : IFileTransferTask , IDisposable
    {
        /// <summary>
        /// 默认的分块大小，4M
        /// </summary>
        public const int CNS_DefaultBlockSize = 4 << 20;

        #region 基础属性

        /// <summary>
        /// 文件传输的任务逻辑类型（上传或下载）
        /// </summary>
        public abstract TransferTaskType TaskType { get; }

        /// <summary>
        /// 返回文件传输的状态
        /// </summary>
        public TransferState State { get; protected set; }

        /// <summary>
        /// 返回文件传输的操作类型
        /// </summary>
        public TransferOperationType TransferType { get; private set; }

        /// <summary>
        /// 返回文件传输的进度
        /// </summary>
        public double Progress
        {
            // Reports Offset/Size but keeps the edge values meaningful: any started transfer shows
            // above 0, and 1 is shown only once the state is 完成. With no transfer or a size of 0
            // it reports 0.
            get
            {
                if (FileTransfer == null || FileTransfer.Size == 0)
                    return 0d;

                double progress = (double)FileTransfer.Offset / FileTransfer.Size;
                // For example, an offset of 1 in 100000 bytes gives 0.00001, raised to 0.0001.
                if (FileTransfer.Offset > 0 && progress < 0.0001)
                {
                    progress = 0.0001;
                }
                else if (progress > 0.9998 && FileTransfer.Offset < FileTransfer.Size)
                {
                    // For example, 99990 of 100000 gives 0.9999, held at 0.9998 while bytes
                    // remain.
                    progress = 0.9998;
                }
                else if (progress >= 1.0)
                {
                    // All bytes moved but RunInternal may still be verifying or copying, so 0.9999
                    // is shown until the state is 完成.
                    if (State != TransferState.完成)
                    {
                        progress = 0.9999;
                    }
                    else
                    {
                        progress = 1;
                    }
                }
                return progress;
            }
        }

        /// <summary>
        /// 返回文件传输的分块大小
        /// </summary>
        public int BlockSize
        {
            get
            {
                return _blockSize;
            }
        }

        /// <summary>
        /// 文件传输用到的临时文件名
        /// </summary>
        public string TempFileName { get; protected set; }

        /// <summary>
        /// 文件传输用到的MD5
        /// </summary>
        public string MD5 { get; protected set; }

        /// <summary>
        /// 返回文件传输失败的异常原因
        /// </summary>
        public Exception Exception { get; protected set; }
        
        /// <summary>
        /// 返回文件传输的任务关联的文件节点
        /// </summary>
        public INEFSFileNode FileNode
        {
            get
            {
                return this._fileNode;
            }
        }

        /// <summary>
        /// 传输具体实现类
        /// </summary>
        protected IFileTransfer FileTransfer { get; set; }

        /// <summary>
        /// 上次任务出错的时间
        /// </summary>
        public DateTime LastFailTime { get; private set; }

        #endregion

        #region 事件
        /// <summary>
        /// 任务启动事件
        /// </summary>
        public event EventHandler<EventArgs> OnStarted;

        /// <summary>
        /// 任务停止事件（任务停止后再次启动将重新下载文件，相当于取消）
        /// </summary>
        public event EventHandler<EventArgs> OnStopped;

        /// <summary>
        /// 任务暂停事件（任务暂停后再次启动将继续从上次进度开始下载）
        /// </summary>
        public event EventHandler<EventArgs> OnPaused;

        /// <summary>
        /// 任务失败事件（任务失败后再次启动将继续从上次进度开始下载）
        /// </summary>
        public event EventHandler<FileTransferTaskFailEventArgs> OnFail;

        /// <summary>
        /// 任务完成事件
        /// </summary>
        public event EventHandler<EventArgs> OnComplete;

        #endregion

        /// <summary>
        /// 文件传输的分块大小
        /// </summary>
        private int _blockSize = CNS_DefaultBlockSize;
        
        /// <summary>
        /// 任务线程
        /// </summary>
        private IThreadTask _task;
        
        /// <summary>
        /// 线程锁
        /// </summary>
        private object _thrLock = new object();
        
        /// <summary>
        /// 文件传输任务关联的云端文件节点
        /// </summary>
        private INEFSFileNode _fileNode;

        /// <summary>
        /// 文件传输执行上下文
        /// </summary>
        private RunContext _runContext;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="fileNode">接口对象</param>
        /// <param name="transferType">上传或下载的具体业务类型</param>
        public FileTransferTaskBase(INEFSFileNode fileNode, TransferOperationType transferType)
        {
            // A new task starts in the 未开始 state.
            this._fileNode = fileNode;
            this.State = TransferState.未开始;
            this.TransferType = transferType;
        }

        /// <summary>
        /// 开始文件传输
        /// </summary>
        /// <returns></returns>
        public void Start()
        {
            // Running, finished or removed tasks ignore Start; the check is repeated inside the
            // lock because another thread may change the state in between.
            if (State == TransferState.进行中 || State == TransferState.完成 || State == TransferState.主动移除)
                return;

            lock (_thrLock)
            {
                if (State == TransferState.进行中 || State == TransferState.完成 || State == TransferState.主动移除)
                    return;

                // The thread is created only once per task and reused by later starts. It is named
                // after the direction and the node id, and runs Run as its callback with the
                // parameter 1000.
                if (_task == null)
                {
                    string threadName = "文件" 
                        + (this.TaskType == TransferTaskType.Down ? "下载" : "上传") 
                        + "_" + this.FileNode.Id;
                    _task = ThreadManager.Instance.CreateThread(threadName, 
                        ThreadTaskType.被动重复任务, 
                        ThreadPriority.Normal, 
                        1000, this.Run);
                }

                if (State == TransferState.失败)
                {
                    PauseInternal();
                }

                // The state becomes 进行中 only after the thread has been started, while still
                // holding the lock.
                _task.Start(null);
                this.State = TransferState.进行中;
            }

            LogInfo("Start {0}，云端标识：{1}，传输文件：{2}，临时文件：{3}", TaskType, FileNode.Id, FileNode.Path, TempFileName);
            // The event is raised outside the lock so that handlers calling back into the task
            // cannot block on _thrLock.
            CallEvent(this.OnStarted, this, EventArgs.Empty);
        }
        
        /// <summary>
        /// 重启动传输任务
        /// </summary>
        public void Restart()
        {
            // Stop puts the task into 停止, which Start accepts, so the pair begins a new run.
            Stop();
            Start();
        }

        /// <summary>
        /// 暂停文件传输
        /// </summary>
        public void Pause()
        {
            if (PauseInternal())
            {
                LogInfo("Pause {0}，云端标识：{1}，传输文件：{2}，临时文件：{3}", TaskType, FileNode.Id, FileNode.Path, TempFileName);
                CallEvent(this.OnPaused, this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Shared by Pause and Stop. It acts only for the 进行中 or 主动移除 states with an existing
        /// thread and returns whether it acted. Callers use that result to decide whether to log
        /// and raise OnPaused.
        /// </summary>
        private bool PauseInternal()
        {
            if ((this.State != TransferState.进行中 && State != TransferState.主动移除) || _task == null)
            {
                return false;
            }

            lock (_thrLock)
            {
                if ((this.State != TransferState.进行中 && State != TransferState.主动移除) || _task == null)
                {
                    return false;
                }

                // All three cancellation paths are signalled: the thread loop, the byte transfer
                // in progress, and the RunContext that RunInternal checks between phases.
                if (_task.Alive)
                {
                    _task.NotifyStop();

                    if (FileTransfer != null)
                        FileTransfer.CancelTransfer();

                    if (_runContext != null)
                        _runContext.Stop();
                }

                // Set even when the thread is no longer alive, so a task that finished its thread
                // still ends up paused.
                this.State = TransferState.暂停;
                return true;
            }
        }

        /// <summary>
        /// 停止文件传输
        /// </summary>
        public void Stop()
        {
            // Accepts only the 进行中, 暂停, 失败 and 主动移除 states; from a paused or failed state
            // PauseInternal does nothing and only the state changes.
            if (State != TransferState.进行中 && State != TransferState.暂停 && State != TransferState.失败 && State != TransferState.主动移除)
            {
                return;
            }

            lock (_thrLock)
            {
                if (State != TransferState.进行中 && State != TransferState.暂停 && State != TransferState.失败 && State != TransferState.主动移除)
                {
                    return;
                }

                // Cancels any running work before marking the task 停止.
                PauseInternal();
                this.State = TransferState.停止;
            }

            LogInfo("Stop {0}，云端标识：{1}，传输文件：{2}，临时文件：{3}", TaskType, FileNode.Id, FileNode.Path, TempFileName);
            CallEvent(this.OnStopped, this, EventArgs.Empty);
        }

        /// <summary>
        /// 重置文件传输状态
        /// </summary>
        public void Reset()
        {
            // Returns the task to 未开始 and clears the last error, without touching the thread or
            // the temporary file.
            if (this.State == TransferState.未开始)
            {
                return;
            }

            lock (_thrLock)
            {
                if (this.State == TransferState.未开始)
                {
                    return;
                }

                this.State = TransferState.未开始;
                this.Exception = null;
            }
        }

        #region callback
        /// <summary>
        /// Thread callback for one attempt. A fresh RunContext is created per attempt and kept in
        /// _runContext so PauseInternal can cancel it from another thread. Any exception ends in
        /// the failed state, unless the task was already marked removed.
        /// </summary>
        private void Run(object state)
        {
            try
            {
                using (_runContext = new RunContext())
                {
                    try
                    {
                        RunInternal(_runContext);
                        this.Exception = null;

                        // A run cut short by cancellation returns normally but must not be
                        // reported as complete, so only an uncancelled run sets 完成 and tells the
                        // thread to stop.
                        if (!_runContext.NeedStop)
                        {
                            this.State = TransferState.完成;
                            _task.NotifyStop();
                            LogInfo("Complete {0}，云端标识：{1}，传输文件：{2}，临时文件：{3}", TaskType, FileNode.Id, FileNode.Path, TempFileName);
                            CallEvent(this.OnComplete, this, EventArgs.Empty);
                        }
                    }
                    catch (AggregateException exception)
                    {
                        // Blocking waits wrap service errors in AggregateException, so the
                        // innermost exception is found and server response errors are classified.
                        var innerException = global::Utility.CommonFunction.FindMostInnerException(exception);
                        if (innerException is BIMException)
                        {
                            var code = ExceptionHelper.HandleResponseException(innerException as BIMException);
                            if (code != BIMResponseCode.Other)
                            {
                                // Any classified response code other than Other marks the task
                                // removed; the outer catch keeps that state instead of 失败, and
                                // Start then refuses to run it again.
                                this.State = TransferState.主动移除;
                            }

                            throw innerException;
                        }

                        throw exception;
                    }
                }
            }
            catch (Exception exception)
            {
                this.Exception = exception;
                this.LastFailTime = DateTime.Now;
                // A removed state set above survives; every other failure becomes 失败, with the
                // exception and time kept for the caller.
                this.State = State == TransferState.主动移除 ? TransferState.主动移除 : TransferState.失败;

                LogInfo("Fail {0}，云端标识：{1}，传输文件：{2}，临时文件：{3}，异常：{4}", TaskType, FileNode.Id, FileNode.Path, TempFileName, exception);
                CallEvent(this.OnFail, this, new FileTransferTaskFailEventArgs(this, exception));
            }
        }

        /// <summary>
        /// Raises the event only when a handler is subscribed.
        /// </summary>
        private void CallEvent<TEventArgs>(EventHandler<TEventArgs> handler, object sender, TEventArgs args)
            where TEventArgs : EventArgs
        {
            if (handler != null)
                handler(sender, args);
        }

        #endregion

        /// <summary>
        /// 业务逻辑。
        /// 子类实现：从云盘下载/上传数据到本地
        /// </summary>
        protected abstract void RunInternal(RunContext context);

        /// <summary>
        /// 回收资源
        /// </summary>
        public void Dispose()
        {
            // Cancels and disposes any transfer still held, then deletes the temporary file,
            // ignoring deletion errors, so disposal does not throw.
            if (FileTransfer != null)
            {
                FileTransfer.CancelTransfer();
                FileTransfer.Dispose();
            }

            if (FileSystem.FileExists(this.TempFileName))
            {
                try
                {
                    FileSystem.DeleteFile(this.TempFileName);
                }
                catch
                {
                    ;
                }
            }
        }

        #region log
        protected void LogInfo(string log, params object[] args)
        {
            // Each line is prefixed with the concrete type name and the instance hash code to tell
            // concurrent tasks apart. The prefixed string is then used as the format, so args fill
            // the placeholders of the message.
            Log.GetDefaultLog().InfoFormat(string.Format("[{0}][{1}]：{2}", GetType().Name, GetHashCode(), log), args);
        }

        protected void LogDebug(string log, params object[] args)
        {
            Log.GetDefaultLog().DebugFormat(string.Format("[{0}][{1}]：{2}", GetType().Name, GetHashCode(), log), args);
        }

        protected void LogWarn(string log, params object[] args)
        {
            Log.GetDefaultLog().WarnFormat(string.Format("[{0}][{1}]：{2}", GetType().Name, GetHashCode(), log), args);
        }

        protected void LogError(string log, params object[] args)
        {
            Log.GetDefaultLog().ErrorFormat(string.Format("[{0}][{1}]：{2}", GetType().Name, GetHashCode(), log), args);
        }

        protected void LogException(Exception exception, string log, params object[] args)
        {
            // The message is formatted here so the exception can be passed to the logger as a
            // separate argument.
            Log.GetDefaultLog().Error(string.Format("[{0}][{1}]：{2}", GetType().Name, GetHashCode(), string.Format(log, args)), exception);
        }
        #endregion

        /// <summary>
        /// 文件传输执行上下文
        /// </summary>
        protected class RunContext : IDisposable
        {
            /// <summary>
            /// Per-run cancellation state. Every member checks _isDisposed without the lock first,
            /// then again under it, so calls after disposal never touch the disposed
            /// CancellationTokenSource.
            /// </summary>
            private object _thrLock = new object();
            private CancellationTokenSource _cancelTokenSource = new CancellationTokenSource();
            private bool _isDisposed = false;

            public CancellationToken CancelToken
            {
                get
                {
                    // After disposal a default token is returned; it can never be cancelled.
                    if (_isDisposed)
                        return new CancellationToken();

                    lock (_thrLock)
                    {
                        if (_isDisposed)
                            return new CancellationToken();

                        return _cancelTokenSource.Token;
                    }
                }
            }

            public bool NeedStop
            {
                get
                {
                    // After disposal the run counts as stopped, so any check made once Run has
                    // left its using block stops further work.
                    if (_isDisposed)
                        return true;

                    lock (_thrLock)
                    {
                        if (_isDisposed)
                            return true;

                        return _cancelTokenSource.IsCancellationRequested;
                    }
                }
            }

            public void Stop()
            {
                if (_isDisposed)
                    return;

                lock (_thrLock)
                {
                    if (_isDisposed)
                        return;

                    // Cancels the source, so the next NeedStop check in RunInternal returns true.
                    _cancelTokenSource.Cancel();
                }
            }

            public void Dispose()
            {
                if (_isDisposed)
                    return;

                lock (_thrLock)
                {
                    if (_isDisposed)
                        return;

                    // Set before disposing the source, so members that later take the lock see the
                    // flag and leave the source alone; repeated Dispose calls do nothing.
                    _isDisposed = true;
                    _cancelTokenSource.Dispose();
                }
            }
        }
    }
}
