/*
 * Holds one project as the server describes it, with id as the SQLite primary key. The DbColumn
 * marks tie id, name and hosterName to the shared column names, and ToString joins id and name
 * with a full-width comma.
 */
using SQLite;
using CysaLiaLib.Utility;

namespace CysaLiaLib.Db
{
    public class CloudProjectInfo
    {
        [PrimaryKey()]
        [DbColumn(DbColName.ID)]
        public string id{set; get;}
        [DbColumn(DbColName.NAME)]
        public string name { set; get; } 
        public int status { set; get; } 
        public string tag { set; get; } 
        public string desc { set; get; }
        public string announcement { set; get; }
        public string icon { set; get; } 
        [DbColumn(DbColName.HOSTER_NAME)]
        public string hosterName { set; get; }
        public int roleCode { set; get; }
        
        public override string ToString()
        {
            return string.Format("{0}，{1}", id, name);
        }
    }
}
