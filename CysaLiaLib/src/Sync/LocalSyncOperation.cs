using System;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Operation;

namespace CysaLiaLib.Sync
{
    /// <summary>
    /// A cloud change applied on disk. Run waits for the disk work and then reports the outcome
    /// through OnSuccess or OnFail before it returns.
    /// </summary>
    internal class LocalSyncOperation : ISyncOperation
    {
        protected INEFSNode node;
        protected ICloudOperation ope;

        public OperationStream OpeStream
        {
            get { return OperationStream.DownStream; }
        }

        public OperationType OpeType { get; set; }

        public event EventHandler<OperationSuccEventArgs> OnSuccess;

        public event EventHandler<OperationFailEventArgs> OnFail;

        public LocalSyncOperation(INEFSNode node, ICloudOperation ope)
        {
            this.node = node;
            this.ope = ope;
        }

        protected virtual object GetSuccTag()
        {
            return null;
        }

        public void Run()
        {
            try
            {
                ope.Run();
            }
            catch (Exception ex)
            {
                ope.LogError();
                OnFail?.Invoke(this, new OperationFailEventArgs(node, BIMResponseCode.Other, ex));
                return;
            }
            ope.Log();
            OnSuccess?.Invoke(this, new OperationSuccEventArgs(node, GetSuccTag()));
        }
    }

    /// <summary>
    /// A rename on disk; on success the tag is the new name.
    /// </summary>
    internal class LocalRenameOperation : LocalSyncOperation
    {
        public LocalRenameOperation(INEFSNode node, ServerRenameOperation ope)
            : base(node, ope)
        {
        }

        protected override object GetSuccTag()
        {
            return ((ServerRenameOperation)ope).NewName;
        }
    }
}
