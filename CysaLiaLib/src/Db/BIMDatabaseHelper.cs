/*
 * Wraps a DatabaseOperator in one method per table action; each method makes a single call on it,
 * apart from the merge in UpdateUserInfo and the path checks in GetFolderType. Settings are rows
 * keyed by name whose values are stored as invariant-culture strings. They are converted back to
 * the requested type, and the given default is used when a row is missing or cannot be read.
 * Transactions are passed straight through: BeginTransaction, then EndTransaction with commit or
 * rollback.
 */
using CysaLiaLib.Entity;
using CysaLiaLib.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using Utility;

namespace CysaLiaLib.Db
{
    /// <summary>
    /// Reads and writes the client's tables: users (config.db), settings, local and cloud
    /// projects and resources (the user's database). It works on a shared DatabaseOperator and
    /// connects it when needed; Dispose leaves the operator to its owner.
    /// </summary>
    public class BIMDatabaseHelper : IDisposable
    {
        /// <summary>
        /// These names are the row keys in the Settings table. Renaming one makes its reads fall
        /// back to the default, because the row stored under the old name is no longer found.
        /// </summary>
        private const string NotificationWindowSetting = "NotificationWindow";
        private const string ProxyEnableSetting = "ProxyEnable";
        private const string ProxyAddressSetting = "ProxyAddress";
        private const string ProxyPortSetting = "ProxyPort";
        private const string ProxyCredentialEnableSetting = "ProxyCredentialEnable";
        private const string ProxyUserSetting = "ProxyUser";
        private const string ProxyPwdSetting = "ProxyPwd";

        /// <summary>
        /// Every method works through this operator, and Dispose does nothing to it.
        /// </summary>
        private readonly DatabaseOperator op;

        /// <summary>
        /// On the current user's database.
        /// </summary>
        public BIMDatabaseHelper() : this(GlobalResources.UserDataBaseOperator)
        {
        }

        /// <summary>
        /// A null operator throws ArgumentNullException. This also applies to the parameterless
        /// constructor while GlobalResources.UserDataBaseOperator is null.
        /// </summary>
        public BIMDatabaseHelper(DatabaseOperator databaseOperator)
        {
            if (databaseOperator == null)
                throw new ArgumentNullException("databaseOperator");
            op = databaseOperator;
        }

        public void Dispose()
        {
        }

        public void BeginTransaction()
        {
            op.BeginTransaction();
        }

        public void EndTransaction(bool commit)
        {
            op.EndTransaction(commit);
        }

        #region users (config.db)
        public List<UserInfo> GetAllUserInfo()
        {
            // The always-true filter returns every row.
            return op.QueryAll<UserInfo>(u => true);
        }

        public UserInfo GetUserInfo(string userId)
        {
            return op.Find<UserInfo>(userId);
        }

        public void InsertUserInfo(UserInfo user)
        {
            op.Insert(user);
        }

        /// <summary>
        /// Token, refresh token and root folder that the given row leaves null keep their stored
        /// values.
        /// </summary>
        public void UpdateUserInfo(UserInfo user)
        {
            // The stored row is looked up by user_id. Only when it exists do the null fields take
            // its values. Example: stored token "t1" and a new token of null keep "t1", while an
            // empty string is not null and replaces it. Other fields are written as given.
            UserInfo stored = op.Find<UserInfo>(user.user_id);
            if (stored != null)
            {
                user.token = user.token ?? stored.token;
                user.rtoken = user.rtoken ?? stored.rtoken;
                user.folder_path = user.folder_path ?? stored.folder_path;
            }
            op.Update(user);
        }
        #endregion

        #region settings
        public bool NotificationWindowEnabled()
        {
            // Without a row, notification windows count as enabled.
            return GetSetting(NotificationWindowSetting, true);
        }

        public void SetNotificationWindowEnabled(bool enabled)
        {
            SetSetting(NotificationWindowSetting, enabled);
        }

        public bool proxyEnable
        {
            get { return GetSetting(ProxyEnableSetting, false); }
            set { SetSetting(ProxyEnableSetting, value); }
        }

        public string proxyAddress
        {
            get { return GetSetting(ProxyAddressSetting, ""); }
            set { SetSetting(ProxyAddressSetting, value); }
        }

        public int proxyPort
        {
            // Without a row, or with an unreadable value, the port is 0.
            get { return GetSetting(ProxyPortSetting, 0); }
            set { SetSetting(ProxyPortSetting, value); }
        }

        public bool proxyCredentialEnable
        {
            get { return GetSetting(ProxyCredentialEnableSetting, false); }
            set { SetSetting(ProxyCredentialEnableSetting, value); }
        }

        public string proxyUser
        {
            get { return GetSetting(ProxyUserSetting, ""); }
            set { SetSetting(ProxyUserSetting, value); }
        }

        public string proxyPwd
        {
            get { return GetSetting(ProxyPwdSetting, ""); }
            set { SetSetting(ProxyPwdSetting, value); }
        }

