/*
 * Static helpers shared across the library. They read positive integers from app settings and hash
 * files through overloads that go from path to FileInfo to an open stream. They find which
 * processes hold a file by running handle.exe and parsing its output, and test whether a file can
 * be opened exclusively. They also run a loop capped at the processor count, gather recent
 * Application event log entries from fixed sources, and dump an object's public fields and
 * properties as text. The helpers share no state.
 */
namespace CysaLiaLib.Common
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;
    using System.Linq.Expressions;
    using Utility;
    using System.Security.Cryptography;

    /// <summary>
    /// 常用帮助类
    /// </summary>
    static class UtilityHelper
    {
        #region Config配置相关

        /// <summary>
        /// 从配置文件获取预配置的整形数字，并且转换为正数
        /// 如果 小于或等于0 则使用默认的数字
        /// </summary>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int GetAppSettingIntValue(string key, int defaultValue)
        {
            // Any failure is caught and yields defaultValue, such as non-numeric text
            // (FormatException) or a value beyond Int32 range (OverflowException).
            try
            {
                int result = 0;
                // A missing key gives null, which takes the default branch below.
                string strValue = ConfigurationManager.AppSettings[key];
                if (!string.IsNullOrWhiteSpace(strValue))
                {
                    result = Convert.ToInt32(strValue);
                    // Values below 1 are replaced, e.g. "0" or "-5" give defaultValue while "12"
                    // gives 12.
                    result = result < 1 ? defaultValue : result;
                }
                else
                    result = defaultValue;

                return result;
            }
            catch
            {
                return defaultValue;
            }
        }

        #endregion

        #region 文件相关
        /// <summary>
        /// 依据文件名得到文件的md5码
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetFileMD5(string filePath)
        {
            return GetFileMD5(new FileInfo(filePath));
        }

        /// <summary>
        /// 依据文件对象得到文件的md5码
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        public static string GetFileMD5(FileInfo fileInfo)
        {
            // FileShare.ReadWrite lets the file be hashed while other processes still have it open
            // for reading or writing. The stream is disposed after hashing.
            using (var fs = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return GetFileMD5(fs);
            }
        }
        /// <summary>
        /// 依据文件流对象得到文件的md5码
        /// </summary>
        /// <param name="fs"></param>
        /// <returns></returns>
        public static string GetFileMD5(FileStream fs)
        {
            using (var md5Obj = MD5.Create())
            {
                // Hashing runs from the stream's current position to its end, so a stream passed
                // in directly must be at the start to get a whole-file digest.
                var data = md5Obj.ComputeHash(fs);
                // Produces 32 lowercase hex characters with no separators.
                return BitConverter.ToString(data).Replace("-", string.Empty).ToLower();
            }
        }

        /// <summary>
        /// 依据文件名得到文件的Hash码
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetFileHash(string filePath)
        {
            return GetFileHash(new FileInfo(filePath));
        }
        /// <summary>
        /// 依据文件对象得到文件的Hash码
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        public static string GetFileHash(FileInfo fileInfo)
        {
            using (var fs = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return GetFileHash(fs);
            }
        }
        /// <summary>
        /// 依据文件流对象得到文件的Hash码
        /// </summary>
        /// <param name="fs"></param>
        /// <returns></returns>
        public static string GetFileHash(FileStream fs)
        {
            using (var hashAlgorithm = HashAlgorithm.Create())
            {
                var data = hashAlgorithm.ComputeHash(fs);
                // Unlike the MD5 form, this keeps BitConverter's uppercase, hyphen-separated byte
                // pairs.
                return BitConverter.ToString(data);
            }
        }
        #endregion

        #region 进程相关
        /// <summary>
        /// 获取占用文件的进程名
        /// </summary>
        /// <param name="fileName">文件路径</param>
        /// <returns></returns>
        public static List<string> GetOccupationProcessName(string fileName)
        {
            try
            {
                using var process = new Process();
                process.StartInfo.FileName = "handle.exe";
                // Quotes are stripped from the path and it is wrapped in one pair, so a path with
                // spaces stays a single argument. A null name becomes an empty one.
                process.StartInfo.Arguments = "\"" + (fileName ?? string.Empty).Replace("\"", string.Empty) + "\" /accepteula";
                // UseShellExecute must be false for standard output to be redirected. If
                // handle.exe cannot be started, the catch below handles it.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                // Output is read to its end before waiting for exit, so the tool never blocks on a
                // full pipe buffer.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Only CRLF line breaks split the output, and blank lines are dropped.
                var outputArr = output.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var operationPidArr = outputArr.Where(s => s.Contains(" pid: "));
                var operationNames = new List<string>();
                foreach (var line in operationPidArr)
                {
                    // The text before the first " pid: " is taken as the process name, e.g.
                    // "notepad.exe pid: 1234 type: File" yields "notepad.exe". Duplicates are
                    // skipped, keeping first-seen order.
                    var opName = line.Split(new string[] { " pid: " }, StringSplitOptions.None)[0];
                    if (!operationNames.Contains(opName))
                        operationNames.Add(opName);
                }
                return operationNames;
            }
            catch
            {
                // An empty result therefore means either that no holder was reported or that the
                // check itself failed.
                return new List<string>();
            }
        }
        /// <summary>
        /// 判断文件是否已经被占用了
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool IsOccupied(string fileName)
        {
            return IsOccupied(new FileInfo(fileName));
        }

        public static bool IsOccupied(FileInfo fileInfo)
        {
            try
            {
                // FileShare.None fails if any other handle is open on the file. On success the
                // stream is closed at once and false is returned.
                using (fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return false;
                }
            }
            catch
            {
            }
            // Every exception counts as occupied, so a missing file or denied access also returns
            // true.
            return true;
        }
        #endregion

        #region 并行
        public static void ParallelForEach<TSource>(IEnumerable<TSource> source, Action<TSource> handler)
        {
            // Blocks until every item is handled. Exceptions thrown by handler surface together as
            // an AggregateException.
            Parallel.ForEach(source, new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount }, handler);
        }
        #endregion

        #region 日志
        /// <summary>
        /// Getting application event information.
        /// </summary>
        /// <returns>The collection of application event information.</returns>
        public static string GetApplicationEventLog()
        {
            //Instance of event viewer component. 
            using EventLog eventLog = new EventLog();
            //Set component's object to Application.
            eventLog.Log = "Application";
            //Declaration of object of type EventLogEntry and EventLogEntryCollection.
            EventLogEntryCollection eventLogEntryCollection;

            // Entries covers the whole Application log. The age and source filters below are
            // applied one entry at a time.
            eventLogEntryCollection = eventLog.Entries;

            var strBuilder = new StringBuilder();
            //Perform a loop in all events
            foreach (EventLogEntry value in eventLogEntryCollection)
            {
                //If time from event creation is greater than 3 days, skip the event.
                if ((DateTime.Now - value.TimeGenerated).TotalDays > 3)
                {
                    continue;
                }

                // Source names are compared exactly and case-sensitively against four fixed
                // values.
                if ("CysaLia" == value.Source.ToString() || "CysaLiaMonitor" == value.Source.ToString() || "LiveUpdate" == value.Source.ToString() || "StartFromVirtualDiskIcon" == value.Source.ToString())
                {
                    // Each matching entry adds four lines: type, date, time and source. The
                    // entry's message text is not included.
                    strBuilder.AppendLine("类型：" + value.EntryType.ToString() + ";");
                    strBuilder.AppendLine("日期" + value.TimeGenerated.ToLongDateString() + ";");
                    strBuilder.AppendLine("时间" + value.TimeGenerated.ToLongTimeString() + ";");
                    strBuilder.AppendLine("来源" + value.Source.ToString() + ";");
                }
            }
            // An empty string means no entries from these sources in the last three days.
            return strBuilder.ToString();
        }
        #endregion

        /// <summary>
        /// This extension method reflects over TObject, the compile-time type, so members added by
        /// a derived class are missed when it is called through a base-typed variable. Public
        /// instance and static fields come first, then public properties, each followed by "|". For
        /// example, field Id=5 and property Name="a" give "Id:5|Name:a|", or "5|a|" with hasName
        /// false. A null value prints as empty.
        /// </summary>
        public static string ToStringEx<TObject>(this TObject obj, bool hasName = true) where TObject : class
        {
            if (obj == null)
                return string.Empty;
            var memberInfos = new List<MemberInfo>();
            memberInfos.AddRange(typeof(TObject).GetFields());
            memberInfos.AddRange(typeof(TObject).GetProperties());
            var result = new StringBuilder();
            foreach (var member in memberInfos)
            {
                if (hasName)
                {
                    // A member whose read throws, such as an indexer needing arguments or a
                    // failing getter, contributes the caught exception's message. For a getter,
                    // that is the reflection wrapper's message, not the inner one.
                    try
                    {
                        if (member is FieldInfo)
                            result.AppendFormat("{0}:{1}|", member.Name, (member as FieldInfo).GetValue(obj));
                        else
                            result.AppendFormat("{0}:{1}|", member.Name, (member as PropertyInfo).GetValue(obj));
                    }
                    catch (Exception ex)
                    {
                        result.AppendFormat("{0}:{1}|", member.Name, ex.Message);
                    }
                }
                else
                {
                    try
                    {
                        if (member is FieldInfo)
                            result.AppendFormat("{0}|", (member as FieldInfo).GetValue(obj));
                        else
                            result.AppendFormat("{0}|", (member as PropertyInfo).GetValue(obj));
                    }
                    catch (Exception ex)
                    {
                        result.AppendFormat("{0}|", ex.Message);
                    }
                }
            }

            return result.ToString();
        }
    }
}
