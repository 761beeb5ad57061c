/*
 * Holds the resource list, project, user, version and other server replies as plain property
 * classes. Only SResource has logic: the resource list comes as CSV, whose header line must first
 * be passed to SResource.parseCSVKeys on the same thread, and each data line then goes to the
 * SResource(string) constructor. That constructor matches values to header names by column
 * position and turns the locker columns into a single OperatorInfo in lockedOperators. The other
 * classes are filled by Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CysaLiaLib.Connection.BIM
{
    /// <summary>
    /// One row of the project resource list (CSV, read by header name).
    /// </summary>
    public class SResource
    {
        /// <summary>
        /// One header per thread. A header parsed on a different thread leaves this null here, so
        /// the CSV constructor throws InvalidOperationException.
        /// </summary>
        [ThreadStatic]
        private static string[] csvKeys;

        public string resId { get; set; }
        public string pResId { get; set; }
        public string resName { get; set; }
        public ResourceType resType { get; set; }
        public ResourceAntiSpamStatus antispamStatus { get; set; }
        /// <summary>
        /// UTC ticks
        /// </summary>
        public long localCreateTs { get; set; }
        public long localModifyTs { get; set; }
        public string md5 { get; set; }
        public int roleCd { get; set; }
        public int version { get; set; }
        public long size { get; set; }

        /// <summary>
        /// The one lock store; locker and lockerMac read its first entry.
        /// </summary>
        public List<OperatorInfo> lockedOperators { get; set; }

        /// <summary>
        /// Null both when the list is null and when it is empty; otherwise the first entry.
        /// </summary>
        public OperatorInfo lockedOperator
        {
            get { return lockedOperators == null ? null : lockedOperators.FirstOrDefault(); }
        }

        public string locker
        {
            // Gives "" rather than null, whether there is no operator or the operator's userId is
            // null.
            get { return lockedOperator == null ? "" : lockedOperator.userId ?? ""; }
        }

        public string lockerMac
        {
            get { return lockedOperator == null ? "" : lockedOperator.macAddr ?? ""; }
        }

        public SResource()
        {
            lockedOperators = new List<OperatorInfo>();
        }

        /// <summary>
        /// Value i goes to header column i. The loop stops at the shorter of the two, so missing
        /// trailing cells keep their defaults and extra cells are ignored. Unknown header names are
        /// skipped. Example: header "resId,locker,lockerMac" and line "a1,u7," give resId "a1",
        /// lockUser "u7" and lockMac "".
        /// </summary>
        public SResource(string csvLine) : this()
        {
            if (csvKeys == null)
                throw new InvalidOperationException("csv header not parsed");
            List<string> values = SplitCSVLine(csvLine);
            string lockUser = null, lockMac = null;
            for (int i = 0; i < csvKeys.Length && i < values.Count; i++)
            {
                string v = values[i];
                switch (csvKeys[i])
                {
                    case "resId": resId = v; break;
                    case "pResId": pResId = v; break;
                    case "resName": resName = v; break;
                    // An empty or non-numeric cell gives 0 through ParseInt. The cast accepts any
                    // int, even one that no ResourceType member names.
                    case "resType": resType = (ResourceType)ParseInt(v); break;
                    case "antispamStatus": antispamStatus = (ResourceAntiSpamStatus)ParseInt(v); break;
                    case "localCreateTs": localCreateTs = ParseLong(v); break;
                    case "localModifyTs": localModifyTs = ParseLong(v); break;
                    case "md5": md5 = v; break;
                    case "roleCd": roleCd = ParseInt(v); break;
                    case "version": version = ParseInt(v); break;
                    case "size": size = ParseLong(v); break;
                    case "locker": lockUser = v; break;
                    case "lockerMac": lockMac = v; break;
                }
            }
            // A lock is kept only when the locker cell has text; a MAC address without a user is
            // dropped.
            if (!string.IsNullOrEmpty(lockUser))
            {
                // The platform depends only on the MAC cell: empty gives "WEB", anything else
                // "PC". In the example above the lock is recorded as "WEB".
                lockedOperators.Add(new OperatorInfo() { userId = lockUser, macAddr = lockMac, platform = string.IsNullOrEmpty(lockMac) ? "WEB" : "PC" });
            }
        }

        /// <summary>
        /// Header names are trimmed, so "resId, md5" still matches. Data values are not trimmed.
        /// </summary>
        public static void parseCSVKeys(string header)
        {
            csvKeys = SplitCSVLine(header).Select(k => k.Trim()).ToArray();
        }

        private static int ParseInt(string v)
        {
            int r;
            // Any failure gives 0, whether the cell is empty, not a number, or too large for int.
            return int.TryParse(v, out r) ? r : 0;
        }

        private static long ParseLong(string v)
        {
            long r;
            return long.TryParse(v, out r) ? r : 0;
        }

        /// <summary>
        /// The splitter understands quotes. Commas inside quotes stay in the field, a doubled quote
        /// inside quotes becomes one quote, and the enclosing quotes are dropped. Example:
        /// a,"b,c","d""e" gives [a] [b,c] [d"e]. A quote in the middle of an unquoted field also
        /// switches quoted mode on.
        /// </summary>
        private static List<string> SplitCSVLine(string line)
        {
            var result = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else sb.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { result.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            // The last field is always added. An empty line therefore gives one empty field, and a
            // trailing comma gives a trailing empty field.
            result.Add(sb.ToString());
            return result;
        }
    }

    public class OperatorInfo
    {
        public string userId { get; set; }
        public string macAddr { get; set; }
        public string platform { get; set; }
    }

    public class Resource
    {
        public string resId { get; set; }
        public string pResId { get; set; }
        public string resName { get; set; }
        public ResourceType resType { get; set; }
        public long version { get; set; }
        public string md5 { get; set; }
        public long size { get; set; }
        public long localCreateTs { get; set; }
        public long localModifyTs { get; set; }
        public OperatorInfo lastOptUser { get; set; }
    }

    public class ProjectMemberInfo
    {
        public int roleCd { get; set; }
    }

    public class ProjectAuthor
    {
        public string trueName { get; set; }
    }

    public class Project
    {
        public string prjId { get; set; }
        public string prjTitle { get; set; }
        /// <summary>
        /// Both dates are read through BIMModelDateConverter instead of Newtonsoft's default date
        /// handling.
        /// </summary>
        [JsonConverter(typeof(BIMModelDateConverter))]
        public DateTime createTs { get; set; }
        [JsonConverter(typeof(BIMModelDateConverter))]
        public DateTime modifyTs { get; set; }
        public ProjectMemberInfo memberInfo { get; set; }
        public ProjectAuthor author { get; set; }
    }

    public class FileVersionInfo
    {
        public string versionId { get; set; }
        public long version { get; set; }
        public string md5 { get; set; }
        public long size { get; set; }
        public long createTs { get; set; }
    }

    /// <summary>
    /// The signed-in user as the server gives it (not the stored Db.UserInfo). totalSize in KB.
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// The JSON name "userId" maps to this property despite the different casing.
        /// </summary>
        [JsonProperty("userId")]
        public string userID { get; set; }
        public string trueName { get; set; }
        public string userTel { get; set; }
        public long totalSize { get; set; }
    }

    public class VersionInfo
    {
        /// <summary>
        /// JSON text {"desc": ...}
        /// </summary>
        public string description { get; set; }
        public string link { get; set; }
        public int forced { get; set; }
    }

    public class YXInfo
    {
        public string accid { get; set; }
        public string token { get; set; }
    }

    public class FileChecksum
    {
        public string md5 { get; set; }
        public long size { get; set; }
    }
}
