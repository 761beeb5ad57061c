/*
 * Cloud tree that is itself a cloud folder node. It finds nodes by LocalId, or by MD5, where one
 * MD5 can match several files, and updates itself from a Project.
 */
using CysaLiaLib.Connection.BIM;
using System;
using System.Collections.Generic;

namespace CysaLiaLib.Sync
{
    internal interface INEFSCloudTree : INEFSTree<INEFSCloudNode>, INEFSTree, IDisposable, INEFSCloudFolderNode
    {
        new string Id { get; }
        INEFSLocalTree LocalTree { get; }

        bool GetNodeByLocalId<TNode>(string localId, out TNode node) where TNode : INEFSCloudNode;
        bool GetNodeByMD5(string md5, out IEnumerable<INEFSCloudFileNode> nodes);
        void Update(Project project);
    }
}
