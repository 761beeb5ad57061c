/*
 * Keeps the signed-in user's profile from the BIM service and mirrors it into the local config
 * database. The profile is fetched synchronously on first use of CurrentUserInfo or on Refresh,
 * and the outcome of that fetch is kept in InfoStatus. The update methods look up the stored row
 * by CurrentUserId, change one field, save it, and copy the same value onto
 * GlobalResources.CurrentUser. Stored rows are read through UserList, which queries the database
 * again on each access.
 */
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Db;
using CysaLiaLib.Utility;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UserInfo = CysaLiaLib.Db.UserInfo;

namespace CysaLia
{
    class UserInfoBox
    {
        ILog log = Log.GetDefaultLog();

        IBIMSession session = new BIMSession();

        /// <summary>
        /// Stays null until a fetch succeeds; a failed fetch leaves it null, so the next
        /// CurrentUserInfo access asks the service again.
        /// </summary>
        CysaLiaLib.Connection.BIM.UserInfo currentUserInfo = null;

        /// <summary>
        /// Used only by UserList; the write paths open their helpers on
        /// GlobalResources.ConfigDataBaseOperator instead.
        /// </summary>
        Utility.DatabaseOperator configDataBaseOperator = new Utility.DatabaseOperator(PathHelper.GetConfigDBPath(), false);

        /// <summary>
        /// Guards currentUserInfo between the lazy getter and Refresh.
        /// </summary>
        private object locker = new object();

        public List<UserInfo> UserList
        {
            get
            {
                // Each read opens a new helper and returns a fresh list, so changes to the
                // returned objects reach the database only through UpdateUserInfo.
                using (BIMDatabaseHelper dbHelper = new BIMDatabaseHelper(configDataBaseOperator))
                {
                    return dbHelper.GetAllUserInfo();
                }
            }
        }
        public CysaLiaLib.Connection.BIM.UserInfo CurrentUserInfo
        {
            get
            {
                // Checked again inside the lock so concurrent first readers cause one blocking
                // service call, not one each.
                if (currentUserInfo == null)
                {
                    lock (locker)
                    {
                        if (currentUserInfo == null)
                        {
                            currentUserInfo = GetUserInfoResultSync();
                        }
                    }
                }
                return currentUserInfo;
            }
        }
        public UserInfoStatus InfoStatus { get; private set; }
        /// <summary>
        /// The service's user id, or the signed-in user's when the service could not give it.
        /// </summary>
        string CurrentUserId
        {
            get
            {
                CysaLiaLib.Connection.BIM.UserInfo userInfo = CurrentUserInfo;
                // Yields null when the fetch failed and no user is signed in; the update methods
                // then look up a null id.
                return userInfo != null ? userInfo.userID : GlobalResources.CurrentUser?.user_id;
            }
        }

        public UserInfoBox()
        {
            // Stays NOT_GET until the first fetch sets OK or a status taken from the failure.
            InfoStatus = UserInfoStatus.NOT_GET;
        }

        /// <summary>
        /// 刷新电话信息等状态
        /// </summary>
        public void Refresh()
        {
            // Replaces the cached profile even when the fetch fails; it then becomes null and the
            // next read fetches again.
            lock (locker)
            {
                currentUserInfo = GetUserInfoResultSync();//刷新
            }

        }

        /// <summary>
        /// 将当前用户信息写入数据库
        /// </summary>
        public void WriteToDB()
        {
            CysaLiaLib.Connection.BIM.UserInfo userInfo = CurrentUserInfo;
            // Each guard logs and returns before the database is opened: a missing profile, phone
            // or id means no row is written.
            if (userInfo == null)
            {
                Log.GetDefaultLog().Error("User Info is null when write user info to database.");
                return;
            }
            if (string.IsNullOrEmpty(userInfo.userTel))
            {
                Log.GetDefaultLog().Warn("User tel is null when write user info to database.");
                return;
            }
            if (string.IsNullOrEmpty(userInfo.userID))
            {
                Log.GetDefaultLog().Warn("userID is null when write user info to database.");
                return;
            }
            UserInfo userData = new UserInfo()
             {
                 user_id = userInfo.userID,
                 true_name = userInfo.trueName,
                 user_tel = userInfo.userTel
             };
            using (BIMDatabaseHelper helper = new BIMDatabaseHelper(GlobalResources.ConfigDataBaseOperator))//确保释放资源
            {

                // Insert for an id not yet stored, otherwise overwrite the stored row, so this
                // path keeps one row per user id.
                if (!IsExistUser(userInfo.userID))
                {
                    helper.InsertUserInfo(userData);
                }
                else
                {
                    helper.UpdateUserInfo(userData);
                }
            }
        }
        /// <summary>
        /// 将用户信息写入数据库
        /// </summary>
        public void WriteToDB(UserInfo userInfo)
        {
            // The passed row is stored as given; its user_id alone picks insert or update.
            using (BIMDatabaseHelper helper = new BIMDatabaseHelper(GlobalResources.ConfigDataBaseOperator))
            {
                if (!IsExistUser(userInfo.user_id))
                {
                    helper.InsertUserInfo(userInfo);
                }
                else
                {
                    helper.UpdateUserInfo(userInfo);
                }
            }
        }

