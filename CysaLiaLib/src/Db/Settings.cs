/*
 * A key-value row for application settings, keyed by settingName and carrying a free-text memo.
 * ToString joins all three fields with full-width commas.
 */
namespace CysaLiaLib.Db
{
    public class Settings
    {
        [SQLite.PrimaryKey]
        public string settingName 
        {
            get;
            set;
        }

        public string settingValue 
        {
            get;
            set;
        }
        public string settingMemo
        {
            get;
            set;
        }
        public override string ToString()
        {
            return string.Format("{0}，{1}，{2}", settingName, settingValue, settingMemo);
        }

    }
}
