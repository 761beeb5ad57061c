using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace CysaLiaLib.PublicInformModules
{
    /// <summary>
    /// File names that are never synced: appSetting FilteredFile, names separated by ';' or ','.
    /// </summary>
    public class FileFilter
    {
        private static readonly Lazy<FileFilter> instance = new Lazy<FileFilter>(() => new FileFilter());
        private readonly HashSet<string> names;

        public static FileFilter Instance
        {
            get { return instance.Value; }
        }

        private FileFilter()
        {
            // From the program's config file (ConfigurationManager.AppSettings loses it under Mono
            // once System.Web is used).
            var element = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["FilteredFile"];
            string setting = element == null ? "" : element.Value ?? "";
            names = new HashSet<string>(setting.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes a name or a path.
        /// </summary>
        public bool ShallFilter(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath))
                return false;
            return names.Contains(Path.GetFileName(nameOrPath));
        }
    }
}
