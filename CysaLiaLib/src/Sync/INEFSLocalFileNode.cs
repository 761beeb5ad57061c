/*
 * Local file node that makes MD5 and Version settable, adds SyncStatus, and narrows its cloud
 * counterpart to INEFSCloudFileNode.
 */
using CysaLiaLib.RALRETOWatcher;
using System;

namespace CysaLiaLib.Sync
{
    internal interface INEFSLocalFileNode : INEFSLocalNode, INEFSFileNode
    {
        new long Length { get; }
        new string MD5 { get; set; }
        new long Version { get; set; }
        SyncStatus SyncStatus { get; set; }
        new INEFSCloudFileNode CloudNode { get; }

        new INEFSCloudFileNode ToCloudNode();
    }
}
