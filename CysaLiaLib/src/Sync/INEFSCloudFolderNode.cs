/*
 * Cloud folder node holding INEFSCloudNode children, adding move-in and create-folder permissions
 * and narrowing its local counterpart to INEFSLocalFolderNode.
 */
using CysaLiaLib.RALRETOWatcher;

namespace CysaLiaLib.Sync
{
    internal interface INEFSCloudFolderNode : INEFSCloudNode, INEFSFolderNode<INEFSCloudNode>
    {
        bool AllowMoveIn { get; }
        bool AllowCreateFolder { get; }
        new INEFSLocalFolderNode LocalNode { get; }

        new INEFSLocalFolderNode ToLocalNode();
    }
}
