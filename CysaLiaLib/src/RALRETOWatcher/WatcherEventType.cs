/*
 * Numbers watcher event kinds from FileCreated at 1 to DirectoryMoved at 12, so 0 names no kind.
 */
using CysaLiaLib.Entity;

namespace CysaLiaLib.RALRETOWatcher
{
    public enum WatcherEventType
    {
        FileCreated = 1,
        FileRenamed,
        FileDeleted,
        FileChanging,
        FileChanged,
        FilePropertyChanged,
        FileMoved,
        DirectoryCreated,
        DirectoryRenamed,
        DirectoryDeleted,
        DirectoryPropertyChanged,
        DirectoryMoved,
    }
}
