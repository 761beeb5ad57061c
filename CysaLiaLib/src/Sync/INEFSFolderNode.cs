/*
 * Folder node as a collection of typed children, with generic lookup by name.
 */
using System.Collections.Generic;

namespace CysaLiaLib.Sync
{
    internal interface INEFSFolderNode<TChildNode> : ICollection<TChildNode>, INEFSNode where TChildNode : INEFSNode
    {
        TNode GetNodeByName<TNode>(string name) where TNode : INEFSNode;
    }
}
