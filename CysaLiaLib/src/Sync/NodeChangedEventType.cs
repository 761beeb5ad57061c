/*
 * Kinds of node change: addition, removal, path, operation code, sync status and lock.
 */
namespace CysaLiaLib.Sync
{
	public enum NodeChangedEventType
	{
		NodeAdded,
		NodeRemoved,
		NodePathChanged,
		NodeOperationCodeChanged,
		FileNodeSyncStatusChanged,
		FileNodeLockedChanged
	}
}
