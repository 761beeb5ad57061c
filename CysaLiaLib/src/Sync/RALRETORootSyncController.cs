using CysaLiaLib.RALRETOWatcher;

namespace CysaLiaLib.Sync
{
    /// <summary>
    /// Holds the sync root itself: no cloud tree, no database rows. Its watcher makes the project
    /// folders and the unsynced folder, so they are known as the client's own changes.
    /// </summary>
    internal class RALRETORootSyncController : RALRETOSyncController
    {
        public string RootPath { get; private set; }

        public override bool DbEnabled
        {
            get { return false; }
        }

        public INEFSLocalWatcher LocalWatcher
        {
            get { return LocalTree.FileWatcher; }
        }

        public RALRETORootSyncController(string rootPath)
            : base(null)
        {
            RootPath = rootPath;
            LocalTree = new RALRETOLocalRrojectFolderNode(this, rootPath);
        }
    }
}
