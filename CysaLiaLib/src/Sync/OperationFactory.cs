/*
 * Maps operation types to creator objects and builds sync operations from them: a null second node
 * selects the single-node creator table, and any other call uses the two-node table. The static
 * constructor fills both tables once from an OperationCreatorGenerator. RunOperation attaches
 * failure and success handlers that record or clear entries in the shared SyncInfoContainer, and
 * only then starts the operation.
 */
namespace CysaLiaLib.Sync
{
    using CysaLiaLib.RALRETOWatcher;
    using CysaLiaLib.Utility;
    using System.Collections.Concurrent;

    internal class OperationFactory
    {
        private static readonly ConcurrentDictionary<OperationType, UnitaryCreator> unitaryOperationCreator;
        private static readonly ConcurrentDictionary<OperationType, BinaryCreator> binaryOperationCreator;

        static OperationFactory()
        {
            OperationCreatorGenerator generator = new OperationCreatorGenerator();
            unitaryOperationCreator = generator.GenerateUnitaryCreators();
            binaryOperationCreator = generator.GenerateBinaryCreators();
        }

        public static ISyncOperation GetOperation(OperationType operType, INEFSLocalWatcher fsWatcher, INEFSNode node1, INEFSNode node2 = null)
        {
            // The table is chosen only by whether node2 is null, so a two-node type called without
            // node2 is looked up in the single-node table and, if it is absent there, logged as
            // invalid with null returned.
            if (node2 == null)
            {
                if (!unitaryOperationCreator.ContainsKey(operType))
                {
                    Log.GetDefaultLog().WarnFormat("Invalid operation type: {0}.", operType);
                    return null;
                }
                return unitaryOperationCreator[operType].Create(node1, fsWatcher);
            }
            if (!binaryOperationCreator.ContainsKey(operType))
            {
                Log.GetDefaultLog().WarnFormat("Invalid operation type: {0}.", operType);
                return null;
            }
            return binaryOperationCreator[operType].Create(node1, node2, fsWatcher);
        }

        public static void RunOperation(ISyncOperation oper)
        {
            if (oper != null)
            {
                oper.OnFail += (sender, e) =>
                {
                    CysaLiaLib.PublicInformModules.SyncInfoContainer.Instance.AddFailedInfo(new FailedOperationInfo(e.Node, oper, e.Exception, e.Reason));
                    // When the helper finds a disk-full exception in e.Exception, the sync
                    // controller is also told of a not-enough-space error, on top of the failure
                    // record.
                    if (CysaLiaLib.Common.ExceptionHelper.GetDiskFullException(e.Exception) != null)
                        CysaLiaLib.Controller.SyncController.Instance.OnSyncError(CysaLiaLib.Controller.ErrorType.NOT_ENOUGH_SPACE_EXCEPTION);
                };
                // Success passes RemoveFailedInfo an entry built from the same node and operation,
                // with no exception and a generic response code.
                oper.OnSuccess += (sender, e) => CysaLiaLib.PublicInformModules.SyncInfoContainer.Instance.RemoveFailedInfo(
                    new FailedOperationInfo(e.Node, oper, null, CysaLiaLib.Connection.BIM.BIMResponseCode.Other));
                // The handlers are attached before Run, so events raised during the run reach
                // them; a null operation is skipped with no log.
                oper.Run();
            }
        }
    }
}
