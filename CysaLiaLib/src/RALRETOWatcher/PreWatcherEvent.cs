/*
 * Pairs a raw FileSystemEventArgs with the moment it was seen. The public constructor stamps
 * DateTime.Now, while subclasses can pass their own time through the protected constructor.
 * ToString turns both into one log line, and for a rename it adds the old path.
 */
using System;
using System.IO;

namespace CysaLiaLib.RALRETOWatcher
{
    /// <summary>
    /// 事件包含一些基本的信息，不包含内容
    /// </summary>
    public class PreWatcherEvent
    {
        /// <summary>
        /// 文件系统原始事件信息
        /// </summary>
        public FileSystemEventArgs Args { get; protected internal set; }
        /// <summary>
        /// 事件发生的时间
        /// </summary>
        public DateTime Time { get; private set; }

        public PreWatcherEvent(FileSystemEventArgs args)
            : this(args, DateTime.Now)
        { }

        protected PreWatcherEvent(FileSystemEventArgs args, DateTime eventTime)
        {
            Args = args;
            Time = eventTime;
        }

        public override string ToString()
        {
            // Renamed events are cast to RenamedEventArgs to reach OldFullPath. The time is
            // printed as 14 date-time digits, a dot and three millisecond digits.
            if (Args.ChangeType == WatcherChangeTypes.Renamed)
            {
                return string.Format("Time：{0}，Type：{1}，Args：{2}，Old：{3}，New：{4}", Time.ToString("yyyyMMddHHmmss.fff"),
                    GetType().Name, Args.ChangeType, (Args as RenamedEventArgs).OldFullPath, Args.FullPath);
            }

            return string.Format("Time：{0}，Type：{1}，Args：{2}，{3}", Time.ToString("yyyyMMddHHmmss.fff"), GetType().Name, Args.ChangeType,
                Args.FullPath);
        }
    }
}
