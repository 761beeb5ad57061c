/*
 * Runs an outbound named pipe server on a background task started by the constructor. Each round
 * creates a new server stream, waits for a client, then every 1500 ms sends whatever text has been
 * queued in messageStringBuilder, or a "check" line when nothing is queued. When the client is
 * gone, the stream is disconnected and closed, the status becomes lostConnection, and after a
 * pause a new round begins. Quit closes the current stream and stops further rounds.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace InterProcessContact.NamedPipe
{
    public class NamedPipeServer
    {
        /// <summary>
        /// Status stays firstWaiting, the default, until the first client connects.
        /// </summary>
        public enum PipeServerStatus
        {
            firstWaiting = 0,
            connected,
            lostConnection
        }

        private string pipeName;
        /// <summary>
        /// Passed as the maximum number of server instances when each stream is created.
        /// </summary>
        private int maxServerInstanceNum;
        private NamedPipeServerStream pipeServerStreamOb;

        /// <summary>
        /// Outgoing buffer: derived code appends under locker4MessageStringBuilder, and each send
        /// takes and clears everything. Nothing is added to the text, so line breaks for a
        /// line-reading client must be appended with it.
        /// </summary>
        protected StringBuilder messageStringBuilder = new StringBuilder();
        protected object locker4MessageStringBuilder = new object();
        private System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, 1);

        private Task bgWorker;
        private bool shouldQuit;
        private PipeServerStatus status;

        /// <summary>
        /// The worker starts as soon as the object is built, before any derived constructor body
        /// runs.
        /// </summary>
        public NamedPipeServer(string name, int maxNum)
        {
            pipeName = name;
            maxServerInstanceNum = maxNum;
            bgWorker = new Task(RunWorker);
            bgWorker.Start();
        }

        public PipeServerStatus Status
        {
            get
            {
                return status;
            }
        }

        public void Quit()
        {
            if (pipeServerStreamOb != null)
            {
                if(pipeServerStreamOb.IsConnected)
                {
                    pipeServerStreamOb.Disconnect();
                    OnPipeDisconnected();
                }

                pipeServerStreamOb.Close();
                pipeServerStreamOb.Dispose();
            }
            
            // The worker only sees this flag after RunServer returns.
            shouldQuit = true;
            Log("pipe server {0} closed 1", pipeName);
        }

        private void RunWorker()
        {
            while (!shouldQuit)
            {
                RunServer();
                if (shouldQuit)
                {
                    break;
                }
                // A failed or finished round is retried after 1500 ms.
                System.Threading.Thread.Sleep(1500);
            }
        }

        private void RunServer()
        {
            try
            {
                // A new stream for every connection; if creation throws, the round ends and the
                // worker retries.
                pipeServerStreamOb = new NamedPipeServerStream(pipeName, PipeDirection.Out, maxServerInstanceNum);
            }
            catch (Exception)
            {
                Log("pipe server {0} creation failed", pipeName);
                return;
            }

            Log("pipe server {0} created", pipeName);

            try
            {
                // Blocks until a client connects.
                pipeServerStreamOb.WaitForConnection();
                status = PipeServerStatus.connected;
                Log("pipe server {0} connected", pipeName);
                OnPipeConnected();

                StreamWriter sw = new StreamWriter(pipeServerStreamOb);
                try
                {
                    while (true)
                    {
                        string str = null;
                        // A cheap unlocked check first, repeated under the lock so text appended
                        // meanwhile is not lost or sent twice.
                        if (messageStringBuilder != null && messageStringBuilder.Length > 0)
                        {
                            bool lockTaken = false;
                            try
                            {
                                System.Threading.Monitor.Enter(locker4MessageStringBuilder, ref lockTaken);
                                if (messageStringBuilder != null && messageStringBuilder.Length > 0)
                                {
                                    // If "a\n" and "b\n" were appended since the last send, they
                                    // go out together as one write, "a\nb\n".
                                    str = messageStringBuilder.ToString();
                                    messageStringBuilder.Clear();
                                }
                            }
                            finally
                            {
                                if (lockTaken) System.Threading.Monitor.Exit(locker4MessageStringBuilder);
                            }
                        }

                        if (!string.IsNullOrEmpty(str))
                        {
                            sw.Write(str);
                            sw.Flush();
                        }
                        else
                        {
                            // With nothing queued, a heartbeat line is written so a vanished
                            // client is detected through a failed write and not only through
                            // IsConnected.
                            sw.WriteLine("check");
                            sw.Flush();
                        }

                        if (!pipeServerStreamOb.IsConnected)
                        {
                            Log("pipe {0} not connected", pipeName);
                            break;
                        }
                        // Queued text is therefore delivered at most once every 1500 ms.
                        System.Threading.Thread.Sleep(1500);
                    }
                }
                catch(IOException)
                {
                    Log("pipe server {0} io exception", pipeName);
                }

                // Reached after a detected disconnect or an IOException; the stream is closed and
                // the next round creates a fresh one.
                pipeServerStreamOb.Disconnect();
                pipeServerStreamOb.Close();

                OnPipeDisconnected();
                Log("pipe server {0} closed 0", pipeName);
            }
            catch (Exception ex)
            {
                Log("pipe server {0} exception. {1}", pipeName, ex.Message);
            }
        }

        /// <summary>
        /// Derived overrides that replace this should keep the status update.
        /// </summary>
        protected virtual void OnPipeDisconnected()
        {
            status = PipeServerStatus.lostConnection;
        }

        protected virtual void OnPipeConnected()
        {
            status = PipeServerStatus.connected;
        }

        protected virtual void Log(string str, params object[] parameters)
        {

        }
    }
}
