 
using SQLite;
 
namespace CysaLiaLib.Db
{
    /// <summary>
    /// 操作动态信息
    /// </summary>
    public class OperationNotificationItem
    {
        /// <summary>
        /// Values stored in the type column. A value not listed here reads as a raw int.
        /// </summary>
        public enum ONRType
        {
            unknown = 0,
            add = 1,
            edit = 2,
            delete = 3,
            restore = 4,
        }

        /// <summary>
        /// 动态ID
        /// </summary>
        [PrimaryKey]
        public string id { set; get; }

        /// <summary>
        /// 动态时间
        /// </summary>
        public long time { set; get; }
        /// <summary>
        /// 动态工程Id
        /// </summary>
        public string prjId { set; get; }
        /// <summary>
        /// 动态工程名称
        /// </summary>
        public string prjTitle { set; get; }
        /// <summary>
        /// 操作用户
        /// </summary>
        public string operatorName { set; get; }
        /// <summary>
        /// 动态类型
        /// </summary>
        public int type { set; get; }
        /// <summary>
        /// 变更的正父节点ID
        /// </summary>
        public string parentResId { set; get; }
        /// <summary>
        /// 变更资源ID
        /// </summary>
        public string resId { set; get; }
        /// <summary>
        /// 变更资源名称
        /// </summary>
        public string resName { set; get; }
        /// <summary>
        /// 变更资源路径
        /// </summary>
        public string path { set; get; }
        /// <summary>
        /// 输出信息
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Prints id, parent id, project id and name, path and operator.
            return string.Format("{0}，{1}，{2}，{3}，{4}，{5}",
                id, parentResId, prjId,prjTitle, path, operatorName);
        }
    }
}
