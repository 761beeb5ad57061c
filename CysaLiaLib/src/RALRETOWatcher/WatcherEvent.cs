/*
 * WatcherEvent adds a RALRETOInfo to the timestamped PreWatcherEvent. ChangeInfo lets an event
 * that started with an unknown info be resolved once to a concrete one. ChangedEvent builds a
 * Changed event for a file, taking the directory and name from the file info and stamping it with
 * the current time. InternalWatcherEvent only accepts args that implement IInternalWatcherEvent
 * and takes its Info from them. Its ToString labels the event as internal and adds the old full
 * name for moves and renames. WathcPathChanging simply carries an old path and a new path.
 */
using System;
using System.IO;

namespace CysaLiaLib.RALRETOWatcher
{
    /// <summary>
    /// 事件包含一些基本的信息，不包含内容
    /// </summary>
    public class WatcherEvent : PreWatcherEvent
    {
        /// <summary>
        /// 事件相关的文件系统信息
        /// </summary>
        public RALRETOInfo Info { get; private set; }

        public WatcherEvent(FileSystemEventArgs args, RALRETOInfo info, DateTime eventTime)
            : base(args, eventTime)
        {
            Info = info;
        }

        public void ChangeInfo(RALRETOInfo info)
        {
            // Info is replaced only while it is still an RALRETOUnknowInfo and the new value is a
            // non-null, concrete info; once concrete it never changes again.
            if (Info != null && Info is RALRETOUnknowInfo && info != null && !(info is RALRETOUnknowInfo))
            {
                Info = info;
            }
        }
        
        /// <summary>
        /// Info is dereferenced here, so an event built with a null info throws when it is
        /// formatted.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}，{1}，Info：{2}",
                Info.InfoType, base.ToString(), Info.ToString());
        }
    }

    /// <summary>
    /// 修改状态事件
    /// </summary>
    public class ChangedEvent : WatcherEvent
    {
        /// <summary>
        /// The FileSystemEventArgs is built from info.DirectoryName and info.Name, so info must not
        /// be null.
        /// </summary>
        public ChangedEvent(RALRETOFileInfo info)
            : base(new FileSystemEventArgs(WatcherChangeTypes.Changed, info.DirectoryName, info.Name), info, DateTime.Now) { }
    }

    /// <summary>
    /// 包含了内部操作带来的文件变化
    /// </summary>
    public class InternalWatcherEvent : WatcherEvent
    {
        /// <summary>
        /// 内部变动事件信息
        /// </summary>
        public IInternalWatcherEvent EventArgs { get; private set; }

        public InternalWatcherEvent(FileSystemEventArgs args)
            : base(args, args is IInternalWatcherEvent ? (args as IInternalWatcherEvent).Info : null, DateTime.Now)
        {
            // The base constructor has already run by this point, so a wrong-type argument is
            // reported after the object was partly built.
            if (!(args is IInternalWatcherEvent))
            {
                throw new ArgumentException("必须是实现TInternalWatcherEvent接口的事件参数类型", "args");
            }

            EventArgs = args as IInternalWatcherEvent;
        }

        public override string ToString()
        {
            // Created|Deleted is the combined flag that RALRETOMovedEventArgs uses to mark a move,
            // which also carries the old full name.
            if (EventArgs.ChangeType == (WatcherChangeTypes.Created | WatcherChangeTypes.Deleted))
            {
                return string.Format("{0}，{1}，Info：{2}，OldFullName：{3}", "内部", base.ToString(), EventArgs.Info.ToString(),
                    (EventArgs as IInternalWatcherRenamedEvent).OldFullName);
            }

            // Renamed events take the same formatting path as moves; both cast EventArgs to
            // IInternalWatcherRenamedEvent for the old name.
            if (EventArgs.ChangeType == WatcherChangeTypes.Renamed)
            {
                return string.Format("{0}，{1}，Info：{2}，OldFullName：{3}", "内部", base.ToString(), EventArgs.Info.ToString(),
                    (EventArgs as IInternalWatcherRenamedEvent).OldFullName);
            }

            // Any other change type is printed without an old name.
            return string.Format("{0}，{1}，Info：{2}", "内部", base.ToString(), EventArgs.Info.ToString());
        }
    }

    public class WathcPathChanging : EventArgs
    {
        public string OldPath { get; private set; }

        public string NewPath { get; private set; }

        public WathcPathChanging(string oldPath, string newPath)
        {
            OldPath = oldPath;
            NewPath = newPath;
        }
    }
}
