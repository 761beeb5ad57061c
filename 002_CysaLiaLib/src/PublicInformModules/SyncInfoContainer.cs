using System.Collections.Generic;

namespace CysaLiaLib.PublicInformModules
{
    /// <summary>
    /// The sync failures gathered so far, shared by all sync threads.
    /// </summary>
    public class SyncInfoContainer
    {
        private static readonly SyncInfoContainer instance = new SyncInfoContainer();
        private readonly List<SyncInfo> failedInfos = new List<SyncInfo>();

        public static SyncInfoContainer Instance
        {
            get { return instance; }
        }

        public void AddFailedInfo(SyncInfo info)
        {
            lock (failedInfos)
            {
                failedInfos.Add(info);
            }
        }

        public void RemoveFailedInfo(SyncInfo info)
        {
            lock (failedInfos)
            {
                failedInfos.Remove(info);
            }
        }

        public void Clear()
        {
            lock (failedInfos)
            {
                failedInfos.Clear();
            }
        }

        public IEnumerable<SyncInfo> GetAllFailedInfo()
        {
            lock (failedInfos)
            {
                return failedInfos.ToArray();
            }
        }
    }
}
