/*
 * Decides how a launcher opens the CysaLia application, then exits after a short wait. If another
 * copy of this launcher is already running, it quits at once. If no CysaLia process is found, it
 * starts CysaLia.exe from its own folder with "-open". Otherwise it creates a named pipe server
 * and queues an open-folder command. Disconnecting the pipe sets the shared couldQuit flag, which
 * ends the final wait early.
 */
using InterProcessContact.NamedPipe;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace StartFromVirtualDiskIcon
{
    static class Program
    {
        private const string mainProcessName = "CysaLia";
        public static bool couldQuit = false;

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Process current = Process.GetCurrentProcess();
            // The list includes this process too, so only a different Id means another copy is
            // running.
            Process[] other = Process.GetProcessesByName(current.ProcessName);
            foreach (var item in other)
            {
                if(item.Id != current.Id)
                {
                    return;

                }
            }

            // The main application is found by process name only, so any process called CysaLia
            // counts as running.
            Process[] mainProcesses = Process.GetProcessesByName(mainProcessName);
            if(mainProcesses.Length == 0)
            {
                // For example, the launcher's folder plus "CysaLia.exe"; if that file is missing,
                // nothing is started but the wait below still runs.
                string path = Path.Combine(Application.StartupPath, $"{mainProcessName}.exe");
                if (File.Exists(path))
                {
                    Process.Start(path, "-open");
                }
            }
            else
            {
                // The second argument, 1, is the maximum number passed to the base server.
                VirtualDiskIconNamedPipe pipe = new VirtualDiskIconNamedPipe("virtualDiskIconPipe", 1);
                pipe.SendOpenFolderCommand();
            }

            //wait 4 seconds to stop
            for (int index = 0; (!couldQuit) && index < 4; index++)
            {
                Thread.Sleep(1000);
            }
        }
    }

    public class VirtualDiskIconNamedPipe : NamedPipeServer
    {
        enum Command { openFolder}
        public VirtualDiskIconNamedPipe(string name, int maxNum) : base(name, maxNum)
        {
        }
        public void SendOpenFolderCommand()
        {
            lock (locker4MessageStringBuilder)
            {
                // openFolder is the enum's first member, so the line appended is "0".
                messageStringBuilder.AppendLine(((int)Command.openFolder).ToString());
                Log(messageStringBuilder.ToString());
            }
        }
        protected override void OnPipeDisconnected()
        {
            base.OnPipeDisconnected();
            // Runs on its own task so the disconnect handler returns at once; the flag is set
            // about half a second later.
            Task task = new Task(WaitToQuit);
            task.Start();
        }

        void WaitToQuit()
        {
            Thread.Sleep(500);
            Program.couldQuit = true;
        }

        protected override void OnPipeConnected()
        {
            base.OnPipeConnected();
        }

        protected override void Log(string str, params object[] parameters)
        {
            base.Log(str, parameters);
            Console.WriteLine($"{string.Format(str, parameters)}");
        }
    }
}
