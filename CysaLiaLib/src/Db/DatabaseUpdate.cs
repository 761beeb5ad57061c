/*
 * Brings each user's SQLite database up to the 0.6 layout at startup and tracks the layout version
 * in a hidden text file in the app data folder. UpdateDatabase first refuses to go on when that
 * file names a version newer than the product. It then runs the 0.6 step only when the product is
 * at least 0.6 and the recorded version is below it, and it records 0.6 when the step succeeds.
 * The 0.6 step gives every project and resource row a fresh GUID as its id, moves the old id into
 * cloudId, and rebuilds parent links from paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Utility;

using CysaLiaLib.Utility;
using System.Windows.Forms;
using SQLite;

namespace CysaLiaLib.Db
{
    public class DatabaseUpdate
    {
        /// <summary>
        /// Returns false and shows a message when CompareVersion of the product against the stored
        /// version gives -1. A missing file leaves dbVersion at "0". Example: a product at 0.5 with
        /// a file holding 0.6 returns false.
        /// </summary>
        static private bool AvoidCurrentVersionLowerThanDBVersion(out string dbVersion)
        {
            dbVersion = "0";
            string appDataPath = PathHelper.GetAppDataPath();
            if(!Directory.Exists(appDataPath))
                Directory.CreateDirectory(appDataPath);
            string versionFile = Path.Combine(appDataPath, PathHelper.DatabaseVersionFileName);
            if (File.Exists(versionFile))
            {
                StreamReader versionReader = new StreamReader(versionFile);
                dbVersion = versionReader.ReadLine();
                versionReader.Close();
                if (!string.IsNullOrEmpty(dbVersion) && CommonFunction.CompareVersion(GlobalResources.ProductVersion, dbVersion) == -1) 
                {
                    CysaLiaLib.Utility.Log.GetDefaultLog().InfoFormat("Current version is lower than local database version ({0}, {1})", GlobalResources.ProductVersion, dbVersion);
                    CysaLiaMessageBox.ShowSync("avoidCurrentVersionLowerThanFormer", null, GlobalResources.ProductVersion, dbVersion);
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Returns false, leaving the version file as it was, when the version check fails or the
        /// 0.6 step throws; the user sees a message in both cases. With no version file the stored
        /// version is "0". If "0" compares below "0.6", a 0.6-or-later product runs the step once
        /// and writes 0.6, and later starts skip the step.
        /// </summary>
        static public bool UpdateDatabase()
        {
            string currentDbVersion;
            if (!AvoidCurrentVersionLowerThanDBVersion(out currentDbVersion))//版本冲突立即返回
                return false;

            //如果当前应用的版本比较新
            if (CommonFunction.CompareVersion(GlobalResources.ProductVersion, "0.6") > -1
                && CommonFunction.CompareVersion(currentDbVersion, "0.6") == -1)
            {
                try
                {
                    UpdateDatabase0_6();
                }
                catch (Exception ex)
                {
                    Log.GetDefaultLog().ErrorFormat("Update database to {0} failed. Exception: {1}", "0.6", ex.Message);
                    CysaLiaMessageBox.ShowSync("updateDatabaseFailed", null, "0.6");
                    return false;
                }
                WriteVersionToFile("0.6");
            }

            return true;
        }
        /// <summary>
        /// Creates the app data folder if needed, writes the version as the file's first line,
        /// closes the writer before the stream, and marks the file hidden.
        /// AvoidCurrentVersionLowerThanDBVersion reads that first line back.
        /// </summary>
        static private void WriteVersionToFile(string version)
        {
            string appDataPath = PathHelper.GetAppDataPath();
            if (!Directory.Exists(appDataPath))
                Directory.CreateDirectory(appDataPath);
            string versionFile = Path.Combine(appDataPath, PathHelper.DatabaseVersionFileName);

            FileStream writeStream = new FileStream(versionFile, FileMode.OpenOrCreate);
            StreamWriter dbVersionWriter = new StreamWriter(writeStream);
            dbVersionWriter.WriteLine(version);
            dbVersionWriter.Close();
            writeStream.Close();
            File.SetAttributes(versionFile, FileAttributes.Hidden);
        }

        /// <summary>
        /// A separate copy of the 0.6 layout, mapped by Table to the live ResourceInfo table, so
        /// the migration does not depend on the current ResourceInfo class. After the step, cloudId
        /// holds the server id that id used to hold.
        /// </summary>
        [Table("ResourceInfo")]
        class ResourceInfo0_6
        {
            [PrimaryKey]
            public string id { get; set; }
            public string cloudId { get; set; }
            [MaxLength(255)]
            public string name { get; set; }
            public string parentId { get; set; }
            public int type { get; set; }
            [Indexed]
            public string path { get; set; }
            public int operationFlag { get; set; }
            public int syncFlag { get; set; }
            [MaxLength(255)]
            public string projID { get; set; }
            public long version { get; set; }
            public long ctimeLocal { get; set; }
            public long mtimeLocal { get; set; }
            public string MD5 { get; set; }
        }
        /// <summary>
        /// The same for the ProjectInfo table at 0.6. Its path and cloudId are what the id swap and
        /// the parent-link pass rely on.
        /// </summary>
        [Table("ProjectInfo")]
        class ProjectInfo0_6
        {
            [PrimaryKey()]
            public string id { get; set; }
            [NotNull]
            public string cloudId { get; set; }
            [MaxLength(255)]
            public string path { get; set; }
            [MaxLength(255)]
            public string name { get; set; }
            [NotNull]
            [MaxLength(255)]
            public string hosterName { get; set; }
            public int roleCode { get; set; }
        }
        /// <summary>
        /// Does nothing unless the config database exists. When it does, it installs the config
        /// operator globally and reads all users. For each user with a phone number whose database
        /// file exists, it opens a connection and begins a transaction. These transactions stay
        /// open until every user has been processed, and only the final loop ends them and closes
        /// the connections.
        /// </summary>
        static private void UpdateDatabase0_6()//cloudID -> ID
        {
            string configDbFile = PathHelper.GetConfigDBPath();//首先获取配置文件的路径
            if (File.Exists(configDbFile))
            {
                //数据库操作
                DatabaseOperator op = new DatabaseOperator(PathHelper.GetConfigDBPath(), false);
                GlobalResources.ConfigDataBaseOperator = op;
                //获取当前配置文件中的全部用户
                using (BIMDatabaseHelper bimDbOp = new BIMDatabaseHelper(op))
                {
                    List<DatabaseOperator> projAndResDbOpList = new List<DatabaseOperator>();
                    List<UserInfo> userList = bimDbOp.GetAllUserInfo();
                    foreach (UserInfo user in userList)
                    {
                        if (user == null || string.IsNullOrEmpty(user.user_tel))
                            continue;

                        string specificUserDbPath = PathHelper.GetSpecificUserDBPath(user);
                        if (File.Exists(specificUserDbPath))
                        {
                            DatabaseOperator dbOp = new DatabaseOperator(specificUserDbPath, false);
                            dbOp.ConnectDB();
                            dbOp.BeginTransaction();
                            projAndResDbOpList.Add(dbOp);
                            // The row count is taken before the rename and sets how many GUIDs are
                            // made, one per existing project row.
                            int projTableRowCount = dbOp.GetTableRowCount<ProjectInfo0_6>();
                            // Renaming the old table lets CreateTable build a fresh ProjectInfo
                            // table with the 0.6 columns; the rows are copied back in afterwards.
                            string sql = "ALTER TABLE ProjectInfo RENAME TO _ProjectInfo;";
                            dbOp.Execute(sql);
                            sql = "CREATE TABLE _Guid (newId varchar primary key not null);";
                            dbOp.Execute(sql);
                            // The _Guid rows get rowids 1..n, which the join below pairs with the
                            // old rows by their rank in rowid order. Example: 3 projects with
                            // rowids 1,3,4 (one row deleted earlier) get three fresh GUIDs.
                            for (int i = 0; i < projTableRowCount; i++)
                            {
                                sql = "insert into _guid (newId) values (?);";
                                dbOp.Execute(sql, Guid.NewGuid().ToString());
                            }
                            dbOp.CreateTable<ProjectInfo0_6>();
                            // Numbers the old rows by rowid order and pairs each with the GUID
                            // whose _Guid rowid equals that number. The new row takes the GUID as
                            // id and the old id as cloudId. ROW_NUMBER needs window-function
                            // support in the SQLite in use.
                            sql = string.Format("insert into {0} (id, cloudId,\r\nname, path, hosterName, roleCode) " +
                                "SELECT newId, id,\r\nname, path, hosterName, roleCode FROM _Guid JOIN (SELECT *, ROW_NUMBER() OVER (ORDER BY rowid) AS rowNo FROM _ProjectInfo) on _Guid.rowid = rowNo;",
                                DatabaseOperator.GetTableName<ProjectInfo0_6>());
                            dbOp.Execute(sql);
                            // Both temporary tables are dropped so that the _ProjectInfo and _Guid
                            // names are free for the resource pass.
                            sql = "Drop table _ProjectInfo;";
                            dbOp.Execute(sql);
                            sql = "Drop table _Guid;";
                            dbOp.Execute(sql);

                            // The resource table goes through the same count, rename, GUID and
                            // copy steps as the project table.
                            int resTableRowCount = dbOp.GetTableRowCount<ResourceInfo0_6>();
                            sql = "ALTER TABLE ResourceInfo RENAME TO _ResourceInfo;";
                            dbOp.Execute(sql);
                            sql = "CREATE TABLE _Guid (newId varchar primary key not null);";
                            dbOp.Execute(sql);
                            for (int i = 0; i < resTableRowCount; i++)
                            {
                                sql = "insert into _guid (newId) values (?);";
                                dbOp.Execute(sql, Guid.NewGuid().ToString());
                            }
                            dbOp.CreateTable<ResourceInfo0_6>();
                            // parentId, operationFlag and syncFlag are not in the column list, so
                            // they take the column default; the loop below fills in parentId.
                            sql = string.Format("insert into {0} (id, cloudId,\r\nname, path, projID, version, type, ctimeLocal, mtimeLocal, MD5) " +
                                "SELECT newId, id,\r\nname, path, projID, version, type, ctimeLocal, mtimeLocal, MD5 FROM _Guid JOIN (SELECT *, ROW_NUMBER() OVER (ORDER BY rowid) AS rowNo FROM _ResourceInfo) on _Guid.rowid = rowNo;",
                                DatabaseOperator.GetTableName<ResourceInfo0_6>());
                            dbOp.Execute(sql);
                            // Finds each resource's parent by path: the folder above res.path is
                            // looked up first among resources, then among projects, and the
                            // match's new id is stored. If neither matches, parentId keeps the
                            // value the insert gave it. Example: res.path C:\Work\P\A\b.txt gives
                            // the parent path C:\Work\P\A, which must equal a stored path exactly.
                            List<ResourceInfo0_6> allResInDb = dbOp.QueryAll<ResourceInfo0_6>(item => true);
                            foreach (ResourceInfo0_6 res in allResInDb)
                            {
                                string parentPath = new DirectoryInfo(res.path).Parent.FullName;
                                ResourceInfo0_6 parentRes = dbOp.QueryFirst<ResourceInfo0_6>(item => item.path == parentPath);
                                if (parentRes != null)
                                {
                                    res.parentId = parentRes.id;
                                }
                                else
                                {
                                    ProjectInfo0_6 projRes = dbOp.QueryFirst<ProjectInfo0_6>(item => item.path == parentPath);
                                    if (projRes != null)
                                    {
                                        res.parentId = projRes.id;
                                    }
                                }
                                // Types 1 and 2 both become 3; every other type value is kept as
                                // it is.
                                if (res.type == 1 || res.type == 2)
                                    res.type = 3;
                                // Update writes the row back by its primary key, which is now the
                                // new GUID id.
                                dbOp.Update<ResourceInfo0_6>(res);
                            }

                            sql = "Drop table _ResourceInfo;";
                            dbOp.Execute(sql);
                            sql = "Drop table _Guid;";
                            dbOp.Execute(sql);
                        }
                    }

                    // Each user database's transaction is ended and its connection closed only
                    // here, after all users have been processed.
                    foreach (DatabaseOperator userDbOp in projAndResDbOpList)
                    {
                        userDbOp.EndTransaction();
                        userDbOp.CloseConnection();
                    }

                    Log.GetDefaultLog().InfoFormat("database been updated to 0.6");
                }

            }
        }
    }
}
