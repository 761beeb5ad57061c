/*
 * Runs a delegate on its own background thread, either once, repeatedly on a timed interval, or
 * repeatedly whenever woken, depending on the task type. Start creates the thread and a
 * ThreadContext that holds the stop flag, the pause and continue handshake, and the caller's
 * state. Run loops over RunOnce and ThreadContext.Pause until that context reports a stop. RunNow
 * and NotifyStop reach the worker through the context, and Abort stops and then aborts the thread.
 * Timing statistics are updated after each pass under a lock on the task itself, which the setters
 * and the Alive and NeedStop getters also take.
 */
namespace CysaLiaLib.ThreadMgr
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Threading;

    public class ThreadTask : IThreadTask
    {
        /// <summary>
        /// Wakes the public Pause; RunNow sets it only while _isWait is true, so a RunNow with no
        /// waiter leaves it unsignaled.
        /// </summary>
        public readonly AutoResetEvent _autoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Key into _events for the BeginRun handlers; only its identity matters, like _endRun.
        /// </summary>
        private object _beginRun = new object();
        private EventHandlerList _events = new EventHandlerList();
        private object _endRun = new object();
        private string _name = string.Empty;
        /// <summary>
        /// Milliseconds between passes of a 主动重复任务 task; zero or below makes the context pause wait
        /// until woken, as with the default of -1.
        /// </summary>
        private int _interval = -1;
        private ThreadPriority _priority = ThreadPriority.Normal;
        /// <summary>
        /// True only while the public Pause is between taking the lock and returning; RunNow checks
        /// it before setting _autoResetEvent.
        /// </summary>
        public bool _isWait;
        private DateTime _maxElapsedTime = DateTime.MinValue;
        private ThreadTaskType _taskType = ThreadTaskType.主动重复任务;
        /// <summary>
        /// Replaced on each fresh Start; null before the first Start, which NeedStop reports as a
        /// stop.
        /// </summary>
        private ThreadContext _threadContext;
        private Thread _thread;
        private Action<object> _taskAction;
        private IThreadManager _threadManager;
        private Exception _lastException;
        /// <summary>
        /// Statistics written by RunOnce under the task lock; the total and count restart when an
        /// addition would overflow.
        /// </summary>
        private long _lastElapsed;
        private long _maxElapsed;
        private long _totalElapsed;
        private long _count;

        internal ThreadTask(string name, ThreadTaskType taskType, int interval, Action<object> taskAction, IThreadManager threadManager) : this(name, taskType, interval, taskAction, ThreadPriority.Normal, threadManager)
        {
        }

        /// <summary>
        /// The delegate is checked after all fields are set, and a null delegate throws, so a
        /// constructed task always has one.
        /// </summary>
        internal ThreadTask(string name, ThreadTaskType taskType, int interval, Action<object> taskAction, ThreadPriority priority, IThreadManager threadManager)
        {
            this._name = name;
            this._taskType = taskType;
            this._interval = interval;
            this._taskAction = taskAction;
            this._priority = priority;
            this._threadManager = threadManager;
            this.IsWorking = false;
            if (this._taskAction == null)
            {
                throw new Exception("任务线程必须指定任务委托");
            }
        }

        /// <summary>
        /// Sets the stop flag first, so the loop and the context's Pause see a stop, then aborts
        /// the thread; it does nothing if the thread was never started or has ended.
        /// </summary>
        public void Abort()
        {
            bool lockTaken = false;
            try
            {
                // Entering with the lockTaken flag lets the finally block exit only a lock that
                // was actually taken; the same pattern is used throughout this class.
                Monitor.Enter(this, ref lockTaken);
                if ((this._thread != null) && this._thread.IsAlive)
                {
                    this.NotifyStop();
                    this._thread.Abort();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Forwards to the current context, which sets its stop flag and wakes a worker blocked in
        /// its Pause.
        /// </summary>
        public void NotifyStop()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                // When there is no context yet NeedStop reads true, so the context is never
                // dereferenced while null, and a repeated stop is skipped.
                if (!this.NeedStop)
                {
                    this._threadContext.NotifyStop();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// The handler chain is looked up by key on each raise, so handlers added after Start are
        /// still called; with none registered nothing is raised.
        /// </summary>
        private void OnBeginRun(object state)
        {
            EventHandler<RunEventArgs> handler = this.Events[this._beginRun] as EventHandler<RunEventArgs>;
            if (handler != null)
            {
                handler(this, new RunEventArgs(state));
            }
        }

        private void OnEndRun(object state)
        {
            EventHandler<RunEventArgs> handler = this.Events[this._endRun] as EventHandler<RunEventArgs>;
            if (handler != null)
            {
                handler(this, new RunEventArgs(state));
            }
        }

        /// <summary>
        /// Returns true at once when stopping. A non-positive interval waits until RunNow signals.
        /// The lock is released before the wait, so RunNow and other locked members can run.
        /// </summary>
        public bool Pause(int interval)
        {
            bool signaled;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (this.NeedStop)
                {
                    return true;
                }
                // If RunNow runs between the unlock below and WaitOne, the auto-reset event stays
                // set and the wait returns at once, so that wake-up is not lost.
                this._isWait = true;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this);
                }
            }
            if (interval > 0)
            {
                signaled = this._autoResetEvent.WaitOne(interval);
            }
            else
            {
                signaled = this._autoResetEvent.WaitOne();
            }
            this._isWait = false;
            // Returns false only when a positive interval ran out without RunNow setting the
            // event; this Pause uses the task's own event, not the context's, so the loop's pauses
            // in Run never go through it.
            return signaled;
        }

        /// <summary>
        /// Thread body that receives the context Start built: it raises BeginRun, then alternates
        /// RunOnce with a pause chosen by TaskType until the context asks to stop.
        /// </summary>
        private void Run(object state)
        {
            ThreadContext context = state as ThreadContext;
            try
            {
                try
                {
                    this.OnBeginRun(context.State);
                    while (!context.NeedStop)
                    {
                        this.IsWorking = true;
                        this.RunOnce(context.State);
                        this.IsWorking = false;
                        // 主动重复任务 waits Interval milliseconds or until woken between passes; 被动重复任务
                        // waits until RunNow or a stop; any other type runs one pass and leaves
                        // the loop.
                        if (this.TaskType == ThreadTaskType.主动重复任务)
                        {
                            context.Pause(this.Interval);
                        }
                        else
                        {
                            if (this.TaskType != ThreadTaskType.被动重复任务)
                            {
                                break;
                            }
                            context.Pause(-1);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // RunOnce already catches exceptions from the delegate, so this catches those
                    // from BeginRun handlers or the pause, and the loop ends.
                    this.LastException = exception;
                }
            }
            finally
            {
                try
                {
                    // The context is marked stopped before EndRun, so NeedStop reads true inside
                    // EndRun handlers and later NotifyStop calls do nothing; once this thread
                    // exits, Start builds a new one.
                    context.NotifyStop();
                    this.OnEndRun(context.State);
                }
                catch (Exception exception)
                {
                    this.LastException = exception;
                }
            }
        }

        /// <summary>
        /// Wakes both kinds of wait: the public Pause through _autoResetEvent and the loop's
        /// context pause through Continue. If the worker is in the middle of a pass, Continue
        /// leaves a pending flag, so the next context pause returns at once and another pass runs
        /// immediately.
        /// </summary>
        public void RunNow()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (this._isWait)
                {
                    this._autoResetEvent.Set();
                }
                if (!this.NeedStop)
                {
                    this._threadContext.Continue();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Times one call of the delegate; an exception from it is stored in LastException and the
        /// loop goes on.
        /// </summary>
        private void RunOnce(object state)
        {
            Stopwatch stopwatch = new Stopwatch();
            bool lockTaken = false;
            try
            {
                stopwatch.Start();
                this.TaskAction(state);
            }
            catch (Exception exception)
            {
                this.LastException = exception;
            }
            finally
            {
                stopwatch.Stop();
                try
                {
                    // Holding the task lock across all updates makes them one step; the property
                    // setters take the same lock again, which Monitor allows on the same thread.
                    Monitor.Enter(this, ref lockTaken);
                    this.LastElapsed = stopwatch.ElapsedMilliseconds;
                    // Adds to the total only while the sum cannot overflow, e.g. TotalElapsed 1000
                    // and LastElapsed 50 give 1050; otherwise the total restarts from this pass
                    // and Count is reset.
                    if (long.MaxValue - this.TotalElapsed > this.LastElapsed)
                    {
                        this.TotalElapsed += this.LastElapsed;
                    }
                    else
                    {
                        this.TotalElapsed = this.LastElapsed;
                        this.Count = 1L;
                    }
                    if (long.MaxValue - this.Count > 1L)
                    {
                        this.Count += 1L;
                    }
                    else
                    {
                        this.TotalElapsed = this.LastElapsed;
                        this.Count = 1L;
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(this);
                    }
                }
            }
        }

        /// <summary>
        /// Wakes a live thread through RunNow and ignores the state argument then; otherwise it
        /// builds a new background thread and a fresh context with the stop flag cleared and the
        /// given state.
        /// </summary>
        public void Start(object state = null)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (this.Alive)
                {
                    this.RunNow();
                }
                else
                {
                    this._thread = new Thread(new ParameterizedThreadStart(this.Run)) { IsBackground = true, Priority = this.Priority };
                    // The previous context, whose thread no longer counts as Alive, is disposed
                    // before the field is replaced.
                    this._threadContext?.Dispose();
                    this._threadContext = new ThreadContext(this._thread, false, state);
                    // The thread receives the context object itself, so Run keeps using its own
                    // context even if a later Start replaces the field.
                    this._thread.Start(this._threadContext);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Mean milliseconds per counted pass, rounded to two places, and 0 before any pass; e.g.
        /// TotalElapsed 1000 over Count 3 gives 333.33.
        /// </summary>
        public double AvgElapsed =>
            ((this.Count != 0L) ? (Math.Round((((double)this.TotalElapsed) * 1.0) / this.Count, 2)) : 0.0);

        /// <summary>
        /// True only for a started thread that is running with no abort or stop requested or done;
        /// a thread that has finished its loop reads false, so Start makes a new one.
        /// </summary>
        public bool Alive
        {
            get
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this, ref lockTaken);
                    return (this._thread != null) && (this._thread.IsAlive && (!this._thread.ThreadState.HasFlag(System.Threading.ThreadState.Aborted) && (!this._thread.ThreadState.HasFlag(System.Threading.ThreadState.AbortRequested) && (!this._thread.ThreadState.HasFlag(System.Threading.ThreadState.Stopped) && !this._thread.ThreadState.HasFlag(System.Threading.ThreadState.StopRequested)))));
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(this);
                    }
                }
            }
        }

        /// <summary>
        /// Number of timed passes, written only by RunOnce under the task lock.
        /// </summary>
        public long Count
        {
            get => 
                this._count;
            private set
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this, ref lockTaken);
                    this._count = value;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(this);
                    }
                }
            }
        }

        protected EventHandlerList Events =>
            this._events;

        public System.Exception LastException
        {
            get => 
                this._lastException;
            private set => 
                this._lastException = value;
        }

        public long LastElapsed
        {
            get => 
                this._lastElapsed;
            // Also records a new maximum and when it occurred, e.g. passes of 40, 90 and 60 ms
            // leave MaxElapsed at 90 with the time of the second pass.
            private set
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this, ref lockTaken);
                    this._lastElapsed = value;
                    if (value > this.MaxElapsed)
                    {
                        this.MaxElapsed = value;
                        this.MaxElapsedTime = DateTime.Now;
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(this);
                    }
                }
            }
        }

        public long MaxElapsed
        {
            get => 
                this._maxElapsed;
            private set
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this, ref lockTaken);
                    this._maxElapsed = value;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(this);
                    }
                }
            }
        }

        public DateTime MaxElapsedTime
        {
            get => 
                this._maxElapsedTime;
            private set
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this, ref lockTaken);
                    this._maxElapsedTime = value;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(this);
                    }
                }
            }
        }

        public long TotalElapsed
        {
            get => 
                this._totalElapsed;
            private set
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this, ref lockTaken);
                    this._totalElapsed = value;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(this);
                    }
                }
            }
        }

        public string Name =>
            this._name;

        /// <summary>
        /// True before the first Start because there is no context yet; afterwards it mirrors the
        /// current context's stop flag.
        /// </summary>
        public bool NeedStop
        {
            get
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this, ref lockTaken);
                    return ((this._threadContext != null) ? this._threadContext.NeedStop : true);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(this);
                    }
                }
            }
        }

        /// <summary>
        /// Handlers are stored in the EventHandlerList under _beginRun, so adding the same handler
        /// twice makes it run twice.
        /// </summary>
        public event EventHandler<RunEventArgs> BeginRun
        {
            add => 
                this.Events.AddHandler(this._beginRun, value);
            remove => 
                this.Events.RemoveHandler(this._beginRun, value);
        }

        public event EventHandler<RunEventArgs> EndRun
        {
            add => 
                this.Events.AddHandler(this._endRun, value);
            remove => 
                this.Events.RemoveHandler(this._endRun, value);
        }

        public int Interval
        {
            get => 
                this._interval;
            // Run reads Interval before each pause, so a change takes effect from the next pause,
            // not one already under way.
            set
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this, ref lockTaken);
                    this._interval = value;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(this);
                    }
                }
            }
        }

        /// <summary>
        /// True while a pass of the delegate is in progress on the worker thread.
        /// </summary>
        public bool IsWorking { get; private set; }

        public Thread Thread =>
            this._thread;

        public ThreadPriority Priority =>
            this._priority;

        public Action<object> TaskAction =>
            this._taskAction;

        public ThreadTaskType TaskType =>
            this._taskType;

        public IThreadManager ThreadManager =>
            this._threadManager;

        /// <summary>
        /// Per-start state shared by the worker and callers: the stop flag, the caller's state, and
        /// a continue and pause handshake guarded by a lock on the context. Continue and Pause pair
        /// up so that a wake-up sent while the worker is busy is kept for its next pause rather
        /// than dropped.
        /// </summary>
        private class ThreadContext : IDisposable
        {
            /// <summary>
            /// Wakes a worker blocked in Pause; Continue sets it only when _isPause is true.
            /// </summary>
            public readonly AutoResetEvent AutoResetEvent;
            public readonly Thread Thread;
            /// <summary>
            /// Its default is overwritten by the constructor, and Start passes false.
            /// </summary>
            private bool _needStop = true;
            /// <summary>
            /// True while the worker is in the wait or about to enter it.
            /// </summary>
            private bool _isPause;
            /// <summary>
            /// Pending wake-up: set by Continue and cleared by Pause.
            /// </summary>
            private bool _continue;
            public readonly object State;

            public ThreadContext(Thread thread, bool needStop, object state)
            {
                this.AutoResetEvent = new AutoResetEvent(false);
                this.Thread = thread;
                this._needStop = needStop;
                this.State = state;
            }

            /// <summary>
            /// The event is set outside the lock, after the flags are read under it.
            /// </summary>
            public void Continue()
            {
                bool isPause = false;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this, ref lockTaken);
                    this._continue = true;
                    isPause = this._isPause;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(this);
                    }
                }
                // When no pause is under way, the flag alone suffices, because the next Pause sees
                // it and returns without waiting.
                if (isPause)
                {
                    this.AutoResetEvent.Set();
                }
            }

            public void Dispose()
            {
                this.AutoResetEvent.Dispose();
            }

            /// <summary>
            /// Setting the flag before Continue means a woken worker, or one that is about to
            /// pause, sees the stop when its loop condition is checked.
            /// </summary>
            public void NotifyStop()
            {
                this.NeedStop = true;
                this.Continue();
            }

            public void Pause(int interval)
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this, ref lockTaken);
                    // A wake-up sent during the last pass makes this pause return at once; e.g.
                    // RunNow called while the delegate runs gives an immediate next pass.
                    if (this._continue)
                    {
                        this._continue = false;
                        return;
                    }
                    // _isPause is set before unlocking, so a Continue after this point also sets
                    // the event, and the auto-reset event holds that signal until the WaitOne
                    // below takes it.
                    this._isPause = true;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(this);
                    }
                }
                // A non-positive interval waits with no timeout; that is how 被动重复任务 tasks pause
                // and how an Interval of -1 behaves.
                if (interval <= 0)
                {
                    this.AutoResetEvent.WaitOne();
                }
                else
                {
                    this.AutoResetEvent.WaitOne(interval);
                }
                lock (this)
                {
                    // The wake-up is consumed here, so the next Pause waits again.
                    this._continue = false;
                    this._isPause = false;
                }
            }

            public bool NeedStop
            {
                get => 
                    this._needStop;
                private set => 
                    this._needStop = value;
            }
        }
    }
}
