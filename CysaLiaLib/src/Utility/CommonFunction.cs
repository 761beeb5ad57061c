using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Utility
{
    /// <summary>
    /// Small helpers shared by the client and the library.
    /// </summary>
    public static class CommonFunction
    {
        /// <summary>
        /// Compares dotted version numbers part by part: -1 when a is lower, 0 when equal, 1 when
        /// higher. A missing part counts as 0.
        /// </summary>
        public static int CompareVersion(string a, string b)
        {
            string[] pa = (a ?? "").Split('.');
            string[] pb = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                long va = 0, vb = 0;
                if (i < pa.Length) long.TryParse(pa[i], out va);
                if (i < pb.Length) long.TryParse(pb[i], out vb);
                if (va != vb)
                    return va < vb ? -1 : 1;
            }
            return 0;
        }

        public static Exception FindMostInnerException(Exception ex)
        {
            while (ex != null)
            {
                var agg = ex as AggregateException;
                Exception inner = agg != null && agg.InnerExceptions.Count > 0 ? agg.Flatten().InnerExceptions[0] : ex.InnerException;
                if (inner == null)
                    break;
                ex = inner;
            }
            return ex;
        }

        public static T FindExceptionInAggregation<T>(AggregateException ex) where T : Exception
        {
            if (ex == null)
                return null;
            return ex.Flatten().InnerExceptions.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Lowercase hex, no separators.
        /// </summary>
        public static string GetHexadecimalFormat(byte[] data)
        {
            return string.Concat(data.Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Reachability of a host. A "host:port" (as GlobalResources.BIMHostName gives it) is
        /// tested by connecting to that port; a bare host by an ICMP echo. False on any failure.
        /// </summary>
        public static bool Ping(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;
            try
            {
                int index = host.LastIndexOf(':');
                int port;
                if (index > 0 && int.TryParse(host.Substring(index + 1), out port))
                {
                    using (var client = new TcpClient())
                    {
                        return client.ConnectAsync(host.Substring(0, index), port).Wait(3000) && client.Connected;
                    }
                }
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    return ping.Send(host, 3000).Status == System.Net.NetworkInformation.IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts a task that has not been started yet.
        /// </summary>
        public static void TryToStartTask(Task task)
        {
            try
            {
                task.Start();
            }
            catch (InvalidOperationException)
            {
            }
        }

        public static string GetGUID()
        {
            return Guid.NewGuid().ToString();
        }
    }
}
