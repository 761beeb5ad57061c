/*
 * Sync error codes; only DiskFull is defined, with value zero.
 */
namespace CysaLiaLib.Sync
{
	public enum SyncError
	{
		DiskFull = 0
	}
}
