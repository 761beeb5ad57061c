/*
 * Records HTTP requests, responses and exceptions as timestamped entries and sends them to two
 * sinks. Each entry's own Write goes to the session log, while BIMLogger.Write appends the entry's
 * ToString text to a daily file. BIMLog captures the creation time together with a tag and
 * content. RequestLog and ResponseLog build that content from the call data, and a ResponseLog is
 * paired with its RequestLog through the request object's hash code and the time between the two
 * objects' creation. BIMLogger is a lazily created singleton: its writer opens on the first Write
 * and reopens after Close, and one static lock guards creation, writing and closing.
 */
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CysaLiaLib.Connection.BIM
{
    public class BIMLog : IBIMLog
    {
        public const string DefaultTag = "Default";

        /// <summary>
        /// Shared by every entry, so changing it alters the timestamp text of all later ToString
        /// and Write calls, including those of entries created earlier.
        /// </summary>
        public static string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public DateTime Time { get; private set; }

        public string Content { get; protected set; }

        public string Tag { get; protected set; }

        /// <summary>
        /// Sets only Time; subclasses built on it must assign Tag and Content themselves, or
        /// string.Format prints those fields empty.
        /// </summary>
        protected BIMLog()
        {
            Time = DateTime.Now;
        }

        public BIMLog(string content)
        {
            Time = DateTime.Now;
            Content = content;
            Tag = DefaultTag;
        }

        public override string ToString()
        {
            return string.Format("{0} [{1}] > {2}", Time.ToString(TimeFormat), Tag, Content);
        }

        public virtual void Write()
        {
            Log.GetSessionLog().DebugFormat("{0} [{1}] > {2}", Time.ToString(TimeFormat), Tag, Content);
        }
    }

    /// <summary>
    /// Content is composed once in the constructor, while Write rebuilds its text from the stored
    /// URL, method, headers and body.
    /// </summary>
    class RequestLog : BIMLog
    {
        public string URL { get; protected set; }

        public RestSharp.Method method { get; protected set; }

        public object body { get; protected set; }

        public Dictionary<string, string> headers { get; protected set; }

        public RequestLog(string url, RestSharp.Method method, object body, Dictionary<string, string> headers) : base()
        {
            Tag = "Request";
            URL = url;
            this.method = method;
            this.body = body;
            this.headers = headers;

            // GetHashCode is not overridden in these classes, so the default object hash
            // identifies this instance; ResponseLog prints the same request's hash so the two
            // entries can be matched.
            Content = string.Format("<Hash:{0}> {1} {2}\r\nheaders: {3}\r\nbody: {4}",
                GetHashCode(),
                method,
                URL,
                getHeaderString(headers),
                getBodyString(body));
        }

        /// <summary>
        /// Variant for requests without a body: body is stored as the text "null", which
        /// getBodyString passes through unchanged when Write runs.
        /// </summary>
        public RequestLog(string url, RestSharp.Method method, Dictionary<string, string> headers) : base()
        {
            Tag = "Request";
            URL = url;
            this.method = method;
            this.body = "null";
            this.headers = headers;

            Content = string.Format("<Hash:{0}> {1} {2}\r\nheaders: {3}\r\nbody: {4}",
                GetHashCode(),
                method,
                URL,
                getHeaderString(headers),
                body);
        }

        /// <summary>
        /// Renders pairs as key=value joined by '&amp;' with no URL encoding, e.g. {a:"1", b:"x y"}
        /// gives "a=1&amp;b=x y"; null or empty input gives the literal "null".
        /// </summary>
        public static string ToStringParameter(Dictionary<string, string> parameter)
        {
            if (parameter == null || parameter.Count == 0)
            {
                return "null";
            }

            Dictionary<string, string> param = new Dictionary<string, string>(parameter);
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in param)
            {
                sb.AppendFormat("{0}={1}&", kv.Key, kv.Value);
            }
            // The count check above guarantees the loop left a trailing '&' to remove.
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }

        /// <summary>
        /// Puts each header on its own tab-indented line as [name]:[value], replacing the values of
        /// keys exactly equal to access-token or Authorization with ***; headers must be non-null
        /// or the foreach throws.
        /// </summary>
        private static string getHeaderString(Dictionary<string, string> headers)
        {
            string ret = "";
            foreach (var pair in headers)
            {
                string value = (pair.Key == "access-token" || pair.Key == "Authorization") ? "***" : pair.Value;
                ret += string.Format("\r\n\t[{0}]:[{1}]", pair.Key, value);
            }

            return ret;
        }

        /// <summary>
        /// Strings pass through and byte arrays are reported by size (a 1024-byte array gives "1024
        /// Length"); other objects use their ToString, and null gives "null".
        /// </summary>
        private static string getBodyString(object body)
        {
            if (body != null)
            {
                if (body is string)
                {
                    return body as string;
                }
                else if (body is byte[])
                {
                    return (body as byte[]).Length.ToString() + " Length";
                }
                else
                {
                    return body.ToString();
                }
            }
            else
            {
                return "null";
            }
        }

        /// <summary>
        /// Omits the timestamp, so the session log line starts with the tag.
        /// </summary>
        public override void Write()
        {
            Log.GetSessionLog().DebugFormat("[{0}] <Hash:{1}> {2} {3}\r\nheaders: {4}\r\nbody: {5}",
                Tag,
                GetHashCode(),
                method,
                URL,
                getHeaderString(headers),
                getBodyString(body));
        }
    }

    class ResponseLog : BIMLog
    {
        public long ping { get; private set; }

        public RestSharp.IRestResponse response { get; protected set; }

        private RequestLog reqLog = null;

        public ResponseLog(RequestLog reqLog, RestSharp.IRestResponse response) : base()
        {
            // Tick difference divided by 1000; a tick is 100 ns, so one unit is 0.1 ms, e.g.
            // entries created 50 ms apart differ by 500,000 ticks, giving a ping of 500. reqLog
            // must be non-null.
            ping = (this.Time.Ticks - reqLog.Time.Ticks) / 1000;
            Tag = "Response";
            this.reqLog = reqLog;
            this.response = response;

            Content = string.Format("<Hash:{0}> StatusCode: {1}, ping: {2}\r\nheaders: {3}\r\nbody: {4}",
                reqLog.GetHashCode(),
                response.StatusCode,
                ping.ToString("D"),
                getHeaderString(response.Headers),
                getBodyString(response));
        }

        /// <summary>
        /// Only a header named exactly Set-Cookie is masked; every other response header value is
        /// printed as it is.
        /// </summary>
        private static string getHeaderString(IList<RestSharp.Parameter> headers)
        {
            string ret = "";
            foreach (var pair in headers)
            {
                object value = pair.Name == "Set-Cookie" ? "***" : pair.Value;
                ret += string.Format("\r\n\t[{0}]:[{1}]", pair.Name, value);
            }

            return ret;
        }

        private static string getBodyString(RestSharp.IRestResponse response)
        {
            if (response.Content != null)
            {
                return response.Content;
            }
            else
            {
                return response.ContentLength.ToString() + " Length";
            }
        }

        public override void Write()
        {
            Log.GetSessionLog().DebugFormat("[{0}] <Hash:{1}> StatusCode: {2}, ping: {3}\r\nheaders: {4}\r\nbody: {5}",
                Tag,
                reqLog.GetHashCode(),
                response.StatusCode,
                ping.ToString("D"),
                getHeaderString(response.Headers),
                getBodyString(response));
        }
    }

    /// <summary>
    /// Tag is the runtime type name and Content the exception's ToString; Write hands the exception
    /// object to the session log's Error instead of the formatted text.
    /// </summary>
    public class ExceptionLog : BIMLog
    {
        public System.Runtime.InteropServices._Exception exception { get; protected set; }

        public ExceptionLog(System.Runtime.InteropServices._Exception ex) : base()
        {
            exception = ex;
            Tag = ex.GetType().ToString();
            Content = ex.ToString();
        }

        public override void Write()
        {
            Log.GetSessionLog().Error(exception);
        }
    }
}

