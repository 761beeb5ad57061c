/*
 * Contracts for a synchronised node tree. The non-generic form exposes its id, its creating,
 * created and updating flags, and its controller. The generic form adds typed lookup of nodes by
 * path or id.
 */
using System;

namespace CysaLiaLib.Sync
{
	internal interface INEFSTree : IDisposable
	{
		string Id
		{
			get;
		}
		bool Creating
		{
			get;
		}
		bool Created
		{
			get;
		}
		bool Updating
		{
			get;
		}
		INEFSSyncController Controller
		{
			get;
		}

		event EventHandler<RALRETOTreeEventArgs> NodeChanged;

		bool IsChild(INEFSNode ralretoNode);
	}
	internal interface INEFSTree<TNode> : INEFSTree, IDisposable where TNode : INEFSNode
	{
		bool IsChild(TNode node);

		bool GetNodeByPath<TFNode>(string path, out TFNode node) where TFNode : TNode;

		bool GetNodeById<TFNode>(string id, out TFNode node) where TFNode : TNode;
	}
}
