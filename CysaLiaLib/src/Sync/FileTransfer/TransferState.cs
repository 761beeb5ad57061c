/*
 * Lifecycle states a transfer task moves through, including pause, failure and removal.
 */
namespace CysaLiaLib.Sync.FileTransfer
{
	public enum TransferState
	{
		未开始,
		进行中,
		暂停,
		停止,
		完成,
		失败,
		主动移除
	}
}
