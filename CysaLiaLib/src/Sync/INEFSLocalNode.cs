/*
 * Base local node contract, matching the cloud one. It links to a cloud counterpart through
 * CloudId and CloudNode and adds FromFileSystem. It changes through Rename, MoveTo, or Update from
 * a RALRETOInfo.
 */
using CysaLiaLib.RALRETOWatcher;

namespace CysaLiaLib.Sync
{
    internal interface INEFSLocalNode : INEFSNode
    {
        string CloudId { get; set; }
        INEFSCloudNode CloudNode { get; }
        new long CreationTimeUtcTicks { get; }
        new long LastWriteTimeUtcTicks { get; }
        new INEFSLocalTree Tree { get; }
        INEFSLocalFolderNode Parent { get; }
        bool FromFileSystem { get; }

        void Rename(string newName);
        void MoveTo(INEFSLocalFolderNode folderNode);
        void Update(RALRETOInfo info);
        INEFSCloudNode ToCloudNode();
    }
}
