/*
 * Defines file event args that carry a file's state before and after a change. The new state goes
 * to the base class, and the old state is kept twice here. The protected internal property keeps
 * the caller's object, and the public property keeps a clone taken at construction. Only this base
 * class has a public constructor, which marks the event as FileChanged. The changing, renamed,
 * moved and property-changed subclasses each fix their own WatcherEventType through the protected
 * constructor.
 */
namespace CysaLiaLib.RALRETOWatcher
{
    public class RALRETOLocalWatcherFileChangedEventArgs : RALRETOLocalWatcherFileEventArgs
    {
        /// <summary>
        /// 变化之前的文件信息
        /// </summary>
        public RALRETOFileInfo OldFileInfo { get; private set; }

        protected internal RALRETOFileInfo OldFileInfoInternal { get; private set; }

        /// <summary>
        /// 变化之后的文件信息
        /// </summary>
        public RALRETOFileInfo NewFileInfo
        {
            // The base's Info is as-cast, so a non-file info yields null here instead of an
            // exception.
            get { return Info as RALRETOFileInfo; }
        }
        protected internal RALRETOFileInfo NewFileInfoInternal
        {
            get { return InfoInternal as RALRETOFileInfo; }
        }

        /// <summary>
        /// Callers that build this class directly always get WatcherEventType.FileChanged; other
        /// types require a subclass.
        /// </summary>
        public RALRETOLocalWatcherFileChangedEventArgs(RALRETOFileInfo oldFileInfo, RALRETOFileInfo newFileInfo)
            :this(oldFileInfo, newFileInfo, WatcherEventType.FileChanged)
        { }

        protected RALRETOLocalWatcherFileChangedEventArgs(RALRETOFileInfo oldFileInfo, RALRETOFileInfo newFileInfo,
            WatcherEventType eventType) : base(newFileInfo, eventType)
		{
            // The original is kept for internal processing, while the clone on the next line is
            // exposed publicly. Edits through OldFileInfo never touch OldFileInfoInternal.
            OldFileInfoInternal = oldFileInfo;
            // A null oldFileInfo throws at this Clone call.
            OldFileInfo = oldFileInfo.Clone() as RALRETOFileInfo;
		}

        public override string ToString()
        {
            return string.Format("事件类型：{0}，事件信息1：{1}，事件信息1：{2}", EventType, OldFileInfo, NewFileInfo);
        }
    }

    public class RALRETOLocalWatcherFileChangingEventArgs : RALRETOLocalWatcherFileChangedEventArgs
    {
        public RALRETOLocalWatcherFileChangingEventArgs(RALRETOFileInfo oldFileInfo, RALRETOFileInfo newFileInfo)
            :base(oldFileInfo, newFileInfo, WatcherEventType.FileChanging)
        { }
    }

    public class RALRETOLocalWatcherFileRenamedEventArgs : RALRETOLocalWatcherFileChangedEventArgs
	{
        public RALRETOLocalWatcherFileRenamedEventArgs(RALRETOFileInfo oldFileInfo, RALRETOFileInfo newFileInfo)
			:base(oldFileInfo, newFileInfo, WatcherEventType.FileRenamed)
		{ }
	}

    public class RALRETOLocalWatcherFileMovedEventArgs : RALRETOLocalWatcherFileChangedEventArgs
	{
        public RALRETOLocalWatcherFileMovedEventArgs(RALRETOFileInfo oldFileInfo, RALRETOFileInfo newFileInfo)
			:base(oldFileInfo, newFileInfo, WatcherEventType.FileMoved)
		{ }
	}

    public class RALRETOLocalWatcherFilePropertyChengedEventArgs : RALRETOLocalWatcherFileChangedEventArgs
    {
        public RALRETOLocalWatcherFilePropertyChengedEventArgs(RALRETOFileInfo oldFileInfo, RALRETOFileInfo newFileInfo)
			:base(oldFileInfo, newFileInfo, WatcherEventType.FilePropertyChanged)
		{ }
	}
}
