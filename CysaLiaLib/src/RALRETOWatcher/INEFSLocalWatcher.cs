/*
 * Declares two watcher contracts over the INEFSWatcher start and stop base. The local watcher
 * raises file and directory events and watch-path change notices. It also has methods that create,
 * time-stamp, rename, move, copy and delete files and directories, plus AddPreEvent and AddEvent
 * to feed events in. The cloud watcher raises the same file and directory events and has no other
 * members of its own.
 */
using System;

namespace CysaLiaLib.RALRETOWatcher
{
    public interface INEFSLocalWatcher : INEFSWatcher,IDisposable
    {
        /// <summary>
        /// WatchPathChanging carries WathcPathChanging args while WatchPathChanged carries plain
        /// EventArgs, so only the notice before the change has extra data.
        /// </summary>
        event EventHandler<EventArgs> WatchPathChanged;
        event EventHandler<WathcPathChanging> WatchPathChanging;
        /// <summary>
        /// Created and deleted events share one argument type for files and one for directories.
        /// Renamed, moved and property-changed events each have their own type, and only files have
        /// the Changing and Changed pair.
        /// </summary>
        event EventHandler<RALRETOLocalWatcherFileEventArgs> FileCreated;
        event EventHandler<RALRETOLocalWatcherFileRenamedEventArgs> FileRenamed;
        event EventHandler<RALRETOLocalWatcherFileEventArgs> FileDeleted;
        event EventHandler<RALRETOLocalWatcherFileMovedEventArgs> FileMoved;
        event EventHandler<RALRETOLocalWatcherFileChangingEventArgs> FileChanging;
        event EventHandler<RALRETOLocalWatcherFileChangedEventArgs> FileChanged;
        event EventHandler<RALRETOLocalWatcherFilePropertyChengedEventArgs> FilePropertyChanged;
        event EventHandler<RALRETOLocalWatcherDirectoryEventArgs> DirectoryCreated;
        event EventHandler<RALRETOLocalWatcherDirectoryRenamedEventArgs> DirectoryRenamed;
        event EventHandler<RALRETOLocalWatcherDirectoryMovedEventArgs> DirectoryMoved;
        event EventHandler<RALRETOLocalWatcherDirectoryEventArgs> DirectoryDeleted;
        event EventHandler<RALRETOLocalWatcherDirectoryPropertyChengedEventArgs> DirectoryPropertyChanged;

        void Rename(string newName);
        void AddPreEvent(PreWatcherEvent preEvent);
        void AddEvent(WatcherEvent wEvent);
        void DirectoryCreate(string fullName, DateTime creationTimeUtc, DateTime lastWriteTimeUtc);
        void DirectoryTimeUpdate(string fullName, DateTime creationTimeUtc, DateTime lastWriteTimeUtc);
        void DirectoryDelete(string fullName);
        void DirectoryRename(string fullName, string newName);
        void DirectoryMove(string sourceFullName, string destFullName);
        /// <summary>
        /// Returns an IInternalFileWriter, which is IDisposable; the caller owns it and disposes it
        /// once writing is done.
        /// </summary>
        IInternalFileWriter FileCreate(string fullName);
        /// <summary>
        /// Returns a bool, where DirectoryTimeUpdate returns nothing.
        /// </summary>
        bool FileTimeUpdate(string fullName, DateTime creationTimeUtc, DateTime lastWriteTimeUtc);
        void FileReadOnly(string fullName, bool readOnly);
        void FileDelete(string fullName);
        void FileRename(string fullName, string newName);
        /// <summary>
        /// The copy takes creation and write times and an overwrite flag; FileMove takes only
        /// source and destination.
        /// </summary>
        void FileCopy(string sourceFullName, string destFullName, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, bool overwrite);
        void FileMove(string sourceFullName, string destFullName);
        void WatcherModified(string fullName);
    }
    /// <summary>
    /// The cloud watcher reuses the RALRETOLocalWatcher argument types, so a handler written for a
    /// local event has the right signature here too.
    /// </summary>
    public interface INEFSCloudWatcher:INEFSWatcher,IDisposable
    {
        event EventHandler<RALRETOLocalWatcherFileEventArgs> FileCreated;
        event EventHandler<RALRETOLocalWatcherFileRenamedEventArgs> FileRenamed;
        event EventHandler<RALRETOLocalWatcherFileEventArgs> FileDeleted;
        event EventHandler<RALRETOLocalWatcherFileMovedEventArgs> FileMoved;
        event EventHandler<RALRETOLocalWatcherFileChangingEventArgs> FileChanging;
        event EventHandler<RALRETOLocalWatcherFileChangedEventArgs> FileChanged;
        event EventHandler<RALRETOLocalWatcherFilePropertyChengedEventArgs> FilePropertyChanged;
        event EventHandler<RALRETOLocalWatcherDirectoryEventArgs> DirectoryCreated;
        event EventHandler<RALRETOLocalWatcherDirectoryRenamedEventArgs> DirectoryRenamed;
        event EventHandler<RALRETOLocalWatcherDirectoryMovedEventArgs> DirectoryMoved;
        event EventHandler<RALRETOLocalWatcherDirectoryEventArgs> DirectoryDeleted;
        event EventHandler<RALRETOLocalWatcherDirectoryPropertyChengedEventArgs> DirectoryPropertyChanged;
    }
}
