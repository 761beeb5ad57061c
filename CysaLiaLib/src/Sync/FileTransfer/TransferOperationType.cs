/*
 * Lists four transfer operation kinds; the last two members reuse the DownloadNew and UpdateLocal
 * values.
 */
namespace CysaLiaLib.Sync.FileTransfer
{
	public enum TransferOperationType
	{
		UploadNew,
		UpdateCloud,
		DownloadNew,
		UpdateLocal,
		任务新建 = DownloadNew,
		用户发起 = UpdateLocal
	}
}
