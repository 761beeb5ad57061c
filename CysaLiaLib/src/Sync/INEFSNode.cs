/*
 * Common node contract: identity, name and path, UTC tick times, an OperationCode, and database
 * insert, update and delete. BeginUpdate pairs with EndUpdate, which takes a todb flag.
 */
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.RALRETOWatcher;

namespace CysaLiaLib.Sync
{
    internal interface INEFSNode
    {
        INEFSTree Tree { get; }
        string Id { get; }
        string Name { get; }
        string Path { get; }
        string ParentId { get; }
        long CreationTimeUtcTicks { get; }
        long LastWriteTimeUtcTicks { get; }
        OperationCode OperationCode { get; set; }
        NodeType NodeType { get; }

        void BeginUpdate();
        void EndUpdate(bool todb);
        void DbInsertOrUpdate();
        void DbDelete();
    }
}
