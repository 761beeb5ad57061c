/*
 * Direction of a sync operation, either downstream or upstream.
 */
namespace CysaLiaLib.Sync
{
	internal enum OperationStream
	{
		DownStream,
		UpStream
	}
}
