/*
 * Thread task kinds: temporary, actively repeating (alias TIMER) and passively repeating.
 */
namespace CysaLiaLib.ThreadMgr
{
	public enum ThreadTaskType
	{
		临时任务,
		主动重复任务,
		TIMER = 主动重复任务,
		被动重复任务
	}
}
