/*
 * Cloud root node, like a cloud folder except that its children are typed INEFSCloudTree.
 */
namespace CysaLiaLib.Sync
{
    internal interface INEFSCloudRootNode : INEFSCloudNode, INEFSFolderNode<INEFSCloudTree>
    {
        bool AllowMoveIn { get; }
        bool AllowCreateFolder { get; }
        new INEFSLocalFolderNode LocalNode { get; }

        new INEFSLocalFolderNode ToLocalNode();
    }
}
