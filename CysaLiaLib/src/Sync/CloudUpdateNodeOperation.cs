/*
 * Runs a wrapped local upload operation as a cloud sync step, keeps the Resource that operation
 * reports after its Run returns, and hands that Resource to success listeners as the tag of the
 * event arguments.
 */
namespace CysaLiaLib.Sync
{
    using CysaLiaLib.Connection.BIM;
    using CysaLiaLib.Operation;

    internal class CloudUpdateNodeOperation : CloudSyncOperation
    {
        private LocalUploadOperation localOpe;
        private Resource resInfo;

        public CloudUpdateNodeOperation(INEFSNode node, LocalUploadOperation ope)
            : base(node, ope)
        {
            this.localOpe = ope;
        }

        protected override OperationSuccEventArgs GetSuccArg()
        {
            return new OperationSuccEventArgs(this.node, this.resInfo);
        }

        protected override void InternalRun()
        {
            this.localOpe.Run();
            this.resInfo = this.localOpe.ResInfo;
        }
    }
}
