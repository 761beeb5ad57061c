/*
 * Holds sync controllers keyed by local tree Id and starts or stops them together. It passes on
 * their sync errors and their local and cloud node changes as its own events, with itself as
 * sender. Adding a controller attaches the relay handlers. Removal by Id or path detaches the
 * handlers and then stops and disposes the controller. Multi-step changes lock the dictionary
 * itself.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using RestSharp;
using System.IO;
using CysaLiaLib.Utility;
using CysaLiaLib.Entity;
using CysaLiaLib.Db;

namespace CysaLiaLib.Sync
{
    internal class RALRETOSyncControllerManager
    {
        public bool Started { get; private set; }

        private ConcurrentDictionary<string, INEFSSyncController> controllers = new ConcurrentDictionary<string, INEFSSyncController>();

        public string[] AnalyzingFileList
        {
            get
            {
                // Read without the lock; controllers whose AnalyzingFile is null or empty are left
                // out.
                return controllers.Values
                    .Select(p => p.AnalyzingFile).Where(p => !string.IsNullOrEmpty(p)).ToArray();
            }
        }

        public RALRETOSyncControllerManager()
        {
            Started = false;
        }

        public void AddController(INEFSSyncController controller)
        {
            lock(controllers)
            {
                // If the Id is already present, TryAdd keeps the existing entry, but the handlers
                // below are attached regardless of that result. A controller added after Start is
                // not started here.
                controllers.TryAdd(controller.LocalTree.Id, controller);

                controller.OnSyncError += Controller_SyncError;
                controller.CloudTree.NodeChanged += CloudTree_NodeChanged;
                controller.LocalTree.NodeChanged += LocalTree_NodeChanged;
            }
        }

        public bool AllControllerCreated()
        {
            // Treats every stored controller as a RALRETOSyncController; returns true when the
            // dictionary is empty.
            return controllers.All(controller => (controller.Value as RALRETOSyncController).Created);
        }

        public bool RemoveControllerByID(string localID)
        {
            lock(controllers)
            {
                INEFSSyncController controller;
                var result = controllers.TryRemove(localID, out controller);
                // Returns false for an unknown Id without stopping anything.
                if (!result || controller == null)
                    return false;
                controller.OnSyncError -= Controller_SyncError;
                controller.CloudTree.NodeChanged -= CloudTree_NodeChanged;
                controller.LocalTree.NodeChanged -= LocalTree_NodeChanged;

                controller.Stop();
                controller.Dispose();

                return result;
            }
        }

        public bool RemoveControllerByPath(string path)
        {
            INEFSSyncController removedController;
            return RemoveControllerByPath(path, out removedController);
        }

        public bool RemoveControllerByPath(string path, out INEFSSyncController removed)
        {
            lock(controllers)
            {
                // Exact string match on the tree path; controllers with no LocalTree are skipped.
                // A default pair with a null Key means that no controller matched.
                var kv = controllers.FirstOrDefault(con => con.Value.LocalTree?.Path == path);
                if(kv.Key == null)
                {
                    removed = null;
                    return false;
                }

                // As in removal by Id, handlers are detached before the controller stops.
                var result = controllers.TryRemove(kv.Key, out removed);
                removed.OnSyncError -= Controller_SyncError;
                removed.CloudTree.NodeChanged -= CloudTree_NodeChanged;
                removed.LocalTree.NodeChanged -= LocalTree_NodeChanged;

                removed.Stop();
                removed.Dispose();
                return result;
            }
        }

        public IEnumerable<INEFSSyncController> GetAllControllers()
        {
            // Select is lazy, so the lock only covers building the query; the dictionary is read
            // later, when the caller enumerates the result.
            lock(controllers)
                return controllers.Select(pair => pair.Value);
        }

        public void Start()
        {
            // Check, lock, then check again: the unlocked read returns early, and the second check
            // makes sure that concurrent calls start the controllers only once.
            if(!Started)
            {
                lock(controllers)
                {
                    if (!Started)
                    {
                        foreach (var con in controllers.ToArray())
                            con.Value.Start();
                        Started = true;
                    }
                }
            }
        }

        public void Stop()
        {
            if(Started)
            {
                lock(controllers)
                {
                    if (Started)
                    {
                        // Stops a snapshot of the controllers; each one stays in the dictionary,
                        // so a later Start runs it again.
                        foreach (var con in controllers.ToArray())
                            con.Value.Stop();
                        Started = false;
                    }
                }
            }
        }

        public event EventHandler<SyncErrorEventArgs> SyncError;
        private void Controller_SyncError(object sender, SyncErrorEventArgs e)
        {
            // Handlers receive the manager as sender, while the event arguments are passed through
            // unchanged.
            if (SyncError != null)
                SyncError(this, e);
        }

        public event EventHandler<RALRETOTreeEventArgs> LocalNodeChanged;
        private void LocalTree_NodeChanged(object sender, RALRETOTreeEventArgs e)
        {
            if (LocalNodeChanged != null)
                LocalNodeChanged(this, e);
        }

        public event EventHandler<RALRETOTreeEventArgs> CloudNodeChanged;
        private void CloudTree_NodeChanged(object sender, RALRETOTreeEventArgs e)
        {
            if (CloudNodeChanged != null)
                CloudNodeChanged(this, e);
        }
    }
}
