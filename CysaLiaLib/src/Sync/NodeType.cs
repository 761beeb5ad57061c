/*
 * Node kinds with fixed values: File is 4 and Folder is 3.
 */
namespace CysaLiaLib.Sync
{
	public enum NodeType
	{
		File = 4,
		Folder = 3
	}
}
