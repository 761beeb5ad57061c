/*
 * Describes the outcome of sync work through the SyncInfo overrides OperationType, ResourcePath,
 * NewPath and Exception. FailedOperationInfo records which operation failed on which node, with
 * its exception and a BIMResponseCode. FailedMoveOperationInfo adds the destination path.
 * SyncErrorInfo reports an error that affects the whole sync, with a fixed operation type and
 * resource label and no node.
 */
using System;
using CysaLiaLib.PublicInformModules;

using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Utility;

using CysaLiaLib.RALRETOWatcher;
using CysaLiaLib.Operation;

namespace CysaLiaLib.Sync
{
    class FailedOperationInfo : SyncInfo
    {
        OperationType _operationType;
        Exception _ex;
        BIMResponseCode _failReason;

        public override OperationType OperationType
        {
            get { return _operationType; }
        }

        public override string ResourcePath
        {
            // Reads Node.Path on every access, whereas RawPath keeps the value read in the public
            // constructor.
            get { return Node.Path; }
        }

        public override string NewPath
        {
            get { return null; }
        }

        public override Exception Exception
        {
            get { return _ex; }
        }

        public INEFSNode Node
        { get; private set; }

        public string RawPath
        { get; private set; }

        /// <summary>
        /// operation must be non-null, because its OpeType is read here, and node must be non-null,
        /// because its Path is read.
        /// </summary>
        public FailedOperationInfo(INEFSNode node, ISyncOperation operation, Exception ex, BIMResponseCode failReason)
        {
            this.Node = node;
            this._operationType = operation.OpeType;
            this._ex = ex;
            _failReason = failReason;

            RawPath = Node.Path;
        }

        /// <summary>
        /// This constructor does not set RawPath, so RawPath stays null, and the fail reason is
        /// always set to Other.
        /// </summary>
        protected FailedOperationInfo(INEFSNode node, OperationType operationType, Exception ex)
        {
            this.Node = node;
            this._operationType = operationType;
            this._ex = ex;
            _failReason = BIMResponseCode.Other;
        }
    }

    class FailedMoveOperationInfo : FailedOperationInfo
    {
        string _newPath;

        public override string NewPath
        {
            get { return _newPath; }
        }

        public FailedMoveOperationInfo(INEFSNode node, string newPath, ISyncOperation operation, Exception ex, BIMResponseCode failReason)
            :base(node, operation, ex, failReason)
        {
            this._newPath = newPath;
        }

        /// <summary>
        /// Builds an IOException from exMessage with a fixed HResult and passes it through the
        /// protected base constructor, so RawPath stays null here too.
        /// </summary>
        public FailedMoveOperationInfo(INEFSNode node, string newPath, OperationType operationType, string exMessage, BIMResponseCode failReason = BIMResponseCode.Other)
            : base(node, operationType, new System.IO.IOException(exMessage, unchecked((int)0x80070020)))
        {
            this._newPath = newPath;
        }
    }

    /// <summary>
    /// 描述整体的同步相关的信息或错误
    /// </summary>
    class SyncErrorInfo : SyncInfo
    {
        Exception _ex;

        public override OperationType OperationType
        {
            get { return OperationType.同步; }
        }

        public override string ResourcePath
        {
            get { return "CYSALIA云盘"; }
        }

        public override string NewPath
        {
            get { return null; }
        }

        /// <summary>
        /// Returns the result of CommonFunction.FindMostInnerException for the stored exception,
        /// computed on each read, instead of the exception given to the constructor.
        /// </summary>
        public override Exception Exception
        {
            get { return global::Utility.CommonFunction.FindMostInnerException(_ex); }
        }

        public SyncErrorInfo(Exception ex)
        {
            _ex = ex;
        }
    }
}
