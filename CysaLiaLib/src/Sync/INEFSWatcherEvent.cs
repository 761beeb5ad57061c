/*
 * Watcher event carrying the affected node together with its tree.
 */
namespace CysaLiaLib.Sync
{
	internal interface INEFSWatcherEvent<TNode, TTree> : INEFSEvent where TNode : INEFSNode where TTree : INEFSTree<TNode>
	{
		TNode Node
		{
			get;
		}
		TTree Tree
		{
			get;
		}
	}
}
