/*
 * Local watcher event typed over local nodes and tree, tagged with a WatcherEventType.
 */
using CysaLiaLib.RALRETOWatcher;

namespace CysaLiaLib.Sync
{
    internal interface INEFSLocalWatcherEvent : INEFSWatcherEvent<INEFSLocalNode, INEFSLocalTree>, INEFSEvent
    {
        WatcherEventType EventType { get; }
    }
}
