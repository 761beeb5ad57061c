/*
 * Tracks whether the sync server can be reached. It combines the connect and disconnect events of
 * a NimHelper with pings to the BIM host. IsConnected answers from the cached event state when it
 * can and pings otherwise. ConsistentPing polls in the background every five seconds and raises
 * PingSuccess once on the first success.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CysaLia
{
    internal delegate void PingSuccessHandler();

    /// <summary>
    /// nim发送heart beat来判断是否连接到server
    /// 不管是否connect，都要通过ping sync server，来判断网络状态
    /// </summary>
    internal class NetworkInfo
    {
        /// <summary>
        /// Null until the first connect or disconnect event arrives; while it is null, IsConnected
        /// pings on every read.
        /// </summary>
        private bool? nimIsConnected = null;
        private CysaLiaLib.Connection.NimHelper nimHelper;
        /// <summary>
        /// With a helper and a known state, a logged-in helper counts as connected; otherwise the
        /// cached state is returned. Without a helper or before any event, it pings the BIM host,
        /// which blocks the caller for the length of the ping.
        /// </summary>
        public bool IsConnected 
        { 
            get 
            {
                if (nimHelper != null && nimIsConnected != null)
                {
                    if (nimHelper.HasLogin)
                    {
                        return true;
                    }
                    else
                    {
                        return nimIsConnected.Value;
                    }   
                }
                else
                {
                    if (Utility.CommonFunction.Ping(CysaLiaLib.Utility.GlobalResources.BIMHostName))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                
            }  
        }

        public event PingSuccessHandler PingSuccess;
        public NetworkInfo(CysaLiaLib.Connection.NimHelper nim)
        {
            nimHelper = nim;
            if (nim != null)
            {
                nim.ConnectEvent += () =>
                {
                    nimIsConnected = true;
                };
                // On disconnect, the host is pinged. If the host still answers, the state stays
                // connected.
                nim.DisconnectEvent += () =>
                {
                    if (Utility.CommonFunction.Ping(CysaLiaLib.Utility.GlobalResources.BIMHostName))
                    {
                        nimIsConnected = true;
                    }
                    else
                    {
                        nimIsConnected = false;
                    }

                };
            }
        }

        /// <summary>
        /// Returns at once and pings on a thread-pool task. Cancellation is checked only after a
        /// failed ping, and a success raises PingSuccess and ends the loop. The token given to
        /// Task.Run only prevents a start that has not begun yet.
        /// </summary>
        public void ConsistentPing(CancellationToken cancelToken)
        {
            Task.Run(() => 
            {
                while(true)
                {
                    if (Utility.CommonFunction.Ping(CysaLiaLib.Utility.GlobalResources.BIMHostName))
                    {
                        if (PingSuccess != null)
                        {
                            PingSuccess();
                        }
                        break;
                    }
                    else
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // Blocks the pool thread for five seconds between failed pings.
                        Task.Delay(5 * 1000).Wait(); //5 second
                    }
                }

            }, cancelToken);
        }
    }
}
