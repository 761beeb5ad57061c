using CysaLiaLib.Sync;
using CysaLiaLib.Utility;

namespace CysaLiaLib.PublicInformModules
{
    /// <summary>
    /// Tells the user, through the client's notice window, what the sync did on its own. The
    /// message is the catalogue entry named after the NotifyCase.
    /// </summary>
    internal static class NotificationTrigger
    {
        public static void NotifyUserForMoveToNoSync(INEFSLocalNode node, MoveToNoSyncReason reason)
        {
            switch (reason)
            {
                case MoveToNoSyncReason.NoCreatePermission:
                case MoveToNoSyncReason.NoModifyPermission:
                    Show(NotifyCase.MoveToNoSync_NoPermission, node.Path);
                    break;
                case MoveToNoSyncReason.IsJunk:
                    Show(NotifyCase.MoveToNoSync_IsJunk, node.Path);
                    break;
            }
        }

        public static void Notify(NotifyCase notifyCase, INEFSLocalFolderNode folder)
        {
            Show(notifyCase, folder.Path);
        }

        private static void Show(NotifyCase notifyCase, string path)
        {
            if (!GlobalResources.EnableNotifyWindow)
                return;
            global::Utility.CysaLiaMessageBox.ShowAsync(notifyCase.ToString(), path);
        }
    }
}
