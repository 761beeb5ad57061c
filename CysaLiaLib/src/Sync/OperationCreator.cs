using System;
using CysaLiaLib.RALRETOWatcher;

namespace CysaLiaLib.Sync
{
    /// <summary>
    /// Builds the operation for one node and tags it with its operation type.
    /// </summary>
    internal class UnitaryCreator
    {
        private readonly Func<INEFSNode, INEFSLocalWatcher, ISyncOperation> _func;
        private readonly OperationType _type;

        public UnitaryCreator(Func<INEFSNode, INEFSLocalWatcher, ISyncOperation> func, OperationType type)
        {
            _func = func;
            _type = type;
        }

        public ISyncOperation Create(INEFSNode node, INEFSLocalWatcher watcher)
        {
            var operation = _func(node, watcher);
            operation.OpeType = _type;
            return operation;
        }
    }

    /// <summary>
    /// Builds the operation for a source and a target node and tags it with its operation type.
    /// </summary>
    internal class BinaryCreator
    {
        private readonly Func<INEFSNode, INEFSNode, INEFSLocalWatcher, ISyncOperation> _func;
        private readonly OperationType _type;

        public BinaryCreator(Func<INEFSNode, INEFSNode, INEFSLocalWatcher, ISyncOperation> func, OperationType type)
        {
            _func = func;
            _type = type;
        }

        public ISyncOperation Create(INEFSNode node1, INEFSNode node2, INEFSLocalWatcher watcher)
        {
            var operation = _func(node1, node2, watcher);
            operation.OpeType = _type;
            return operation;
        }
    }
}
