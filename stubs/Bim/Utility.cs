// Stand-in for Bim.Common.Utility of the maker's platform: the log (a text file in the tool's
// data folder) and the JSON helper.
using System;
using System.IO;
using Bim.Common.Context;
using Newtonsoft.Json;

namespace Bim.Common.Utility
{
    public class Log
    {
        private static readonly Log defaultLog = new Log();
        private readonly object sync = new object();

        public static Log GetDefaultLog()
        {
            return defaultLog;
        }

        public void Debug(object message) => Write("DEBUG", message);
        public void DebugFormat(string format, params object[] args) => Write("DEBUG", string.Format(format, args));
        public void Info(object message) => Write("INFO", message);
        public void Error(object message) => Write("ERROR", message);
        public void Error(object message, Exception ex) => Write("ERROR", message + " " + ex);
        public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args));

        private void Write(string level, object message)
        {
            string folder = AppConfiguration.GetAppDataPath();
            lock (sync)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "log.txt"), string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }

    public static class JsonExtensions
    {
        public static T JsonToObject<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
