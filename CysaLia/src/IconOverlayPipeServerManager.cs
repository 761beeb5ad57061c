/*
 * Keeps a pool of icon-overlay pipe servers that all share one pipe name, so that one idle server
 * is normally waiting for the next client. Init builds the first server and starts a background
 * loop. Every 1.5 seconds the loop counts the servers that are not connected. It adds a server
 * when none are idle and quits the extras when more than one is idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CysaLiaLib.Utility;

namespace CysaLia
{
    public class IconOverlayPipeServerManager
    {
        const string pipeName = "NewPipeForIconOverlay";
        /// <summary>
        /// This is the target count of unconnected servers. maxServerNum is both the instance limit
        /// given to each server and the cap on the size of the list.
        /// </summary>
        const int idleServerNum = 1;
        const int maxServerNum = 16;

        private List<IconOverlayPipeServer> pipeServers;

        private static object locker = new object();
        private static IconOverlayPipeServerManager instance;
        /// <summary>
        /// Double-checked locking: the lock is taken only while no instance exists yet.
        /// </summary>
        public static IconOverlayPipeServerManager Instance
        {
            get
            {
                if (instance is null)
                {
                    lock (locker)
                    {
                        if (instance is null)
                        {
                            instance = new IconOverlayPipeServerManager();
                        }
                    }
                }

                return instance;
            }
        }

        public Boolean Enable { get; set; }

        /// <summary>
        /// Init does nothing unless Enable was set first. Only the first enabled call builds the
        /// list and starts the loop, so later calls change nothing.
        /// </summary>
        public void Init()
        {
            if(!Enable)
            {
                return;
            }

            if(pipeServers == null)
            {
                pipeServers = new List<IconOverlayPipeServer>();
                for (int i = 0; i < idleServerNum; ++i)
                {
                    IconOverlayPipeServer server = new IconOverlayPipeServer(pipeName, maxServerNum);
                    pipeServers.Add(server);
                }

                // The loop runs on a thread-pool task, so Init returns right away.
                Task managementTask = new Task(ManageIdlePipeServerNumber);
                managementTask.Start();
            }
        }

        /// <summary>
        /// The loop never returns. Exceptions are caught inside DoManageIdlePipeServerNumber, so a
        /// failed pass does not stop later passes.
        /// </summary>
        private async void ManageIdlePipeServerNumber()
        {
            while(true)
            {
                DoManageIdlePipeServerNumber();
                await Task.Delay(1500).ConfigureAwait(false);
            }
        }

        private void DoManageIdlePipeServerNumber() {
            try
            {
                List<IconOverlayPipeServer> discardList = new List<IconOverlayPipeServer>();
                foreach (var item in pipeServers)
                {
                    // Any status other than connected counts as idle and can be discarded.
                    if (item.Status != IconOverlayPipeServer.PipeServerStatus.connected)
                    {
                        discardList.Add(item);
                    }
                }

                // With 3 servers and none connected, the discard list holds 3 and leftNum = 1 - 3
                // = -2, so two are quit. With every server connected, leftNum = 1 and one server
                // is added if the list holds fewer than 16.
                int leftNum = idleServerNum - discardList.Count;
                if(leftNum > 0)
                {
                    for (int i = 0; i < leftNum && pipeServers.Count < maxServerNum; ++i)
                    {
                        IconOverlayPipeServer server = new IconOverlayPipeServer(pipeName, maxServerNum);
                        pipeServers.Add(server);
                    }
                }
                else if(leftNum < 0)
                {
                    // The extras are taken from the front of the discard list, so the most
                    // recently added idle server is the one kept.
                    for (int i = 0; i < Math.Abs(leftNum) && i < discardList.Count; ++i)
                    {
                        var item = discardList[i];
                        item.Quit();

                        // The server is quit before it is removed, so it is never left running
                        // outside the list.
                        pipeServers.Remove(item);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.GetDefaultLog().ErrorFormat("IconOverlayContact DoManageIdlePipeServerNumber: {0}", ex);
            }
        }
    }
}
