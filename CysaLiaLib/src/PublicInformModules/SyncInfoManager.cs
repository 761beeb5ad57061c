using CysaLiaLib.Sync.FileTransfer;
using System.Collections.Generic;
using System.Linq;

namespace CysaLiaLib.PublicInformModules
{
    /// <summary>
    /// What the client lists in its sync details: failures and file transfers.
    /// </summary>
    public class SyncInfoManager
    {
        public IEnumerable<SyncInfo> GetAllFailedInfo()
        {
            return SyncInfoContainer.Instance.GetAllFailedInfo();
        }

        public IEnumerable<FileTransferInfo> GetAllFileTransferInfo()
        {
            return FileTransferMgr.Instance.GetAllTasks().Select(t => (FileTransferInfo)new DetailFileTransferInfo(t)).ToList();
        }
    }
}
