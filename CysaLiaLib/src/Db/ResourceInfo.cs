/*
 * Describes one local file or folder as a SQLite row, keyed by a local id, with the server id kept
 * in cloudId. Only RelPath is stored; path rebuilds RootPath plus RelPath and caches the result on
 * its first read. The ProjectInfo constructor lets a project be wrapped as a resource, with the
 * project's id used as both id and projID.
 */
using SQLite;

using CysaLiaLib.Utility;
using System.Security.Cryptography;

namespace CysaLiaLib.Db
{
    /// <summary>
    /// 资源（小文件+文件夹）信息数据结构
    /// </summary>
    public class ResourceInfo
    {
        /// <summary>
        /// 本地资源ID
        /// </summary>
        [PrimaryKey()]
        [DbColumn(DbColName.ID)]
        public string id { set; get; }

        /// <summary>
        /// 服务端资源ID
        /// </summary>
        [DbColumn(DbColName.CLOUD_ID)]
        public string cloudId { set; get; }

        [DbColumn(DbColName.NAME)]
        [MaxLength(255)]
        public string name { set; get; }

        /// <summary>
        /// 父目录ID
        /// </summary>
        [DbColumn(DbColName.PARENT_ID)]
        public string parentId { set; get; }

        /// <summary>
        /// 资源类型
        /// </summary>
        [DbColumn(DbColName.TYPE)]
        public int type { set; get; }

        /// <summary>
        /// 文件大小，单位：字节
        /// </summary>
        [DbColumn(DbColName.SIZE)]
        public long size { set; get; }

        /// <summary>
        /// The setter clears the cache so the next read uses the new RelPath. Setting RelPath
        /// directly, as the ProjectInfo constructor does, leaves any cached value in place.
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
        /// Both path marks name the same stored column, path, which holds the relative form.
        /// </summary>
        [Column(DbColName.PATH)]
        [Indexed]
        public string RelPath { get; set; }

        private string _path = string.Empty;
        /// <summary>
        /// 文件操作状态
        /// </summary>
        [DbColumn(DbColName.OPERATION_FLAG)]
        public int operationFlag { set; get; }
        /// <summary>
        /// 同步状态
        /// </summary>
        [DbColumn(DbColName.SYNC_FLAG)]
        public int syncFlag { set; get; }

        /// <summary>
        /// 所属的工程ID
        /// </summary>
        [DbColumn(DbColName.PROJECT_ID)]
        [MaxLength(255)]
        public string projID { set; get; }

        [DbColumn(DbColName.VERSION)]
        public long version { set; get; }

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

        [DbColumn(DbColName.MD5)]
        public string MD5 { set; get; }

        public ResourceInfo() { }

        /// <summary>
        /// Builds a resource that stands for the project itself, typed as BIMObjectType.Project.
        /// parentId, cloudId and the flags keep their default values.
        /// </summary>
        public ResourceInfo(ProjectInfo projInfo)
        {
            this.id = projInfo.id;
            // The project's stored path is already relative to the root, like RelPath.
            this.RelPath = projInfo.RelPath;
            this.name = projInfo.name;
            this.type = (int)Entity.BIMObjectType.Project;
            this.projID = projInfo.id;
        }

        /// <summary>
        /// MemberwiseClone copies every field, including the cached _path, so the clone returns the
        /// same path until its own path is set.
        /// </summary>
        public ResourceInfo ShallowClone()
        {
            return this.MemberwiseClone() as ResourceInfo;
        }

        public override string ToString()
        {
            return string.Format("{0}，{1}，{2}，{3}",
                id, parentId, cloudId, path
                );
        }
    }
}
