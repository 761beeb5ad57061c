/*
 * Kinds of watcher event for files and folders, with UnKnow at zero.
 */
namespace CysaLiaLib.Sync
{
	public enum WatcherEventType
	{
		UnKnow,
		FileCreated,
		FileRenamed,
		FileMoved,
		FileDeleted,
		FileChanging,
		FileChanged,
		FolderCreated,
		FolderRenamed,
		FolderMoved,
		FolderDeleted
	}
}
