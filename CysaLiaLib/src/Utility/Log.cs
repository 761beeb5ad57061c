/*
 * Wraps log4net. The configuration is loaded lazily on first use and provides two loggers, a
 * general one and a separate session logger. It can report the file of the root file appender.
 * UploadLogFile sends a log file to NOS object storage with a server-issued token, then creates or
 * updates the server record for that upload, blocking on each asynchronous call.
 */
using CysaLiaLib.Connection;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Entity;
using CysaLiaLib.Sync.FileTransfer;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using Microsoft.VisualBasic.Devices;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CysaLiaLib.Utility
{
    public class Log
    {

        /// <summary>
        /// Returns the file of the first FileAppender on the root logger, or an empty string when
        /// the root has none; appenders attached only to named loggers are not considered.
        /// </summary>
        public static string DefaultLogFileName
        {
            get
            {
                return logFilename();
            }
        }

        private static ILog log { get; set; }
        private static ILog sessionLog { get; set; }
        /// <summary>
        /// Shared by both getters. Initialize sets both loggers, so whichever getter runs first
        /// initializes both.
        /// </summary>
        private static object logLocker = new object();

        /// <summary>
        /// Initialize the log.
        /// Normally invoked from one context only.
        /// </summary>
        public static void Initialize()
        {
            // Loads the log4net section from the application's configuration file.
            XmlConfigurator.Configure();
            log = LogManager.GetLogger("App.Logging");
            sessionLog = LogManager.GetLogger("BIMSessionLogger");
        }

        /// <summary>
        /// 返回默认的log
        /// 没有设置appender为那个
        /// </summary>
        /// <returns></returns>
        public static ILog GetDefaultLog()
        {
            // Double-checked initialization: the lock is taken only while the logger is still
            // unset.
            if (log == null)
            {
                lock (logLocker)
                {
                    if (log == null)
                    {
                        Initialize();
                    }
                }
            }
            return log;
        }

        /// <summary>
        /// 返回对于会话期间的日志
        /// 这些日志将进行极限上传
        /// 独立于DefaultLog的日志，有DEBUG INFO ERROR三个级别
        /// </summary>
        /// <returns></returns>
        public static ILog GetSessionLog()
        {
            if (sessionLog == null)
            {
                lock (logLocker)
                {
                    if (sessionLog == null)
                    {
                        Initialize();
                    }
                }
            }
            return sessionLog;
        }

        private static string logFilename()
        {
            // Ensures the repository is configured before its appenders are inspected.
            if (log == null)
            {
                Initialize();
            }
            var fileAppender = ((Hierarchy)LogManager.GetRepository()).Root.Appenders.OfType<FileAppender>().FirstOrDefault();
            return fileAppender != null ? fileAppender.File : string.Empty;
        }

        /// <summary>
        /// 上传log文件到NOS
        /// </summary>
        /// <param name="id">为空时表示新建一条记录；不为空时表示 之前记录存在，追加日志</param>
        /// <param name="filePath">文件名称</param>
        /// <param name="logFileSize">文件大小</param>
        /// <param name="logType">日志类型</param>
        /// <param name="userFeedback">用户反馈内容</param>
        /// <returns>上传记录id</returns>
        public static string UploadLogFile(string id, string filePath, long logFileSize, UploadLogParameter.LogType logType, string userFeedback)
        {
            IBIMSession session = CysaLiaLib.Entity.FactorySet.ComFactory.CreateSession();
            NOSLogToken token = null;
            if (!string.IsNullOrEmpty(filePath))
            {
                // Wait() blocks the calling thread, and a failure of the task surfaces as an
                // AggregateException, since nothing here catches it.
                Task<NOSLogToken> taskGetNosToken = session.GetNOSLogToken(Path.GetFileName(filePath));
                taskGetNosToken.Wait();
                token = taskGetNosToken.Result;
                using (NosHttpUploadFile nosUploadTransfer = new NosHttpUploadFile(GetUrl(), token.Object, token.token, filePath))
                {
                    nosUploadTransfer.Transfer();
                }
            }

            // An empty id creates a new record and returns its id; otherwise the existing record
            // is updated. The update branch reads token and the file name, so passing an id
            // requires a non-empty filePath.
            if (string.IsNullOrEmpty(id))
            {
                string userID = string.Empty;
                if (GlobalResources.CurrentUser != null && GlobalResources.CurrentUser.user_id != null)
                {
                    userID = GlobalResources.CurrentUser.user_id;
                }
                UploadLogParameter para = new UploadLogParameter
                {
                    userId = userID,
                    nosName = token == null ? "" : token.Object,
                    fileName = string.IsNullOrEmpty(filePath) ? "" : Path.GetFileName(filePath),
                    version = GlobalResources.ProductVersion,
                    type = logType,
                    os = string.Format("{0}_{1}", (new Microsoft.VisualBasic.Devices.ComputerInfo()).OSFullName, Environment.Is64BitOperatingSystem ? "64" : "32"),
                    content = userFeedback,
                    fileSize = logFileSize
                };
                Task<string> taskLog = session.UploadLog(para);
                taskLog.Wait();
                return taskLog.Result;
            }
            else
            {
                UpdateLogParameter para = new UpdateLogParameter
                {
                    userLogId = id,
                    nosName = token.Object,
                    fileName = Path.GetFileName(filePath),
                    fileSize = logFileSize
                };

                Task<string> taskLog = session.UpdateLog(para);
                taskLog.Wait();
                return taskLog.Result;
            }

        }

        internal static string GetUrl()
        {
            string url;

            // Read from the program's config file: under Mono the first System.Web call swaps the
            // settings behind ConfigurationManager.AppSettings for empty ones (seen under Mono 6.8).
            var setting = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).AppSettings.Settings["NosUploadUrl"];
            // Falls back to the built-in endpoint when the NosUploadUrl key is missing or has an
            // empty value.
            url = setting != null && !string.IsNullOrEmpty(setting.Value) ? setting.Value : "https://nosup-eastchina1.126.net";
            // Percent-encodes characters that are invalid in a URI, such as spaces, before the
            // address reaches the uploader.
            return Uri.EscapeUriString(url);
        }
    }
}
