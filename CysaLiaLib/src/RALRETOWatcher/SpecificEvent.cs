/*
 * Adapts changes described by a RALRETOInfo into System.IO FileSystemEventArgs shapes that also
 * implement the internal event interfaces. Paths are split with the Visual Basic FileSystem
 * helpers into a parent directory and a name. A rename uses RenamedEventArgs. A move is marked by
 * the combined Created|Deleted flag and also carries the old full path. The general type rejects
 * both of those change types, so each kind of change has exactly one class.
 */
using Microsoft.VisualBasic.FileIO;
using System.IO;

namespace CysaLiaLib.RALRETOWatcher
{
    public class RALRETORenamedEventArgs : RenamedEventArgs, IInternalWatcherRenamedEvent, IInternalWatcherEvent
    {
        public RALRETOInfo Info { get; private set; }

        public string OldFullName { get; private set; }

        /// <summary>
        /// Only the last segment of oldFullName is passed to the base. RenamedEventArgs therefore
        /// builds its old path inside the new parent directory, and the real old location survives
        /// only in OldFullName.
        /// </summary>
        public RALRETORenamedEventArgs(RALRETOInfo info, string oldFullName)
           : base(WatcherChangeTypes.Renamed, FileSystem.GetParentPath(info.FullName), info.Name,
               FileSystem.GetName(oldFullName))
        {
            Info = info;

            OldFullName = oldFullName;
        }

        /// <summary>
        /// Explicit interface member that returns the ChangeType inherited from the base class.
        /// </summary>
        WatcherChangeTypes IInternalWatcherEvent.ChangeType
        {
            get { return this.ChangeType; }
        }
    }

    public class RALRETOMovedEventArgs : FileSystemEventArgs, IInternalWatcherRenamedEvent, IInternalWatcherEvent
    {
        public new WatcherChangeTypes ChangeType
        {
            get { return base.ChangeType; }
        }

        public RALRETOInfo Info { get; private set; }

        public string OldFullName { get; private set; }

        /// <summary>
        /// Created|Deleted is not a real file system event. It is the marker that
        /// InternalWatcherEvent.ToString tests for when it detects a move.
        /// </summary>
        public RALRETOMovedEventArgs(RALRETOInfo info, string oldFullName)
            : base(WatcherChangeTypes.Created | WatcherChangeTypes.Deleted, FileSystem.GetParentPath(info.FullName), info.Name)
        {
            Info = info;

            OldFullName = oldFullName;
        }
    }

    public class RALRETOFileSystemEventArgs : FileSystemEventArgs, IInternalWatcherEvent
    {
        public new WatcherChangeTypes ChangeType
        {
            get { return base.ChangeType; }
        }

        public RALRETOInfo Info { get; private set; }

        public RALRETOFileSystemEventArgs(WatcherChangeTypes changeType, RALRETOInfo info)
            : base(changeType, FileSystem.GetParentPath(info.FullName), info.Name)
        {
            // This check runs after the base constructor, so an info whose FullName cannot be
            // split fails before this argument check is reached.
            if (changeType == WatcherChangeTypes.Renamed || changeType == (WatcherChangeTypes.Created | WatcherChangeTypes.Deleted))
            {
                throw new System.ArgumentException("不支持改名或移动", "changeType");
            }

            Info = info;
        }
    }
}
