/*
 * Base class for sync tree nodes whose DbColumn-tagged properties are mirrored into one of four
 * database tables, chosen by a DbUpdate attribute on the concrete class. On first use it reflects
 * over its own properties, building readers for each column and a cache of the values last
 * written. DbInsertOrUpdate creates the entity type that matches the table, copies every column
 * that has the same name, and writes only if some value's string form differs from the cache. The
 * cache is replaced only after the write returns. BeginUpdate and EndUpdate keep a nesting
 * counter, and both writes and deletes are skipped while it is above zero.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CysaLiaLib.Utility;
using CysaLiaLib.Entity;
using System.IO;
using CysaLiaLib.Db;

namespace CysaLiaLib.Sync
{
    internal abstract class INEFSNodeBase : INEFSNode
    {
        [DbColumn("id")]
        public string Id { get; private set; }

        [DbColumn("name")]
        public string Name { get; protected set; }

        [DbColumn("path")]
        public abstract string Path { get; protected internal set; }

        [DbColumn("parentId")]
        public string ParentId { get; protected set; }

        [DbColumn("ctimeLocal")]
        public abstract long CreationTimeUtcTicks { get; }

        [DbColumn("mtimeLocal")]
        public abstract long LastWriteTimeUtcTicks { get; }

        [DbColumn("operationFlag")]
        public abstract OperationCode OperationCode { get; set; }

        [DbColumn("type")]
        public abstract NodeType NodeType { get; }

        [DbColumn("projID")]
        public abstract string ProjectID { get; }

        public INEFSTree Tree { get; private set; }

        /// <summary>
        /// Nesting depth of BeginUpdate calls; while it is above zero, DbDelete and
        /// DbInsertOrUpdate return without touching the database.
        /// </summary>
        protected int UpdateCounter { get; private set; }

        /// <summary>
        /// Unknow marks "not yet resolved"; the first read of TableType fills this field from the
        /// class attribute.
        /// </summary>
        private TableType _tableType = TableType.Unknow;

        private TableType TableType
        {
            get
            {
                if(_tableType == TableType.Unknow)
                    _tableType = GetDbToUpdate();
                return _tableType;
            }
        }

        private ConcurrentDictionary<string, DbColumnInfo> _columnDict = null;
        /// <summary>
        /// Either lazy property builds both dictionaries together, so the first read of one also
        /// fills the other.
        /// </summary>
        private ConcurrentDictionary<string, DbColumnInfo> ColumnDict
        {
            get
            {
                if (_columnDict == null)
                    CreateAllPropertyWithColumnAttribute();
                return _columnDict;
            }
        }

        /// <summary>
        /// Column name to the value last written. It starts as all null, and null compares as an
        /// empty string, so on the first write a column whose value is null or "" does not count as
        /// changed.
        /// </summary>
        private Dictionary<string, object> _columnValuesDict = null;
        private Dictionary<string, object> ColumnValuesDict
        {
            get
            {
                if (_columnValuesDict == null)
                    CreateAllPropertyWithColumnAttribute();
                return _columnValuesDict;
            }
        }

        public INEFSNodeBase(INEFSTree tree, string id)
        {
            Tree = tree;
            Id = id;
        }

        public void BeginUpdate()
        {
            ++UpdateCounter;
        }

        /// <summary>
        /// The write only goes through if this call brings the counter back to zero; an inner
        /// EndUpdate(true) is stopped by the counter check in DbInsertOrUpdate.
        /// </summary>
        public void EndUpdate(bool todb)
        {
            --UpdateCounter;
            if (todb)
                DbInsertOrUpdate();
        }

        public void DbDelete()
        {
            // && binds tighter than ||, so the delete is skipped while an update is open, or when
            // the tree has a controller with the database disabled. A node with no tree still
            // deletes.
            if(UpdateCounter > 0 || Tree != null && Tree.Controller != null && !Tree.Controller.DbEnabled)
                return;

            using(var db = FactorySet.ComFactory.CreateDBHelper())
            {
                switch (TableType)
                {
                    case TableType.LocalProject:
                        db.DeleteProject(Id);
                        break;
                    case TableType.LocalResource:
                        db.DeleteResource(Id);
                        break;
                    case TableType.CloudProject:
                        db.DeleteCloudProject(Id);
                        break;
                    case TableType.CloudResource:
                        db.DeleteCloudResourceByID(Id);
                        break;
                    default:
                        Log.GetDefaultLog().WarnFormat("Error table type: {0}", TableType);
                        break;
                }
            }
        }

        public void DbInsertOrUpdate()
        {
            // Same guards as DbDelete, plus a skip when the tree reports that this node is not its
            // child.
            if(UpdateCounter > 0 || Tree != null && ((Tree.Controller != null && !Tree.Controller.DbEnabled) || !Tree.IsChild(this)))
                return;

            switch (TableType)
            {
                case TableType.LocalProject:
                    InsertOrUpdateLocalProject();
                    break;
                case TableType.LocalResource:
                    InsertOrUpdateLocalResource();
                    break;
                case TableType.CloudProject:
                    InsertOrUpdateCloudProject();
                    break;
                case TableType.CloudResource:
                    InsertOrUpdateCloudResource();
                    break;
                default:
                    Log.GetDefaultLog().WarnFormat("Error table type: {0}", TableType);
                    break;
            }
        }

        private TableType GetDbToUpdate()
        {
            // With inherit set to true, the attribute may also come from a base class; only the
            // first one found is used.
            DbUpdateAttribute attr = GetType().GetCustomAttributes(typeof(DbUpdateAttribute), true).FirstOrDefault() as DbUpdateAttribute;
            if (attr == null)
                throw new Exception("Cannot find attribute on class: " + GetType().Name);

            return attr.Type;
        }

        private void CreateAllPropertyWithColumnAttribute()
        {
            var columnValueDict = new Dictionary<string, object>();
            var dict = new ConcurrentDictionary<string, DbColumnInfo>();
            // With inherit set to true, Attribute.GetCustomAttributes also finds DbColumn on base
            // declarations of overridden properties, so overrides of the abstract columns such as
            // Path still register.
            foreach(var prop in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attrs = Attribute.GetCustomAttributes(prop, typeof(DbColumnAttribute), true) as DbColumnAttribute[];
                if(attrs.Count() > 0)
                {
                    DbColumnAttribute attr = attrs.First();
                    // TryAdd keeps the first property found for a column name, and later
                    // properties with the same name are dropped.
                    dict.TryAdd(attr.Column, new DbColumnInfo(prop, attr, this));
                    columnValueDict[attr.Column] = null;
                }
            }
            _columnDict = dict;
            _columnValuesDict = columnValueDict;
        }

        private void InsertOrUpdateLocalProject()
        {
            ProjectInfo prjInfo = null;
            // Works on a copy so that the cache changes only after the database call returns. If
            // that call throws, the cache keeps the old values and the next call tries again.
            Dictionary<string, object> lastValues = new Dictionary<string, object>(ColumnValuesDict);
            var changed = CreateDBEntity<ProjectInfo>(ColumnDict, ref lastValues, ref prjInfo);
            if(!changed)
                return;

            using (var db = FactorySet.ComFactory.CreateDBHelper())
            {
                db.InsertOrUpdateProjectInfo(prjInfo);
                _columnValuesDict = lastValues;
            }
        }

        private void InsertOrUpdateLocalResource()
        {
            ResourceInfo resInfo = null;
            Dictionary<string, object> lastValues = new Dictionary<string, object>(ColumnValuesDict);
            var changed = CreateDBEntity<ResourceInfo>(ColumnDict, ref lastValues, ref resInfo);
            if(!changed)
                return;

            using (var db = FactorySet.ComFactory.CreateDBHelper())
            {
                db.InsertOrUpdateResourceInfo(resInfo);
                _columnValuesDict = lastValues;
            }
        }

        private void InsertOrUpdateCloudProject()
        {
            CloudProjectInfo prjInfo = null;
            Dictionary<string, object> lastValues = new Dictionary<string, object>(ColumnValuesDict);
            var changed = CreateDBEntity<CloudProjectInfo>(ColumnDict, ref lastValues, ref prjInfo);
            if(!changed)
                return;

            using (var db = FactorySet.ComFactory.CreateDBHelper())
            {
                db.InsertOrUpdateCloudProjectInfo(prjInfo);
                _columnValuesDict = lastValues;
            }
        }

        private void InsertOrUpdateCloudResource()
        {
            CloudResourceInfo resInfo = null;
            Dictionary<string, object> lastValues = new Dictionary<string, object>(ColumnValuesDict);
            var changed = CreateDBEntity<CloudResourceInfo>(ColumnDict, ref lastValues, ref resInfo);
            if(!changed)
                return;

            using (var db = FactorySet.ComFactory.CreateDBHelper())
            {
                db.InsertOrUpdateCloudResourceInfo(resInfo);
                _columnValuesDict = lastValues;
            }
        }

        /// <summary>
        /// Fills each DbColumn property of T whose column this node also has; entity columns with
        /// no match keep their defaults, and node columns that T lacks are never compared. For
        /// example, if mtimeLocal is cached as 100 and now reads 200, then "100" != "200", so
        /// changed becomes true. lastValues is updated for every matched column, whether it changed
        /// or not.
        /// </summary>
        private bool CreateDBEntity<T>(ConcurrentDictionary<string, DbColumnInfo> columnDict, ref Dictionary<string, object> lastValues,  ref T result) where T : new()
        {
            bool changed = false;
            result = new T();
            foreach(var prop in result.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attrs = Attribute.GetCustomAttributes(prop, typeof(DbColumnAttribute), true) as DbColumnAttribute[];
                if(attrs.Length > 0)
                {
                    DbColumnAttribute attr = attrs[0];
                    if(columnDict.ContainsKey(attr.Column))
                    {
                        var columnValue = columnDict[attr.Column].GetValue();
                        prop.SetValue(result, columnValue);
                        // The comparison is by string form, so values with equal ToString output
                        // count as unchanged, and null equals "".
                        if (!changed && GetObjectString(columnValue) != GetObjectString(lastValues[attr.Column]))
                            changed = true;
                        lastValues[attr.Column] = columnValue;
                    }
                }
            }
            return changed;
        }

        private string GetObjectString(object obj)
        {
            return obj != null ? obj.ToString() : string.Empty;
        }

        /// <summary>
        /// Binds a property to this node instance, so each GetValue reads the current value through
        /// reflection.
        /// </summary>
        private class DbColumnInfo
        {
            private PropertyInfo property;
            private DbColumnAttribute columnAttribute;
            private object instance;

            public DbColumnInfo(PropertyInfo prop, DbColumnAttribute colAttr, object instance)
            {
                property = prop;
                columnAttribute = colAttr;
                this.instance = instance;
            }

            public object GetValue()
            {
                return property.GetValue(instance);
            }
        }
    }
}
