/*
 * Contract for a registry of named thread tasks. It creates a task from an action, with an
 * optional task type, priority and interval. It lists all or only alive tasks, and finds one by
 * name.
 */
namespace CysaLiaLib.ThreadMgr
{
	public interface IThreadManager
	{
		IThreadTask[] AllThreads
		{
			get;
		}
		IThreadTask[] AliveThreads
		{
			get;
		}

		IThreadTask CreateThread(string name, System.Action<object> taskAction);

		IThreadTask CreateThread(string name, ThreadTaskType taskType, int interval, System.Action<object> taskAction);

		IThreadTask CreateThread(string name, ThreadTaskType taskType, System.Threading.ThreadPriority priority, int interval, System.Action<object> taskAction);

		IThreadTask GetThread(string name);
	}
}
