namespace CysaLiaLib.Sync.FileTransfer
{
	public enum TransferOperationType
	{
		UploadNew,
		UpdateCloud,
		DownloadNew,
		UpdateLocal
	}
}
