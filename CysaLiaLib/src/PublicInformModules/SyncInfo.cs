using System;

namespace CysaLiaLib.PublicInformModules
{
    /// <summary>
    /// One sync failure or notice shown to the user.
    /// </summary>
    public abstract class SyncInfo
    {
        public abstract CysaLiaLib.Sync.OperationType OperationType { get; }

        public abstract string ResourcePath { get; }

        public abstract string NewPath { get; }

        public abstract Exception Exception { get; }
    }
}
