/*
 * Cloud file node adding Locker, LockerMac, Lock and UnLock, with LocalNode and ToLocalNode
 * narrowed to INEFSLocalFileNode.
 */
using CysaLiaLib.RALRETOWatcher;

namespace CysaLiaLib.Sync
{
    internal interface INEFSCloudFileNode : INEFSCloudNode, INEFSFileNode
    {
        string Locker { get; }
        string LockerMac { get; }
        new INEFSLocalFileNode LocalNode { get; }

        void UnLock();
        void Lock();
        new INEFSLocalFileNode ToLocalNode();
    }
}
