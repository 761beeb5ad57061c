/*
 * Contract for the controller that builds a local tree and a cloud tree and synchronises them,
 * reporting through events. CreateTree and Synchronize take CancelSyncEventArgs. FileAnalyzing and
 * FileAnalyzed bracket work on the file named by AnalyzingFile. BeginUpdate and EndUpdate are
 * called as a pair around changes to one tree.
 */
using System;
namespace CysaLiaLib.Sync
{
	internal interface INEFSSyncController : IDisposable
	{
		bool Created
		{
			get;
		}
		string AnalyzingFile
		{
			get;
		}
		bool Running
		{
			get;
		}
		bool IncrementalMode
		{
			get;
		}
		INEFSLocalTree LocalTree
		{
			get;
		}
		INEFSCloudTree CloudTree
		{
			get;
		}
		bool DbEnabled
		{
			get;
		}

		event EventHandler<CancelSyncEventArgs> CreateTree;

		event EventHandler<EventArgs> CreatedChanged;

		event EventHandler<CancelSyncEventArgs> Synchronize;

		event EventHandler<SyncEventArgs> OnStarted;

		event EventHandler<SyncEventArgs> OnStopped;

		event EventHandler<SyncErrorEventArgs> OnSyncError;

		event EventHandler<FileAnalyzingEventArgs> FileAnalyzing;

		event EventHandler<FileAnalyzingEventArgs> FileAnalyzed;

		void Start();

		void Stop();

		void BeginUpdate(INEFSTree tree);

		void EndUpdate(INEFSTree tree);
	}
}
