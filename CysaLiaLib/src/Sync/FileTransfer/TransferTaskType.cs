/*
 * Direction of a transfer task: Up for upload, Down for download.
 */
namespace CysaLiaLib.Sync.FileTransfer
{
	public enum TransferTaskType
	{
		Up,
		Down
	}
}