namespace CysaLiaLib.Connection.BIM
{
    public sealed class BIMLogger : IDisposable
    {
        static BIMLogger instance;

        /// <summary>
        /// One static lock for Instance, Close and Write, shared by every BIMLogger object; Write
        /// re-enters it through StartWrite and Close, which Monitor allows on the same thread.
        /// </summary>
        static private object locker = new object();

        private string path;
        private StreamWriter writer;

        public static BIMLogger Instance
        {
            get
            {
                lock (locker)
                {
                    if (instance == null)
                    {
                        // The date is read once, at first access, so a process running past
                        // midnight keeps writing to its first day's file; the relative path
                        // depends on the current directory.
                        string filePath = string.Format("LogFile/BIM_{0}.log", DateTime.Now.ToString("yyyy-MM-dd"));
                        instance = new BIMLogger(filePath);
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Creates an empty file if none exists and disposes the returned stream at once so the
        /// writer can open it later; the LogFile directory must already exist, or File.Create
        /// throws.
        /// </summary>
        public BIMLogger(string filePath)
        {
            path = filePath;

            if (!File.Exists(path))
            {
                File.Create(path).Dispose();
            }
        }

        /// <summary>
        /// Closing first keeps a single writer on the file; append mode keeps earlier entries.
        /// </summary>
        public void StartWrite()
        {
            this.Close();
            writer = new StreamWriter(path, true);
        }

        /// <summary>
        /// Explicit implementation: code holding a BIMLogger calls Close, and a using block reaches
        /// the same code.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Close();
        }

        /// <summary>
        /// Closes and clears the writer under the Write lock; a later Write opens the file again.
        /// </summary>
        public void Close()
        {
            lock (locker)
            {
                if (writer != null)
                {
                    writer.Close();
                    writer = null;
                }
            }
        }

        public void Write(IBIMLog log)
        {
            lock (locker)
            {
                // The first Write, and the first one after a Close, reopen the file here.
                if (writer == null)
                {
                    this.StartWrite();
                }

                string content = log.ToString();
                // Each line of a multi-line entry is written separately, a blank line separates
                // entries, and Flush pushes each entry out before the lock is released.
                var lines = content.Split('\n');
                foreach (var line in lines)
                {
                    writer.WriteLine(line);
                }
                writer.WriteLine();
                writer.Flush();
            }
        }
    }
}
