/*
 * Carries the node a sync operation succeeded on, plus an optional untyped tag such as a token or
 * resource result; the one-argument constructor leaves the tag null.
 */
namespace CysaLiaLib.Sync
{
    using System;

    internal class OperationSuccEventArgs : EventArgs
    {
        public OperationSuccEventArgs(INEFSNode node) : this(node, null)
        {
        }

        public OperationSuccEventArgs(INEFSNode node, object tag)
        {
            this.Node = node;
            this.Tag = tag;
        }

        public INEFSNode Node { get; private set; }

        public object Tag { get; private set; }
    }
}
