/*
 * Declares a startable cloud listener that raises Notified with CloudEventInfo, and EventType, the
 * numbered kinds of server event.
 */
using System;

namespace CysaLiaLib.RALRETOWatcher
{
    public interface INEFSCloudListener
    {
        event EventHandler<CloudEventInfo> Notified;
        bool Enabled { get; }
        void Start();
        void Stop();
    }

    /// <summary>
    /// Numbers group by prefix: 1001xx are member changes, 1002xx and 1003xx project changes,
    /// 1103xx file and anti-spam events, and 1104xx folder, resource and member-resource events.
    /// Every value is explicit, so reordering members changes no number.
    /// </summary>
    public enum EventType
    {
        MEMBER_INVITE_JOIN_PROJECT=100102,
        MEMBER_QUIT_PROJECT=100103,
        MEMBER_REMOVE=100104,
        MEMBER_APPOINTED_ADMIN=100105,
        MEMBER_APPOINTED_AUTHOR=100106,
        MEMBER_APPOINTED_NORMAL=100107,
        PROJECT_CREATE=100201,
        PROJECT_DELETE = 100202,
        PROJECT_ARCHIVE=100203,
        PROJECT_ACTIVE=100204,
        PROJECT_MODIFY_NAME=100302,
        FILE_UPLOAD=110301,
        FILE_UPDATE=110302,
        FILE_DELETE=110303,
        FILE_DELETE_VERSION=110308,
        FILE_LOCKED=110309,
        FILE_UNLOCK=110310,
        RESOURCE_ANTISPAM=110311,
        FOLDER_CREATE=110402,
        FOLDER_DELETE=110403,
        RESOURCE_RENAME=110411,
        RESOURCE_COPY=110412,
        RESOURCE_MOVE=110413,
        RESOURCE_RESTORE=110414,
        MEMBER_RESOURCE_MANAGER=110415,
        MEMBER_RESOURCE_EDITOR=110416,
        MEMBER_RESOURCE_READER=110417,
        MEMBER_RESOURCE_DOWNLOAD=110418,
        MEMBER_RESOURCE_REMOVE=110419
    }
}
