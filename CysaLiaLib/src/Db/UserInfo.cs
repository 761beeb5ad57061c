using SQLite;

namespace CysaLiaLib.Db
{
    /// <summary>
    /// 用户信息结构
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// Stored user record. Its user_tel decides whether the 0.6 upgrade touches that user's
        /// database.
        /// </summary>
        public UserInfo() { }

        /// <summary>
        /// 用户的id
        /// </summary>
        [PrimaryKey]
        [MaxLength(255)]
        public string user_id { set; get; }

        /// <summary>
        /// 用户的昵称
        /// </summary>
        [MaxLength(255)]
        public string true_name { set; get; }

        /// <summary>
        /// 用户名
        /// </summary>
        [MaxLength(255)]
        public string user_name { set; get; }


        /// <summary>
        /// 用户登录手机号
        /// </summary>
        [MaxLength(255)]
        public string user_tel { set; get; }

        /// <summary>
        /// 访问云平台的token，用于鉴权
        /// </summary>
        [MaxLength(255)]
        public string token { set; get; }

        /// <summary>
        /// 刷新token
        /// </summary>
        [MaxLength(255)]
        public string rtoken { set; get; }

        /// <summary>
        /// 文件保存的位置
        /// </summary>
        [MaxLength(1024)]
        public string folder_path { set; get; }

        /// <summary>
        /// 是否为某种登录方式登录的用户上次使用的用户
        /// </summary>
        [MaxLength(1)]
        public bool isLastLogin { set; get; }

        /// <summary>
        /// Prints id, user name and display name.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}，{1}，{2}", user_id, user_name, true_name);
        }
    }
}
