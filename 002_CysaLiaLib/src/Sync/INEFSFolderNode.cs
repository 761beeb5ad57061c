using System.Collections.Generic;

namespace CysaLiaLib.Sync
{
    /// <summary>
    /// A folder node that is also a collection of its child nodes.
    /// </summary>
    internal interface INEFSFolderNode<TFileNode> : ICollection<TFileNode>, INEFSNode where TFileNode : INEFSNode
    {
        TNode GetNodeByName<TNode>(string name) where TNode : INEFSNode;
    }
}
