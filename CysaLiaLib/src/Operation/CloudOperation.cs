/*
 * Declares the operation kinds and three run contracts. Cloud and local operations expose a
 * settable Type, Run and logging, and local ones add RemoveIconStatus. IOperation pairs Run with a
 * bool-returning Retry and success and failure callbacks.
 */
using CysaLiaLib.Sync;
using System;

namespace CysaLiaLib.Operation
{
    public enum OperationType
    {
        Download,
        Delete,
        Rename,
        Modify,
        UploadNew,
        Lock,
        Unlock,

        Update,
        Move,
        AntiSpam,
        GetNOSToken,

        None
    }
    public interface ICloudOperation
    {
        OperationType Type { get; set; }

        void Run();
        void LogError();
        void Log();
    }

    public interface ILocalOperation
    {
        OperationType Type { get; set; }

        void Run();
        void RemoveIconStatus();
        void Log();
        void LogError();
    }

    public interface IOperation
    {
        bool Retry();
        void OnSucceed();
        void OnFail();
        void Run();
    }
}
