/*
 * Local tree that is itself a local folder node and exposes the INEFSLocalWatcher. It finds nodes
 * by CloudId, or by MD5, where one MD5 can match several files.
 */
using CysaLiaLib.RALRETOWatcher;
using System;
using System.Collections.Generic;

namespace CysaLiaLib.Sync
{
    internal interface INEFSLocalTree : INEFSTree<INEFSLocalNode>, INEFSTree, IDisposable, INEFSLocalFolderNode
    {
        new string Id { get; }
        INEFSLocalWatcher FileWatcher { get; }
        INEFSCloudTree CloudTree { get; }

        bool GetNodeByCloudId<TNode>(string cloudId, out TNode node) where TNode : INEFSLocalNode;
        bool GetNodeByMD5(string md5, out IEnumerable<INEFSLocalFileNode> nodes);
    }
}
