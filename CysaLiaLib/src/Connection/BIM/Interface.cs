/*
 * Declares the types the BIM connection layer works in: enums for model detail levels and their
 * bit masks, response codes, project status, anti-spam status and resource kinds. It also declares
 * interfaces for log entries, tokens, response envelopes and IBIMSession, the set of server calls.
 * Enums give explicit numbers where a value is meant to match a plain integer.
 */
using CysaLiaLib.Entity;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CysaLiaLib.Connection.BIM
{
    #region Enums
    public enum BIMModelLevel
    {
        Full,
        Short,
        Micro,
        Nano
    }

    /// <summary>
    /// Each level gets its own bit, equal to 1 &lt;&lt; (int) of the matching BIMModelLevel, so
    /// Full 0 gives 1 and Nano 3 gives 8. The Upper values add up from Full: ShortUpper 3 is
    /// Full|Short, MicroUpper 7 adds Micro, and All 15 adds Nano.
    /// </summary>
    public enum BIMModelLevelMask
    {
        Full = 1,
        Short = 2,
        Micro = 4,
        Nano = 8,
        ShortUpper = 3,
        MicroUpper = 7,
        All = 15,
    }

    public enum BIMParameterType
    {
        Optional,
        Required
    }

    /// <summary>
    /// IResponseModel.code is typed with this enum. A number not listed here still casts to it as
    /// an unnamed value, distinct from Other (-1), so code that matches on it needs a default case.
    /// </summary>
    public enum BIMResponseCode
    {
        SUCCESS = 0,
        SYS_AUTH_LOGIN_EXPIRE = 15012,
        SYS_AUTH_NO_PERMIISON = 15011,
        EXCEED_MAX_DEPTH=20411,
        PROJECT_USER_NOT_IN_PRJ=20601,
        PROJECT_NOT_FOUND=20604,
        PROJET_HAS_ARCHIVED=20608,
        ANTISPAM_TEXT_INPUT_ERROR=21601,
        ANTISPAM_FILE_UPLOAD_ERROR=21602,
        ANTISPAM_FILE_ERROR=21603,
        RESOURCE_NOT_FOUND=20403,
        FILE_RESOURCE_LOCKED=20422,
        FILE_NO_AUTH_OPT_ERROR=20426,
        FILE_FOLDER_NAME_DUPLICATE_ERROR0=20401,
        FILE_FOLDER_NAME_DUPLICATE_ERROR1=20402,
        RESOURCE_NAME_FORMAT_ERROR=20407,
        RESOURCE_TYPE_ERROR=20408,
        RESOURCE_PARENT_SETTING_ERROR=20409,
        RESOURCE_PATH_OVER_MAX_LENGTH=20410,
        RESOURCE_EXTENSION_ERROR=20412,
        LIMIT_PROJECT_CAPACITY_ERROR=21301,
        LIMIT_PROJECT_MEMBER_ERROR=21302,
        RESOURCE_NAME_DUPLICATE_ERROR=20400,
        RESOURCE_NOTCHANGED=20431,
        Other=-1
    }

    /// <summary>
    /// Unknown = 0 is what an unset ProjectStatus field holds.
    /// </summary>
    public enum ProjectStatus
    {
        Unknown = 0,
        Normal = 1,
        Archived = 2,
        Recycle = 3
    }

    public enum ResourceAntiSpamStatus
    {
        Pass,
        Suspected,
        Junk
    }

    /// <summary>
    /// Unknown = 0 is the default, and the numbers 1 to 4 are the same as BIMObjectType List, Card,
    /// Directory and File.
    /// </summary>
    public enum ResourceType
    {
        Unknown=0,
        List=1,
        Card=2,
        Folder=3,
        File=4
    }
    #endregion

    #region Interfaces
    public interface IBIMLog
    {
        DateTime Time { get; }
        string Content { get; }
    }

    public interface IBIMModelLevel
    {
        BIMModelLevel Level { get; }
    }

    /// <summary>
    /// Only GetSResources, GetFileHistory and GetResourceSync return directly; every other member
    /// returns a Task that must be awaited for its result or exception.
    /// </summary>
    public interface IBIMSession
    {
        /// <summary>
        /// Returns a bool, fills resList as an out value, and takes version by ref so a new value
        /// can come back to the caller in the same variable.
        /// </summary>
        bool GetSResources(string prjId, out List<SResource> resList, ref string version);
        List<FileVersionInfo> GetFileHistory(string prjId, string resId);
        Task<List<Project>> GetProjects(ProjectStatus status);
        Resource GetResourceSync(string prjId, string resId, string versionId=null);
        Task<string> GetLoginToken();
        Task<Resource> CreateFolder(CreateFolderParameter parameter);
        Task<bool> LockResource(ResourceParameter parameter, bool @lock);
        Task<Resource> MoveResource(MoveParameter parameter);
        Task<Resource> RenameResource(RenameParameter parameter);
        Task<Resource> UpdateFile(UpdateFileParameter parameter);
        Task DeleteResource(MultiResourceParameter parameter);
        Task<long> GetProjectSize();
        Task<UserInfo> GetUser();
        Task<VersionInfo> CheckAppVersion(string version, string userID);
        Task<bool> Logout();
        Task<NOSFileToken> GetNOSFileToken(UploadChecksumParameter parameter);
        Task<NOSLogToken> GetNOSLogToken(string fileName);
        Task<string> UploadLog(UploadLogParameter parameter);
        Task<string> UpdateLog(UpdateLogParameter parameter);
        Task<string> GetURLOfFile(string prjId, string resId);
        Task<bool> HeartBeat();
        Task<FileChecksum> GetFileChecksum(string prjId, string resId);
        Task<bool> SyncResourceModifyTime(ResourceTimeParameter parameter);
        Task<YXInfo> GetYXInfo();
    }

    public interface INOSToken
    {
        string Object { get; }
        string token { get; }
    }

    public interface IResponseModel
    {
        BIMResponseCode code { get;}
        string error { get;}
        string msg { get;}
        string debugMsg { get;}
        DateTime ts { get; }
        object result { get; }
    }
    #endregion
}
