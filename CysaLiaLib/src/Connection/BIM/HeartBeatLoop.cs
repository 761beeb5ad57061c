/*
 * Runs a periodic heartbeat through a single shared instance, tracks an online status, and calls
 * Logout or Login on NimHelper when that status flips. The static Run, Stop, IsRunning and
 * LastStatus members all go through the lazily created instance. Run sets the status to Connecting
 * and fires a timer at once, then every minute. Each tick blocks on the session's HeartBeat task
 * and turns its result into OnLine or Dropped. Stop disables the timer and writes Stopped while
 * holding a lock on the timer. Each tick takes the same lock when it writes its outcome, so a stop
 * during a request is not overwritten.
 */
using System;
using System.Threading;
using CysaLiaLib.Utility;

namespace CysaLiaLib.Connection.BIM
{
    public sealed class HeartBeatLoop
    {
        private static HeartBeatLoop instance = null;
        private static readonly object locker = new object();

        /// <summary>
        /// Timer period in milliseconds: 60 * 1000 = 60,000, so one tick per minute.
        /// </summary>
        private const int period = 60 * 1000;

        public enum HeartBeatStatus
        {
            Stopped = 0,
            OnLine = 1,
            Dropped = 2,
            Connecting = 3
        };

        #region --- public static ---

        public static void Run()
        {
            Instance.start();
        }

        public static bool IsRunning()
        {
            return Instance.status != HeartBeatStatus.Stopped;
        }

        public static void Stop()
        {
            Instance.stop();
        }

        #endregion

        private HeartBeatStatus _status;

        #region --- public attributes ---

        public static HeartBeatStatus LastStatus
        {
            get { return Instance.status; }
        }

        #endregion

        private Timer timer;
        private readonly IBIMSession session;

        #region --- singleton ---

        /// <summary>
        /// Creating the instance under the static lock means concurrent first callers share one
        /// instance, and with it one timer and one session.
        /// </summary>
        private static HeartBeatLoop Instance
        {
            get
            {
                lock (locker)
                {
                    if (instance == null)
                    {
                        instance = new HeartBeatLoop();
                    }
                    return instance;
                }
            }
        }

        private HeartBeatLoop()
        {
            // A due time of Timeout.Infinite keeps the timer idle until start calls Change.
            timer = new Timer(sendRequest, null, Timeout.Infinite, period);
            session = new BIMSession();
        }

        #endregion

        #region --- main logic ---

        private void sendRequest(object sender)
        {
            if (status == HeartBeatStatus.Stopped)
            {
                return;
            }
            // The value from before this tick decides the logout or login below. The first tick
            // starts from Connecting, so neither call is made, even if that heartbeat fails.
            HeartBeatStatus previous = status;
            try
            {
                status = HeartBeatStatus.Connecting;
                var task = session.HeartBeat();
                task.Wait();
                // A stop while the request was waiting keeps its Stopped status.
                lock (timer)
                {
                    if (status != HeartBeatStatus.Stopped)
                        status = task.Result
                            ? HeartBeatStatus.OnLine
                            : HeartBeatStatus.Dropped;
                }
            }
            catch (Exception e)
            {
                // A failed task surfaces here from Wait, so a faulted heartbeat counts as Dropped
                // unless a stop already won.
                lock (timer)
                {
                    if (status != HeartBeatStatus.Stopped)
                        status = HeartBeatStatus.Dropped;
                }

                Log.GetDefaultLog().Error(e);
            }

            // The connection state the IM link reported: lost and back again.
            if (previous == HeartBeatStatus.OnLine && status == HeartBeatStatus.Dropped)
                NimHelper.Instance.Logout();
            else if (previous == HeartBeatStatus.Dropped && status == HeartBeatStatus.OnLine)
                NimHelper.Instance.Login(GlobalResources.CurrentUser == null ? "" : GlobalResources.CurrentUser.user_id);
        }

        #endregion

        private HeartBeatStatus status
        {
            set
            {
                _status = value;
                Log.GetDefaultLog().DebugFormat("心跳状态更新：{0}", _status);
            }
            get { return _status; }
        }

        private void start()
        {
            // This is set before the timer fires so that the first callback passes the Stopped
            // check.
            status = HeartBeatStatus.Connecting;
            timer.Change(0, period);
        }

        private void stop()
        {
            // The timer is disabled first, then Stopped is written under the same lock the
            // callback uses.
            timer.Change(Timeout.Infinite, period);
            lock (timer)
            {
                status = HeartBeatStatus.Stopped;
            }
        }
    }
}
