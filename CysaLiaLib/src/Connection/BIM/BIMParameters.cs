/*
 * Holds one parameter class per server request: prjId plus the ids, names, checksums and
 * timestamps that request needs. The only behavior is MultiResourceParameter.resIdsToString, which
 * turns its id list into one comma-joined value. MoveParameter extends that class, so a move
 * carries prjId, the id list and pResId.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CysaLiaLib.Connection.BIM
{
    // Request parameters. Each goes JSON -> Dictionary<string, string> -> form fields, so only
    // scalar properties are serialized; lists are flattened by resIdsToString.

    public class CreateFolderParameter
    {
        public string prjId { get; set; }
        public string pResId { get; set; }
        public string resName { get; set; }
        public ResourceType resType { get; set; }
        public long localCreateTs { get; set; }
        public long localModifyTs { get; set; }
    }

    public class ResourceParameter
    {
        public string prjId { get; set; }
        public string resId { get; set; }
    }

    public class MultiResourceParameter
    {
        public string prjId { get; set; }

        /// <summary>
        /// JsonIgnore keeps the list out of the serialized fields. The ids reach the request only
        /// as the string from resIdsToString.
        /// </summary>
        [JsonIgnore]
        public List<string> ResIdList { get; set; } = new List<string>();

        public string resIdsToString()
        {
            // Example: ["a","b"] gives "a,b". A null list and an empty list both give "".
            return ResIdList == null ? "" : string.Join(",", ResIdList);
        }
    }

    public class MoveParameter : MultiResourceParameter
    {
        public string pResId { get; set; }
    }

    public class RenameParameter
    {
        public string prjId { get; set; }
        public string resId { get; set; }
        public string resName { get; set; }
    }

    public class UploadChecksumParameter
    {
        public string prjId { get; set; }
        public string pResId { get; set; }
        public string resId { get; set; }
        public string resName { get; set; }
        public string md5 { get; set; }
        public long size { get; set; }
    }

    public class UpdateFileParameter
    {
        public string prjId { get; set; }
        public string pResId { get; set; }
        public string resId { get; set; }
        public string resName { get; set; }
        /// <summary>
        /// base version the upload replaces
        /// </summary>
        public long version { get; set; }
        public string nosName { get; set; }
        public string md5 { get; set; }
        public long size { get; set; }
        public long localCreateTs { get; set; }
        public long localModifyTs { get; set; }
        public bool directUpload { get; set; }
    }

    public class ResourceTimeParameter
    {
        public string prjId { get; set; }
        public string resId { get; set; }
        public long localCreateTs { get; set; }
        public long localModifyTs { get; set; }
    }

    public class UploadLogParameter
    {
        /// <summary>
        /// The explicit values keep each member's number fixed, even if the members are reordered.
        /// </summary>
        public enum LogType
        {
            Error = 0,
            崩溃自动上传日志 = 1,
            用户反馈 = 2
        }

        public string userId { get; set; }
        public string nosName { get; set; }
        public string fileName { get; set; }
        public string version { get; set; }
        public LogType type { get; set; }
        public string os { get; set; }
        public string content { get; set; }
        public long fileSize { get; set; }
    }

    public class UpdateLogParameter
    {
        public string userLogId { get; set; }
        public string nosName { get; set; }
        public string fileName { get; set; }
        public long fileSize { get; set; }
    }

    public class AuthorizationTokenParameter
    {
        public string accessToken { get; set; }
        public string refreshToken { get; set; }
    }

    public class AuthorizationParameter
    {
        public int type { get; set; }
        public AuthorizationTokenParameter tokenInfo { get; set; }
    }
}
