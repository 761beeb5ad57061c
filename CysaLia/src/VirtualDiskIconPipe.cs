/*
 * Named-pipe client, kept as a single process-wide instance, that reacts to commands from the
 * virtual-disk icon. The base class passes each received line to ProcessCommands, which reads the
 * number before the first "|". Command 0 either opens the root folder or, when no valid root
 * exists, hands the current process to SingleProcess.HandleRunningInstance.
 */
using CysaLiaLib.Utility;
using System;
using System.Diagnostics;

namespace CysaLia
{
    public class VirtualDiskIconPipe : InterProcessContact.NamedPipe.NamedPipeClient
    {
        private static object locker = new object();
        private static VirtualDiskIconPipe instance;
        public static VirtualDiskIconPipe Instance
        {
            get
            {
                // Every access takes the lock, so exactly one instance is created even when
                // threads race.
                lock (locker)
                {
                    if (instance == null)
                        instance = new VirtualDiskIconPipe();
                    return instance;
                }
            }
        }

        enum Command
        {
            openFolder = 0,
        }

        protected override void ProcessCommands(string line)
        {
            String[] commands = line.Split('|');
            Int32 commandNum = -1;
            // Lines whose first field is not a number are ignored without logging. A number with
            // no matching case is logged and then does nothing. Extra fields, as in "0|x", are
            // ignored.
            if (Int32.TryParse(commands[0], out commandNum))
            {
                Log("msg " + line);

                switch ((Command)commandNum)
                {
                    case Command.openFolder:
                        {
                            // The path must be non-empty and exist on disk before it is given to
                            // Process.Start.
                            if(!String.IsNullOrEmpty(GlobalResources.RootPath) && System.IO.Directory.Exists(GlobalResources.RootPath))
                            {
                                Process.Start(GlobalResources.RootPath);
                            }
                            else
                            {
                                SingleProcess.HandleRunningInstance(Process.GetCurrentProcess());
                            }

                        }
                        break;
                }
            }
        }

        protected override void OnPipeConnected()
        {
            base.OnPipeConnected();
        }

        protected override void OnPipeDisconnected()
        {
            base.OnPipeDisconnected();
        }

        protected override void Log(string str, params object[] parameters)
        {
            base.Log(str, parameters);
            // Each message goes both to the base class's log and to the default log at Info level.
            CysaLiaLib.Utility.Log.GetDefaultLog().InfoFormat(str, parameters);
        }
    }
}
