/*
 * Defines directory event args that carry a directory's state before and after a change. The new
 * state goes to the base class, and the old state is kept here in two forms. The protected
 * internal property holds the caller's original object, and the public property holds a clone made
 * at construction. The three subclasses differ only in the WatcherEventType they fix: renamed,
 * moved or property changed. The constructor is protected, so instances come only from those
 * subclasses.
 */
namespace CysaLiaLib.RALRETOWatcher
{
    public class RALRETOLocalWatcherDirectoryChangedEventArgs : RALRETOLocalWatcherDirectoryEventArgs
    {
        /// <summary>
        /// 变化之前的目录信息
        /// </summary>
        public RALRETODirectoryInfo OldDirectoryInfo { get; private set; }

        protected internal RALRETODirectoryInfo OldDirectoryInfoInternal { get; private set; }

        /// <summary>
        /// 变化之后的目录信息
        /// </summary>
        public RALRETODirectoryInfo NewDirectoryInfo
        {
            // Reads the base's Info with an as-cast, so it yields null rather than throwing if
            // that info is not a directory info.
            get { return Info as RALRETODirectoryInfo; }
        }
        protected internal RALRETODirectoryInfo NewDirectoryInfoInternal
        {
            get { return InfoInternal as RALRETODirectoryInfo; }
        }

        protected RALRETOLocalWatcherDirectoryChangedEventArgs(RALRETODirectoryInfo oldDirectoryInfo, RALRETODirectoryInfo newDirectoryInfo,
            WatcherEventType eventType) : base(newDirectoryInfo, eventType)
        {
            // The original reference is kept for internal handling, while the clone below is what
            // public handlers see. Changes handlers make to OldDirectoryInfo therefore do not
            // reach the stored original.
            OldDirectoryInfoInternal = oldDirectoryInfo;
            // Clone is called on the argument, so a null oldDirectoryInfo throws here.
            OldDirectoryInfo = oldDirectoryInfo.Clone() as RALRETODirectoryInfo;
        }

        public override string ToString()
        {
            // Prints the public clones, not the internal originals.
            return string.Format("事件类型：{0}，事件信息1：{1}，事件信息1：{2}", EventType, OldDirectoryInfo, NewDirectoryInfo);
        }
    }

    public class RALRETOLocalWatcherDirectoryRenamedEventArgs : RALRETOLocalWatcherDirectoryChangedEventArgs
    {
        public RALRETOLocalWatcherDirectoryRenamedEventArgs(RALRETODirectoryInfo oldDirectoryInfo, RALRETODirectoryInfo newDirectoryInfo)
			: base(oldDirectoryInfo, newDirectoryInfo, WatcherEventType.DirectoryRenamed)
		{ }
	}

    public class RALRETOLocalWatcherDirectoryMovedEventArgs : RALRETOLocalWatcherDirectoryChangedEventArgs
    {
        public RALRETOLocalWatcherDirectoryMovedEventArgs(RALRETODirectoryInfo oldDirectoryInfo, RALRETODirectoryInfo newDirectoryInfo)
			: base(oldDirectoryInfo, newDirectoryInfo, WatcherEventType.DirectoryMoved)
		{ }
	}

    public class RALRETOLocalWatcherDirectoryPropertyChengedEventArgs : RALRETOLocalWatcherDirectoryChangedEventArgs
	{
        public RALRETOLocalWatcherDirectoryPropertyChengedEventArgs(RALRETODirectoryInfo oldDirectoryInfo, RALRETODirectoryInfo newDirectoryInfo)
			: base(oldDirectoryInfo, newDirectoryInfo, WatcherEventType.DirectoryPropertyChanged)
		{ }
	}
}
