/*
 * Base watcher contract: Start, Stop and Enabled, Started, Stopped and Error events, and Dispose.
 */
using System;
using System.IO;

namespace CysaLiaLib.RALRETOWatcher
{
    public interface INEFSWatcher : IDisposable
    {
        event EventHandler<EventArgs> Started;
        event EventHandler<EventArgs> Stopped;
        event EventHandler<ErrorEventArgs> Error;
        bool Enabled { get; }
        void Start();
        void Stop();
    }
}
