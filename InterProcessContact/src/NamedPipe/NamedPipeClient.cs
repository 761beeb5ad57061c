/*
 * Keeps a read-only client on a local named pipe, connecting only while at least one process with
 * one of the given names is running. Init stores the settings once and starts a background task
 * that loops forever: it checks the processes, connects with a short timeout, then passes every
 * line received to ProcessCommands until the stream ends. OnPipeConnected and OnPipeDisconnected
 * fire only when the connected state changes. The task sleeps less between rounds while connected
 * than while waiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;

namespace InterProcessContact.NamedPipe
{
    public class NamedPipeClient
    {
        protected string pipeName = "";
        /// <summary>
        /// Gates connection attempts: with an empty list no process ever matches, so the client
        /// never connects.
        /// </summary>
        protected List<string> processNames = new List<string>();

        private Task bgWorker;
        private bool inited = false;
        /// <summary>
        /// Remembers the last reported state, so each connect or disconnect hook runs once per
        /// change rather than on every loop pass.
        /// </summary>
        private bool isConnected = false;

        public void Init(string pipeName, params string[] processNames)
        {
            // Later calls return here without changing the pipe name or process list.
            if(inited)
            {
                return;
            }

            Log("init pipe client {0}", pipeName);
            inited = true;
            this.pipeName = pipeName;
            this.processNames = processNames.ToList();

            // The worker is started here and has no stop path; it runs for the life of the
            // process.
            bgWorker = new Task(RunWorker);
            bgWorker.Start();
        }

        private void RunWorker()
        {
            // A single stream and reader are created once and reused for every connection attempt;
            // "." names the local machine.
            var pipeClient = new NamedPipeClientStream(@".", pipeName, PipeDirection.In);
            var sr = new StreamReader(pipeClient);
            while(true)
            {
                bool canConnect = false;
                foreach(var item in processNames)
                {
                    var proc = Process.GetProcessesByName(item);
                    if (proc != null && proc.Length > 0)
                    {
                        canConnect = true;
                        break;
                    }
                }

                if (canConnect)
                {
                    try
                    {
                        if (!pipeClient.IsConnected)
                        {
                            // If no server answers within 500 ms this throws TimeoutException,
                            // handled below.
                            pipeClient.Connect(500);
                        }

                        if(pipeClient.IsConnected)
                        {
                            if (!isConnected)
                            {
                                isConnected = true;
                                OnPipeConnected();
                            }

                            // ReadLine blocks until a full line arrives and returns null at end of
                            // stream, which ends the inner loop.
                            var str = sr.ReadLine();
                            while(str != null)
                            {
                                ProcessCommands(str);
                                str = sr.ReadLine();
                            }

                            if(!pipeClient.IsConnected)
                            {
                                isConnected = false;
                                OnPipeDisconnected();
                            }
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        // A read or connect failure after a connection counts as a disconnect; if
                        // the client was never connected, nothing is reported.
                        if (isConnected)
                        {
                            isConnected = false;
                            OnPipeDisconnected();
                        }
                    }
                    catch(TimeoutException)
                    {
                        if (isConnected)
                        {
                            isConnected = false;
                            OnPipeDisconnected();
                        }
                    }
                    catch(Exception)
                    {
                        if (isConnected && pipeClient != null)
                        {
                            isConnected = false;
                            OnPipeDisconnected();
                        }
                    }
                }

                // Sleeps 500 ms between rounds while connected and 1500 ms otherwise.
                if (isConnected)
                {
                    System.Threading.Thread.Sleep(500);
                }
                else
                {
                    System.Threading.Thread.Sleep(1500);
                }
            }
        }

        /// <summary>
        /// Override point; the base version only logs each received line.
        /// </summary>
        protected virtual void ProcessCommands(string line)
        {
            Log("pipe client {0} ProcessCommands {1}", pipeName, line);
        }

        protected virtual void OnPipeConnected()
        {
            Log("pipe client {0} is connected.", pipeName);
        }

        protected virtual void OnPipeDisconnected()
        {
            Log("pipe client {0} is disconnected.", pipeName);
        }

        protected virtual void Log(string str, params object[] parameters)
        {

        }
    }
}
