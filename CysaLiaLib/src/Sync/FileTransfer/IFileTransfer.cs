/*
 * Describes one cancellable file transfer, exposing its file name, offset, total size and running
 * flag.
 */
using System;

namespace CysaLiaLib.Sync.FileTransfer
{
	internal interface IFileTransfer : IDisposable
	{
		string FileName
		{
			get;
		}
		long Offset
		{
			get;
		}
		long Size
		{
			get;
		}
		bool IsRunning
		{
			get;
		}

		void Transfer();

		void CancelTransfer();
	}
}
