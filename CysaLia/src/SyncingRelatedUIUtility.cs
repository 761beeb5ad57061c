using System.Collections.Generic;
using System.IO;
using System.Linq;
using CysaLiaLib.PublicInformModules;
using CysaLiaLib.ResourcesStatus;
using CysaLiaLib.Utility;

namespace CysaLia
{
    /// <summary>
    /// What the tray panel shows about syncing: whether everything is in step, and which files are
    /// being analysed or synced.
    /// </summary>
    static class SyncingRelatedUIUtility
    {
        /// <summary>
        /// True when no transfer runs, no operation has failed, no file is being analysed and no
        /// resource is marked syncing.
        /// </summary>
        public static bool IsSynchronized()
        {
            SyncInfoManager syncInfoManager = new SyncInfoManager();
            if (syncInfoManager.GetAllFileTransferInfo().Any() || syncInfoManager.GetAllFailedInfo().Any())
                return false;

            string[] analyzing = GlobalResources.MyController.AnalyzingFileList;
            if (analyzing != null && analyzing.Length > 0)
                return false;

            return ResourcesStatus.Instance.GetAllSyncingResourceFromTree(1).Count == 0;
        }

        /// <summary>
        /// Up to max file names from the analysed files, else from the syncing ones; "" when there
        /// are none.
        /// </summary>
        public static string GetAnalyzingText(string[] analyzing, List<string> syncing, int max)
        {
            IEnumerable<string> names = (analyzing != null && analyzing.Length > 0) ? analyzing : syncing;
            if (names == null)
                return "";
            return string.Join(", ", names.Take(max).Select(p => Path.GetFileName(p.TrimEnd('/', '\\'))));
        }
    }
}
