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

        /// <summary>
        /// One entry per failed operation: a new failure of the same operation on the same path
        /// replaces the old one (a refused change fails again on every pass).
        /// </summary>
        public void AddFailedInfo(SyncInfo info)
        {
            lock (failedInfos)
            {
                RemoveFailedInfo(info);
                failedInfos.Add(info);
            }
        }

        /// <summary>
        /// The same operation on the same path succeeded: its failure is no longer listed.
        /// </summary>
        public void RemoveFailedInfo(SyncInfo info)
        {
            lock (failedInfos)
            {
                failedInfos.RemoveAll(i => i.OperationType == info.OperationType && i.ResourcePath == info.ResourcePath);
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
