/*
 * Describes a local project as a SQLite row. id is the local primary key, cloudId is the required
 * server id, and the path is stored relative to GlobalResources.RootPath in the indexed path
 * column. Unlike the resource classes, path is rebuilt from RootPath on every read, so a change to
 * RootPath shows at once.
 */
using SQLite;
using CysaLiaLib.Utility;

namespace CysaLiaLib.Db
{
    /// <summary>
    /// 工程（项目）信息结构
    /// </summary>
    public class ProjectInfo
    {
        /// <summary>
        /// hosterName starts empty rather than null.
        /// </summary>
        public ProjectInfo()
        {
            hosterName = "";
        }

        /// <summary>
        /// 本地工程ID
        /// </summary>
        [DbColumn(DbColName.ID)]
        [PrimaryKey()]
        public string id { set; get; }

        /// <summary>
        /// 服务端工程ID
        /// </summary>
        [DbColumn(DbColName.CLOUD_ID)]
        [NotNull]
        public string cloudId { set; get; }

        /// <summary>
        /// Ignored by SQLite. The getter joins RootPath and RelPath by plain concatenation, so
        /// their separators must already fit together.
        /// </summary>
        [Ignore]
        [DbColumn(DbColName.PATH)]
        public string path
        {
            get
            {
                return GlobalResources.RootPath + RelPath;
            }
            set
            {
                RelPath = PathHelper.ToRelativePath(value);
            }
        }

        [Column(DbColName.PATH)]
        [Indexed]
        public string RelPath { get; set; }

        /// <summary>
        /// 工程名称
        /// </summary>
        [MaxLength(255)]
        [DbColumn(DbColName.NAME)]
        public string name { set; get; }

        /// <summary>
        /// 工程所属用户真实姓名
        /// </summary>
        [MaxLength(255)]
        public string hosterName { set; get; }

        /// <summary>
        /// 权限角色
        /// </summary>
        [DbColumn(DbColName.PROJECT_ROLE)]
        public int projectRole { set; get; }

        /// <summary>
        /// 创建时间
        /// </summary>
        [DbColumn(DbColName.CTIME)]
        public long ctimeLocal { set; get; }

        /// <summary>
        /// 修改时间
        /// </summary>
        [DbColumn(DbColName.MTIME)]
        public long mtimeLocal { set; get; }

        public override string ToString()
        {
            return string.Format("ID：{0}，CloudID：{1}，{2}", id, cloudId, path);
        }
    }
}
