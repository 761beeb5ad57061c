/*
 * Describes one server-side file or folder as a SQLite row keyed by the server id. The absolute
 * path is never stored. The path property is ignored by SQLite and converts to and from RelPath,
 * which is the indexed path column. On its first read, path rebuilds the absolute form from
 * GlobalResources.RootPath and caches it.
 */
using SQLite;

using CysaLiaLib.Utility;
using System.Security.Cryptography;

namespace CysaLiaLib.Db
{
    /// <summary>
    /// 云平台资源（小文件+文件夹）信息数据结构
    /// </summary>
    public class CloudResourceInfo
    {
        /// <summary>
        /// 服务端资源ID
        /// </summary>
        [DbColumn(DbColName.ID)]
        [PrimaryKey()]
        public string id {set; get;}

        /// <summary>
        /// 本地资源ID
        /// </summary>
        [DbColumn(DbColName.LOCAL_ID)]
        public string localID {set; get;}

        /// <summary>
        /// 所属的工程ID
        /// </summary>
        [DbColumn(DbColName.PROJECT_ID)]
        public string projID {set; get;}
        [DbColumn(DbColName.NAME)]
        public string name {set; get; }
        [DbColumn(DbColName.PARENT_ID)]
        public string parentId { set; get; }

        [DbColumn(DbColName.TYPE)]
        public int type { set; get; }

        /// <summary>
        /// Setting path clears the cache, so the next read rebuilds it from the root and the new
        /// RelPath. The cache is filled only when it is empty, so a later change to RootPath, or to
        /// RelPath set directly, is not seen until path is set again.
        /// </summary>
        [Ignore]
        [DbColumn(DbColName.PATH)]
        public string path
        {
            get
            {
                if (string.IsNullOrEmpty(_path))
                    _path = GlobalResources.RootPath + RelPath;

                return _path;
            }
            set
            {
                _path = string.Empty;
                RelPath = PathHelper.ToRelativePath(value);
            }
        }

        /// <summary>
        /// SQLite stores this under the column named path, so this Column mark and the path
        /// property's DbColumn mark both refer to the same stored column.
        /// </summary>
        [Column(DbColName.PATH)]
        [Indexed]
        public string RelPath { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        [DbColumn(DbColName.CTIME)]
        public long ctime { set; get; }
        /// <summary>
        /// 修改时间
        /// </summary>
        [DbColumn(DbColName.MTIME)]
        public long mtime { set; get; }
        public string lastOperator {set; get;}
        [DbColumn(DbColName.ANTI_SPAM)]
        public int antiSpamStatus {set; get;}
        [DbColumn(DbColName.OPERATION_FLAG)]
        public int operationFlag {set; get;}
        [DbColumn(DbColName.AUTHORITY)]
        public int authority { set; get; }
        public string folderIcon { set; get; }
        [DbColumn(DbColName.SIZE)]
        public long size { set; get; }
        [DbColumn(DbColName.VERSION)]
        public long version { set; get; }
        [DbColumn(DbColName.MD5)]
        public string MD5 { set; get; }
        /// <summary>
        /// 文件上锁人
        /// </summary>
        [DbColumn(DbColName.LOCK_MAN)]
        public string lockMan { set; get; }
        /// <summary>
        /// 文件上锁机器mac
        /// </summary>
        [DbColumn(DbColName.LOCK_MAC)]
        public string lockMac { set; get; }

        public string downloadURL { set; get; }
        public string NOSObject { set; get; }

        /// <summary>
        /// Cache for path; an empty value means it has not been built yet.
        /// </summary>
        private string _path = string.Empty;
        /// <summary>
        /// ToString reads path, so calling it fills the cache as a side effect.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}，{1}，{2}",
                id, parentId, path
                );
        }

    }
}
