/*
 * Describes a pausable, restartable upload or download task for one cloud file node. It exposes
 * the task's state, progress, last exception, temp file name, MD5 and last failure time. It raises
 * events when the task starts, stops, pauses, fails or completes.
 */
using System;

namespace CysaLiaLib.Sync.FileTransfer
{
	internal interface IFileTransferTask : IDisposable
	{
		TransferState State
		{
			get;
		}
		TransferTaskType TaskType
		{
			get;
		}
		TransferOperationType TransferType
		{
			get;
		}
		double Progress
		{
			get;
		}
		Exception Exception
		{
			get;
		}
		INEFSFileNode FileNode
		{
			get;
		}
		string TempFileName
		{
			get;
		}
		string MD5
		{
			get;
		}
		DateTime LastFailTime
		{
			get;
		}

		event EventHandler<EventArgs> OnStarted;

		event EventHandler<EventArgs> OnStopped;

		event EventHandler<EventArgs> OnPaused;

		event EventHandler<FileTransferTaskFailEventArgs> OnFail;

		event EventHandler<EventArgs> OnComplete;

		void Start();

		void Restart();

		void Pause();

		void Stop();

		void Reset();
	}
}
