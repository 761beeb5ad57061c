// Stand-in for Bim.Model.DB.SpecificUserDB of the maker's platform: the signed-in user's own
// SQLite database.
using System.IO;
using SQLite;

namespace Bim.Model.DB.SpecificUserDB
{
    public static class UserDBHelper
    {
        /// <summary>The open user database.</summary>
        public static SQLiteConnection DBOperator { get; private set; }

        /// <summary>Opens the user database at path, creating the file and its folder when missing.</summary>
        public static void InitDBOperator(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            DBOperator?.Close();
            DBOperator = new SQLiteConnection(path);
        }
    }
}
