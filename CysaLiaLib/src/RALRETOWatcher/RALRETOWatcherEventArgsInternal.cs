using CysaLiaLib.Entity;
using System.IO;

namespace CysaLiaLib.RALRETOWatcher
{
    /// <summary>
    /// Unknow is 0, so default(RALRETOInfoType) means no type is known.
    /// </summary>
    public enum RALRETOInfoType : int
    {
        Unknow = 0,
        File,
        Directory,
    }

    public interface IInternalWatcherEvent
    {
        WatcherChangeTypes ChangeType { get; }
        RALRETOInfo Info { get; }
    }

    public interface IInternalWatcherRenamedEvent : IInternalWatcherEvent
    {
        string OldFullName { get; }
    }
}
