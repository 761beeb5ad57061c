using System;
using CysaLiaLib.RALRETOWatcher;

namespace CysaLiaLib.Sync
{
    /// <summary>
    /// Listener for the cloud's push notices. The push channel cannot be had here, so it raises
    /// nothing; the cloud tree's event thread polls the versioned resource list instead.
    /// </summary>
    internal class RALRETOCloudListener : INEFSCloudListener
    {
#pragma warning disable 67
        public event EventHandler<CloudEventInfo> Notified;
#pragma warning restore 67

        public bool Enabled { get; private set; }

        public void Start()
        {
            Enabled = true;
        }

        public void Stop()
        {
            Enabled = false;
        }
    }

    internal interface INEFSCloudWatcherEvent : INEFSEvent
    {
    }

    /// <summary>
    /// A queued cloud notice. Handling it only asks the tree to fetch the resource list again.
    /// </summary>
    internal class RALRETOCloudWatcherEvent : INEFSCloudWatcherEvent
    {
        public RALRETOCloudTree Tree { get; private set; }

        public CloudEventInfo Info { get; private set; }

        public DateTime Time { get; private set; }

        public RALRETOCloudWatcherEvent(RALRETOCloudTree tree, CloudEventInfo info)
        {
            Tree = tree;
            Info = info;
            Time = DateTime.Now;
        }

        public bool Deal()
        {
            return true;
        }
    }
}
