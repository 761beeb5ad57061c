using System;

namespace CysaLiaLib.Sync
{
	/// <summary>
	/// This is a flags enum, so codes combine. For example Renamed | ConflictBeenNoticed = 2 | 128
	/// = 130. Test bits with a mask rather than ==.
	/// </summary>
	[Flags]
	public enum OperationCode
	{
		None = 0,

		/// <summary>
		/// 节点已创建
		/// </summary>
		Created = 1,

		/// <summary>
		/// 节点已重命名
		/// </summary>
		Renamed = 2,

		/// <summary>
		/// 节点已移动
		/// </summary>
		Moved = 4,

		/// <summary>
		/// 节点已删除
		/// </summary>
		Deleted = 8,

		/// <summary>
		/// 节点已打开
		/// </summary>
		Opened = 16,

		/// <summary>
		/// This is a separate bit from Modified, so both can be set at once.
		/// </summary>
		Modifying = 32,

		/// <summary>
		/// 节点已保存
		/// </summary>
		Modified = 64,

		/// <summary>
		/// 冲突已被提示(在上面五个操作的基础上表示是冲突操作）
		/// </summary>
		ConflictBeenNoticed = 128,

		/// <summary>
		/// 等待上传
		/// </summary>
		WaitUpload = 256,

		/// <summary>
		/// 冲突副本待上传
		/// </summary>
		ConflictSync = 512
	}
}
