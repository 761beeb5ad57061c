/*
 * Gathers the column names that the table classes share, plus DbColumnAttribute, which tags a
 * property with one of those names. DbColumnAttribute only carries the name for code that reads
 * it. SQLite takes the column name from the property name or from its own Column attribute. Some
 * stored names differ from their constants: CTIME maps to ctimeLocal and PROJECT_ROLE to roleCode.
 */
using System;
using Utility;

using CysaLiaLib.Utility;
using SQLite;

namespace CysaLiaLib.Db
{
    #region Sqlite数据库操作，主要用于保存本地文件路径
    public class DbColName
    {
        public const string ID = "id";
        public const string CLOUD_ID = "cloudId";
        public const string NAME = "name";
        public const string PARENT_ID = "parentId";
        public const string TYPE = "type";
        public const string PATH = "path";
        public const string OPERATION_FLAG = "operationFlag";
        public const string SYNC_FLAG = "syncFlag";
        public const string PROJECT_ID = "projID";
        public const string VERSION = "version";
        public const string CTIME = "ctimeLocal";
        public const string MTIME = "mtimeLocal";
        public const string MD5 = "MD5";
        public const string SIZE = "size";
        public const string HOSTER_NAME = "hosterName";
        public const string PROJECT_ROLE = "roleCode";
        public const string LOCAL_ID = "localID";
        public const string LAST_OPERATOR = "lastOperator";
        public const string ANTI_SPAM = "antiSpam";
        public const string AUTHORITY = "authority";
        public const string LOCK_MAN = "lockMAN";
        public const string LOCK_MAC = "lockMAC";
    }

    /// <summary>
    /// Can be placed on properties only and is inherited. Column holds the name given to the
    /// constructor and cannot be changed afterwards.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class DbColumnAttribute : Attribute
    {
        public string Column { get; private set; }
        public DbColumnAttribute(string col)
        {
            this.Column = col;
        }
    }
    #endregion
}
