/*
 * Local folder node holding INEFSLocalNode children, with its cloud counterpart narrowed to a
 * folder.
 */
using CysaLiaLib.RALRETOWatcher;

namespace CysaLiaLib.Sync
{
    internal interface INEFSLocalFolderNode : INEFSLocalNode, INEFSFolderNode<INEFSLocalNode>
    {
        new INEFSCloudFolderNode CloudNode { get; }

        new INEFSCloudFolderNode ToCloudNode();
    }
}
