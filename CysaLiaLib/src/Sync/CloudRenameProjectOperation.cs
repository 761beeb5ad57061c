/*
 * Renames the local project tree to the cloud tree's name, then applies the project folder icon to
 * the local tree; the base class receives the local tree and no inner operation.
 */
namespace CysaLiaLib.Sync
{
    using CysaLiaLib.Entity;
    using CysaLiaLib.Utility;

    internal class CloudRenameProjectOperation : CloudSyncOperation
    {
        private INEFSCloudTree cloudTree;
        private INEFSLocalTree localTree;

        public CloudRenameProjectOperation(INEFSLocalTree localTree, INEFSCloudTree cloudTree) : base(localTree, null)
        {
            this.localTree = localTree;
            this.cloudTree = cloudTree;
        }

        protected override void InternalRun()
        {
            this.localTree.Rename(this.cloudTree.Name);
            // Path is read after Rename, so the icon goes on whatever path the tree reports once
            // it has been renamed.
            IconOperation.ChangeFolderIcon(this.localTree.Path, BIMObjectType.Project);
        }
    }
}
