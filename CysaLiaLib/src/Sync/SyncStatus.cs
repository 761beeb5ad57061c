using System;

namespace CysaLiaLib.Sync
{
	[Flags]
	public enum SyncStatus
	{
		FinishSync = 0,
		Sync = FinishSync,
		ToUpload = 1,
		ToDownload = 2
	}
}
