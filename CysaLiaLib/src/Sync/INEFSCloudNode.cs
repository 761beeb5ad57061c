/*
 * Base cloud node contract. It links to a local counterpart through LocalId and LocalNode and
 * exposes anti-spam status, visibility, a lock flag and per-action Allow flags. It changes through
 * Rename, MoveTo, or Update from an SResource.
 */
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.RALRETOWatcher;

namespace CysaLiaLib.Sync
{
    internal interface INEFSCloudNode : INEFSNode
    {
        string LocalId { get; set; }
        INEFSLocalNode LocalNode { get; }
        ResourceAntiSpamStatus AntiSpamStatus { get; }
        new INEFSCloudTree Tree { get; }
        INEFSCloudFolderNode Parent { get; }
        bool Visible { get; }
        bool AllowMoveOut { get; }
        bool AllowUpload { get; }
        bool AllowDownload { get; }
        bool AllowDelete { get; }
        bool AllowRename { get; }
        bool Locked { get; }

        void Rename(string newName);
        void MoveTo(INEFSCloudFolderNode folderNode);
        void Update(SResource resource);
        INEFSLocalNode ToLocalNode();
    }
}
