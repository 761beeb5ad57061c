/*
 * Runs a local operation as an upward sync step and reports its outcome as one of two events. Run
 * calls InternalRun, which subclasses may replace. On an exception it logs the error, derives a
 * response code and raises OnFail. Otherwise it logs and raises OnSuccess with the argument
 * GetSuccArg builds.
 */
using System;
using CysaLiaLib.Common;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Operation;

namespace CysaLiaLib.Sync
{
    /// <summary>
    /// A local change sent to the server. Run waits for the server's answer and then reports the
    /// outcome through OnSuccess or OnFail before it returns.
    /// </summary>
    internal class CloudSyncOperation : ISyncOperation
    {
        protected INEFSNode node;
        private ILocalOperation ope;

        public OperationStream OpeStream
        {
            get { return OperationStream.UpStream; }
        }

        public OperationType OpeType { get; set; }

        public event EventHandler<OperationSuccEventArgs> OnSuccess;

        public event EventHandler<OperationFailEventArgs> OnFail;

        public CloudSyncOperation(INEFSNode node, ILocalOperation ope)
        {
            this.node = node;
            this.ope = ope;
        }

        /// <summary>
        /// Subclasses may override this to do other work; any exception it throws becomes OnFail in
        /// Run.
        /// </summary>
        protected virtual void InternalRun()
        {
            ope.Run();
        }

        protected virtual OperationSuccEventArgs GetSuccArg()
        {
            return new OperationSuccEventArgs(node);
        }

        public void Run()
        {
            try
            {
                InternalRun();
            }
            catch (Exception ex)
            {
                if (ope != null)
                    ope.LogError();
                // Only a BIMException returned by FindMostInnerException yields a specific code;
                // any other exception is reported as BIMResponseCode.Other.
                var inner = global::Utility.CommonFunction.FindMostInnerException(ex) as BIMException;
                var code = inner != null ? ExceptionHelper.HandleResponseException(inner) : BIMResponseCode.Other;
                OnFail?.Invoke(this, new OperationFailEventArgs(node, code, ex));
                return;
            }
            if (ope != null)
                ope.Log();
            OnSuccess?.Invoke(this, GetSuccArg());
        }
    }
}
