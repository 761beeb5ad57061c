/*
 * Bridges resource status and the root path to icon-overlay clients connected over a named pipe by
 * writing a line-based text protocol, one "command|args" line per message. The constructor
 * subscribes to the ResourcesStatus and GlobalResources events, and each handler formats lines
 * into messageStringBuilder, a buffer inherited from the base server, while holding
 * locker4MessageStringBuilder. When a client connects, the server writes a full snapshot. Each
 * later change appends only the lines for that change. Every group of lines ends with a refresh
 * command.
 */
using CysaLiaLib.ResourcesStatus;
using CysaLiaLib.Utility;
using System;
using System.Configuration;

namespace CysaLia
{
    public class IconOverlayPipeServer : InterProcessContact.NamedPipe.NamedPipeServer
    {
        /// <summary>
        /// maxNum goes to the base server unchanged. Each instance adds its own handlers to the
        /// singleton events, so every server created by the manager buffers every update.
        /// </summary>
        public IconOverlayPipeServer(string name, int maxNum) : base(name, maxNum)
        {
            ResourcesStatus.Instance.allStatusChanged += OnAllStatusChanged;
            ResourcesStatus.Instance.resourceStatusChanged += OnResourceStatusChanged;
            CysaLiaLib.Utility.GlobalResources.rootPathAssigned += OnRootPathAssigned;
        }

        private void OnRootPathAssigned(string path)
        {
            SendRootPath();
        }


        protected override void OnPipeDisconnected()
        {
            base.OnPipeDisconnected();
        }

        protected override void OnPipeConnected()
        {
            // The base class runs first, and then a new client's buffer gets the complete state
            // rather than only the changes made after it connected.
            base.OnPipeConnected();
            SendAllResourcesStatus();
        }

        protected override void Log(string str, params object[] parameters)
        {
            base.Log(str, parameters);
            CysaLiaLib.Utility.Log.GetDefaultLog().InfoFormat(str, parameters);
        }

        private void OnAllStatusChanged()
        {
            SendAllResourcesStatus();
        }

        private void OnResourceStatusChanged(string path)
        {
            // The status is read again at send time rather than carried by the event, so the line
            // shows the value current when the handler runs.
            SendResourceStatus(path, ResourcesStatus.Instance.GetResourceRawStatus(path));
        }

        private void SendAllResourcesStatus()
        {
            var statusList = ResourcesStatus.Instance.GetAllResourcesRawStatus();

            // The setting is read again for each snapshot. If the key is missing the value is
            // null, which String.Format renders as empty, giving the line "5|".
            string filteredFile = System.Configuration.ConfigurationManager.AppSettings["FilteredFile"];
            String str;

            lock(locker4MessageStringBuilder)
            {
                // Clearing first drops any lines still waiting in the buffer. The snapshot that
                // replaces them starts with the clear command and restates everything.
                messageStringBuilder.Clear();
                str = ((int)Command.clear).ToString();
                messageStringBuilder.AppendLine(str);

                str = String.Format("{0}|{1}", (int)Command.rootPath, CysaLiaLib.Utility.GlobalResources.RootPath);
                messageStringBuilder.AppendLine(str);

                str = String.Format("{0}|{1}", (int)Command.filteredFiles, filteredFile);
                messageStringBuilder.AppendLine(str);

                foreach (var item in statusList)
                {
                    // For a resource "a.txt" whose status has integer value 3, this produces
                    // "2|a.txt|3".
                    str = String.Format("{0}|{1}|{2}", (int)Command.markStatus, item.Key, (int)item.Value);
                    messageStringBuilder.AppendLine(str);
                }

                // The refresh line closes the group, as it does in every other send method.
                str = ((int)Command.refresh).ToString();
                messageStringBuilder.AppendLine(str);

            }
        }

        private void SendResourceStatus(String path, ResourcesStatus.ResStatus status)
        {
            String str;
            lock (locker4MessageStringBuilder)
            {
                str = String.Format("{0}|{1}|{2}", (int)Command.markStatus, path, (int)status);
                messageStringBuilder.AppendLine(str);

                str = ((int)Command.refresh).ToString();
                messageStringBuilder.AppendLine(str);
            }
        }

        private void SendAllSyncingCommand(Boolean allSyncing)
        {
            String str;
            lock (locker4MessageStringBuilder)
            {
                // Formatting a Boolean writes "True" or "False", so the line reads "4|True" or
                // "4|False".
                str = String.Format("{0}|{1}", (int)Command.allSyncing, allSyncing);
                messageStringBuilder.AppendLine(str);
                str = ((int)Command.refresh).ToString();
                messageStringBuilder.AppendLine(str);
            }
        }

        private void SendRootPath()
        {
            String str;
            lock(locker4MessageStringBuilder)
            {
                str = String.Format("{0}|{1}", (int)Command.rootPath, CysaLiaLib.Utility.GlobalResources.RootPath);
                messageStringBuilder.AppendLine(str);

                str = ((int)Command.refresh).ToString();
                messageStringBuilder.AppendLine(str);
            }
        }

        /// <summary>
        /// Only the integer values go over the pipe, so renumbering a member changes the text every
        /// client receives.
        /// </summary>
        enum Command
        {
            clear = 0,  // no par
            rootPath = 1,   // arg: root path
            markStatus = 2, // arg: file name | status
            refresh = 3,    // no arg
            allSyncing = 4, // arg: true or false
            filteredFiles = 5,  // arg : filteredFiles
        }

    }
}
