/*
 * Declares two internal enums, MoveToNoSyncReason and NotifyCase, both numbered from 0 in
 * declaration order.
 */
using CysaLiaLib.Utility;

namespace CysaLiaLib.PublicInformModules
{
    internal enum MoveToNoSyncReason{NoCreatePermission, NoModifyPermission, IsJunk,Other}

    /// <summary>
    /// Values run from MoveToNoSync_NoPermission 0 to noPermissionForProjectNew 15, so inserting a
    /// member shifts every later number.
    /// </summary>
    internal enum NotifyCase : int
    {
        MoveToNoSync_NoPermission,
        MoveToNoSync_IsJunk,
        NoCreatPermission,
        RecoverRename,
        RecoverFileDelete,
        RecoverFolderDelete,
        RecoverFileMove,
        RecoverFolderMove,
        CannotMoveToFolder,
        RecoverChange,
        NoPermissionForProject,
        RenameJunk,
        RecoverLockFile,
        RenamedRe_Name,
        MovedRe_Name,
        noPermissionForProjectNew
    }
}
