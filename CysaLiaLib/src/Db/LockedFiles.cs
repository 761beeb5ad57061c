/*
 * One SQLite row per locked file, keyed by id and holding the file's path and project id, each
 * limited by MaxLength to 255 characters. ToString shows id and path.
 */
using SQLite;

namespace CysaLiaLib.Db
{
    public class LockedFiles
    {

        [PrimaryKeyAttribute]
        public string id 
        {
            get;
            set;
        }
        [MaxLengthAttribute(255)]
        public string path 
        {
            get;
            set;
        }
        [MaxLengthAttribute(255)]
        public string projID 
        {
            get;
            set;
        }

        public override string ToString()
        {
            return string.Format("{0}，{1}", id, path);
        }
    }
}
