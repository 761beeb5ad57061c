/*
 * Contract for a named managed thread that runs an action, once or repeatedly at an interval. It
 * tracks timing statistics: last, maximum and average elapsed time, the time of the maximum, and a
 * run count. It keeps the last exception and raises BeginRun and EndRun events. It can be started,
 * paused, run at once, asked to stop or aborted.
 */
using System;
using System.Threading;

namespace CysaLiaLib.ThreadMgr
{
	public interface IThreadTask
	{
		string Name
		{
			get;
		}
		ThreadTaskType TaskType
		{
			get;
		}
		int Interval
		{
			get;
			set;
		}
		bool NeedStop
		{
			get;
		}
		bool Alive
		{
			get;
		}
		bool IsWorking
		{
			get;
		}
		Thread Thread
		{
			get;
		}
		ThreadPriority Priority
		{
			get;
		}
		Action<object> TaskAction
		{
			get;
		}
		IThreadManager ThreadManager
		{
			get;
		}
		Exception LastException
		{
			get;
		}
		long LastElapsed
		{
			get;
		}
		DateTime MaxElapsedTime
		{
			get;
		}
		long MaxElapsed
		{
			get;
		}
		long Count
		{
			get;
		}
		double AvgElapsed
		{
			get;
		}

		event EventHandler<RunEventArgs> BeginRun;

		event EventHandler<RunEventArgs> EndRun;

		void Start(object state = null);

		void NotifyStop();

		void Abort();

		bool Pause(int interval);

		void RunNow();
	}
}
