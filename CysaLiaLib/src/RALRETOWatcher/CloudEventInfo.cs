using System;

namespace CysaLiaLib.RALRETOWatcher
{
    /// <summary>
    /// A notice pushed from the cloud: its content and the attachment naming its type and project.
    /// </summary>
    public class CloudEventInfo : EventArgs
    {
        public object Feature { get; private set; }

        public CloudEventAttach Attach { get; private set; }

        public CloudEventInfo(object feature, CloudEventAttach attach)
        {
            Feature = feature;
            Attach = attach;
        }

        public override string ToString()
        {
            return string.Format("类型：{0}，项目：{1}，内容：{2}", Attach == null ? string.Empty : Attach.eventType.ToString(),
                Attach == null ? string.Empty : Attach.prjId, Feature);
        }
    }

    public class CloudEventAttach
    {
        public EventType eventType { get; set; }

        public string prjId { get; set; }
    }
}
