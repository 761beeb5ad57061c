/*
 * Runs a wrapped upload-token operation as a cloud sync step, stores the token that operation
 * exposes once its Run returns, and passes that token as the tag of the success event arguments it
 * builds for listeners.
 */
namespace CysaLiaLib.Sync
{
    using CysaLiaLib.Connection.BIM;
    using CysaLiaLib.Operation;

    internal class CloudGetNOSTokenOperation : CloudSyncOperation
    {
        private GetUploadTokenOperation localOpe;
        private NOSFileToken tokenInfo;

        public CloudGetNOSTokenOperation(INEFSNode node, GetUploadTokenOperation ope)
            : base(node, ope)
        {
            this.localOpe = ope;
        }

        protected override OperationSuccEventArgs GetSuccArg()
        {
            return new OperationSuccEventArgs(this.node, this.tokenInfo);
        }

        protected override void InternalRun()
        {
            this.localOpe.Run();
            this.tokenInfo = this.localOpe.TokenInfo;
        }
    }
}
