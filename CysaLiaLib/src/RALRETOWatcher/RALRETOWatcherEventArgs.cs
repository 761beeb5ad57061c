/*
 * Generic base for watcher event args that keeps two copies of the event's info. InfoInternal
 * holds the object passed in, and Info holds a clone made once in the constructor. The class plus
 * ICloneable constraint is what allows the Clone call and the as-cast back to TInfo.
 */
using System;

namespace CysaLiaLib.RALRETOWatcher
{
    /// <summary>
    /// NEFS中所有文件系统类型数据一些文件系统事件的参数，本地文件系统的参数，类似于System.IO.FileSystemEventArgs
    /// </summary>
    public abstract class RALRETOWatcherEventArgs<TInfo> : EventArgs where TInfo : class, ICloneable
    {
        /// <summary>
        /// 事件类型
        /// </summary>
        public virtual WatcherEventType EventType { get; private set; }

        /// <summary>
        /// 事件的相关信息
        /// <para>注1：事件已将信息的副本赋值给了该属性</para>
        /// <para>注2：事件内部处理事件时将直接使用信息（非副本）</para>
        /// </summary>
        public virtual TInfo Info { get; private set; }

        protected internal TInfo InfoInternal { get; private set; }

        public RALRETOWatcherEventArgs(TInfo info, WatcherEventType eventType)
        {
            InfoInternal = info;
            // If Clone returns an object that is not a TInfo, the as-cast leaves Info null. A null
            // info throws here.
            Info = info.Clone() as TInfo;
            EventType = eventType;
        }

        public override string ToString()
        {
            return string.Format("事件类型：{0}，事件信息：{1}", EventType, Info);
        }
    }

    public abstract class RALRETOLocalWatcherEventArgs : RALRETOWatcherEventArgs<RALRETOInfo>
    {
        public RALRETOLocalWatcherEventArgs(RALRETOInfo info, WatcherEventType eventType)
            : base(info, eventType)
        { }
    }
}
