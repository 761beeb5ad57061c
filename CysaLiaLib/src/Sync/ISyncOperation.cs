/*
 * One runnable sync step with a direction and a settable operation type, reporting success or
 * failure through events.
 */
using System;

namespace CysaLiaLib.Sync
{
	internal interface ISyncOperation
	{
		OperationStream OpeStream
		{
			get;
		}

		OperationType OpeType
		{
			get;
			set;
		}

		event EventHandler<OperationSuccEventArgs> OnSuccess;

		event EventHandler<OperationFailEventArgs> OnFail;

		void Run();
	}
}