        public void UpdateTokenToDB(string token, string refresh)
        {
            // If the user could not be fetched, the signed-in user's row takes the token.
            string userid = CurrentUserId;
            // When no stored row matches, the method returns before GlobalResources.CurrentUser is
            // touched, so the database and the in-memory user change together or not at all.
            using (BIMDatabaseHelper helper = new BIMDatabaseHelper(GlobalResources.ConfigDataBaseOperator))
            {
                UserInfo userInfo = helper.GetUserInfo(userid);
                if (userInfo == null)
                {
                    Log.GetDefaultLog().WarnFormat("Cannot find userID '{0}' when UpdateTokenToDB.", userid);
                    return;
                }
                userInfo.token = token;
                userInfo.rtoken = refresh;
                helper.UpdateUserInfo(userInfo);
            }
            // The in-memory user is updated separately from the stored row, so the same token pair
            // is copied onto it here.
            if (GlobalResources.CurrentUser!=null)
            {
                GlobalResources.CurrentUser.token = token;
                GlobalResources.CurrentUser.rtoken = refresh;
            }
        }
        /// <summary>
        /// 更新数据库的文件存储地址
        /// </summary>
        public void UpdateRootPathToDB(string rootPath)
        {
            string userid = CurrentUserId;
            using (BIMDatabaseHelper helper = new BIMDatabaseHelper(GlobalResources.ConfigDataBaseOperator))
            {
                UserInfo userInfo = helper.GetUserInfo(userid);
                if (userInfo == null)
                {
                    Log.GetDefaultLog().WarnFormat("Cannot find userID '{0}' when UpdateRootPathToDB.", userid);
                    return;
                }
                userInfo.folder_path = rootPath;
                helper.UpdateUserInfo(userInfo);
            }
            if (GlobalResources.CurrentUser != null)
            {
                GlobalResources.CurrentUser.folder_path = rootPath;
            }
        }
        /// <summary>
        /// 更新最后一次登录的用户
        /// </summary>
        public void UpdateLastLoginToDB(bool isLastLogin)
        {
            string userid = CurrentUserId;
            using (BIMDatabaseHelper helper = new BIMDatabaseHelper(GlobalResources.ConfigDataBaseOperator))
            {
                UserInfo userInfo = helper.GetUserInfo(userid);
                if (userInfo == null)
                {
                    Log.GetDefaultLog().WarnFormat("Cannot find userID '{0}' when UpdateLastLoginToDB.", userid);
                    return;
                }
                userInfo.isLastLogin = isLastLogin;
                helper.UpdateUserInfo(userInfo);
            }
            if (GlobalResources.CurrentUser != null)
            {
                GlobalResources.CurrentUser.isLastLogin = isLastLogin;
            }
        }
        /// <summary>
        /// 当前登录的账户的最后一次登录状态改为true，其他的都改为false
        /// </summary>
        public void UpdateAllLoginStatus()
        {
            // UserList is read before the helper opens, and every row is saved whether or not its
            // flag changed; e.g. with rows A, B, C and current id B, A and C get false and B gets
            // true. A null current id sets every row to false.
            List<UserInfo> users = UserList;
            string userid = CurrentUserId;
            using (BIMDatabaseHelper helper = new BIMDatabaseHelper(GlobalResources.ConfigDataBaseOperator))
            {
                foreach (var user in users)
                {
                    if (user.user_id!=userid)
                    {
                        user.isLastLogin = false;
                    }
                    else//当前
                    {
                        user.isLastLogin = true;
                    }
                    helper.UpdateUserInfo(user);
                }
            }

        }
        /// <summary>
        /// 获取当前用户的数据
        /// </summary>
        public UserInfo GetUserInfoFromDB()
        {
            List<UserInfo> users = UserList;
            CysaLiaLib.Connection.BIM.UserInfo userInfo = CurrentUserInfo;
            using (BIMDatabaseHelper helper = new BIMDatabaseHelper(GlobalResources.ConfigDataBaseOperator))
            {
                foreach (var user in users)
                {
                    // Compares against the cached or freshly fetched current user. Returns null
                    // when that user could not be fetched or has no stored row.
                    if (userInfo != null && user.user_id == userInfo.userID)
                    {
                        return user;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 同步获取用户信息
        /// </summary>
        private CysaLiaLib.Connection.BIM.UserInfo GetUserInfoResultSync()
        {
            log.Info("Get user information sync begin.");
            CysaLiaLib.Connection.BIM.UserInfo userInfo = null;
            try
            {
                // Wait blocks the calling thread until the service replies; a fault surfaces as an
                // AggregateException, which is why the BIMException is looked for as its
                // InnerException.
                Task<CysaLiaLib.Connection.BIM.UserInfo> task = session.GetUser();
                task.Wait();
                userInfo = task.Result;
                InfoStatus = UserInfoStatus.OK;
            }
            catch (Exception error)
            {
                MidContext.Context.Log.Error("Get user information sync failed.", error);
                BIMException inner = error.InnerException as BIMException;
                if (inner != null)
                {
                    // The service's response code is cast directly to UserInfoStatus, so the
                    // status carries that numeric code.
                    InfoStatus = (UserInfoStatus)inner.ResponseCode;
                }
                else
                {
                    InfoStatus = UserInfoStatus.NOT_GET;
                }
                return null;
            }
            log.Info("Get user information sync success.");

            return userInfo;
        }

        /// <summary>
        /// 是否存在用户
        /// </summary>
        bool IsExistUser(string userid)
        {
            // UserList queries the database on each access, so the stored users are read once for
            // the count check and again for the loop.
            if (UserList.Count < 1)
            {
                return false;
            }
            foreach (var user in UserList)
            {
                // Ids compare with ordinal string equality, so a null userid matches only a row
                // whose user_id is null.
                if (user.user_id == userid)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