        /// <summary>
        /// Example: the stored "True" gives true and "8080" gives 8080. A missing row, a null value
        /// or a FormatException ("abc" read as int, or "" read as bool) gives defaultValue. An
        /// OverflowException, such as "99999999999" read as int, is not caught and reaches the
        /// caller.
        /// </summary>
        private T GetSetting<T>(string name, T defaultValue)
        {
            Settings setting = op.Find<Settings>(name);
            if (setting == null || setting.settingValue == null)
                return defaultValue;
            try
            {
                return (T)Convert.ChangeType(setting.settingValue, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }

        private void SetSetting(string name, object value)
        {
            // InsertOrReplace both creates and overwrites a row, so one setter call serves both
            // cases. Booleans are stored as "True" or "False". A null value is stored as "", which
            // GetSetting returns as "" for strings but as the default for bool and int.
            op.InsertOrReplace(new Settings() { settingName = name, settingValue = Convert.ToString(value, CultureInfo.InvariantCulture) });
        }
        #endregion

        #region local projects and resources
        public void InsertOrUpdateProjectInfo(ProjectInfo info)
        {
            // One call serves both new and changed rows.
            op.InsertOrReplace(info);
        }

        public void InsertOrUpdateResourceInfo(ResourceInfo info)
        {
            op.InsertOrReplace(info);
        }

        public void DeleteProject(string id)
        {
            op.Delete<ProjectInfo>(id);
        }

        public void DeleteResource(string id)
        {
            op.Delete<ResourceInfo>(id);
        }

        public List<ProjectInfo> GetAllProjects()
        {
            return op.QueryAll<ProjectInfo>(p => true);
        }

        /// <summary>
        /// By local id, or by the server's id.
        /// </summary>
        public ProjectInfo GetProjectInfoByID(string id)
        {
            // Matches either column. If one row's id equals another row's cloudId, the row
            // returned is whichever QueryFirst finds first.
            return op.QueryFirst<ProjectInfo>(p => p.id == id || p.cloudId == id);
        }

        public List<ResourceInfo> GetAllResourcesOfProject(string projID)
        {
            return op.QueryAll<ResourceInfo>(r => r.projID == projID);
        }

        public List<ResourceInfo> GetAllFoldersInfo()
        {
            // The type column holds the enum's int value, so the enum is cast to int and the rows
            // are compared with that number.
            int folder = (int)BIMObjectType.Directory;
            return op.QueryAll<ResourceInfo>(r => r.type == folder);
        }

        public ResourceInfo GetResourceInfo(string path)
        {
            // Stored rows are matched in PathHelper.ToRelativePath form, so the caller passes the
            // full path.
            string relPath = PathHelper.ToRelativePath(path);
            return op.QueryFirst<ResourceInfo>(r => r.RelPath == relPath);
        }

        public ResourceInfo GetFileResourceInfo(string path)
        {
            string relPath = PathHelper.ToRelativePath(path);
            int file = (int)BIMObjectType.File;
            return op.QueryFirst<ResourceInfo>(r => r.RelPath == relPath && r.type == file);
        }

        /// <summary>
        /// BIMObjectType of a folder: root, no-sync folder, project, the stored resource type, or
        /// Null when unknown.
        /// </summary>
        public int GetFolderType(string path)
        {
            // GetFullPath plus trimming the trailing separator make "X\Root\" and "X\Root" compare
            // equal. The comparison itself is ordinal and case-sensitive. Root and the no-sync
            // folder are checked only when their settings are not empty.
            string full = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            if (!string.IsNullOrEmpty(GlobalResources.RootPath) && full == System.IO.Path.GetFullPath(GlobalResources.RootPath).TrimEnd(System.IO.Path.DirectorySeparatorChar))
                return (int)BIMObjectType.Root;
            if (!string.IsNullOrEmpty(GlobalResources.NoSyncFolderPath) && full == System.IO.Path.GetFullPath(GlobalResources.NoSyncFolderPath).TrimEnd(System.IO.Path.DirectorySeparatorChar))
                return (int)BIMObjectType.NoSync;
            string relPath = PathHelper.ToRelativePath(full);
            // The project table is checked before the resource table, so a path found in both
            // reports Project.
            if (op.QueryFirst<ProjectInfo>(p => p.RelPath == relPath) != null)
                return (int)BIMObjectType.Project;
            ResourceInfo res = op.QueryFirst<ResourceInfo>(r => r.RelPath == relPath);
            // The stored type is returned as it is, so a file path reports File even though the
            // method speaks of folders.
            return res != null ? res.type : (int)BIMObjectType.Null;
        }
        #endregion

        #region cloud projects and resources
        /// <summary>
        /// The cloud tables mirror the local ones: the same insert-or-replace, delete by id and
        /// per-project query.
        /// </summary>
        public void InsertOrUpdateCloudProjectInfo(CloudProjectInfo info)
        {
            op.InsertOrReplace(info);
        }

        public void InsertOrUpdateCloudResourceInfo(CloudResourceInfo info)
        {
            op.InsertOrReplace(info);
        }

        public void DeleteCloudProject(string id)
        {
            op.Delete<CloudProjectInfo>(id);
        }

        public void DeleteCloudResourceByID(string id)
        {
            op.Delete<CloudResourceInfo>(id);
        }

        public List<CloudResourceInfo> GetAllCloudResourcesOfProject(string projID)
        {
            // Rows of other projects are excluded by projID, so a project id with no rows gives an
            // empty list.
            return op.QueryAll<CloudResourceInfo>(r => r.projID == projID);
        }
        #endregion
    }
}
