/*
 * Kinds of sync operation, covering local and cloud node changes, file locking, transfers, token
 * retrieval and sync.
 */
namespace CysaLiaLib.Sync
{
	public enum OperationType
	{
		本地新建文件夹,
		本地修改节点重命名,
		本地修改节点名为冲突名,
		本地修改节点名为其他名称,
		本地节点移动,
		本地移动节点到未同步,
		本地节点删除,
		锁定本地文件,
		解锁本地文件,
		锁定云端文件,
		解锁云端文件,
		云端新建节点,
		云端删除节点,
		云端节点改名,
		云端文件更新,
		云端移动节点,

		本地回滚删除,

		下载文件,
		上传文件,
		获取NOSToken,

		同步
	}
}
