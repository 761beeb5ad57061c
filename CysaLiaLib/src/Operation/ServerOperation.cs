/*
 * Wraps disk changes that are already running as tasks, so the sync code can wait on them, log
 * them and track them. Each operation registers itself in its factory's Operations map when built
 * and stays there until PopFromFactory is called. The move and rename subclasses carry the target
 * path for logging, and the rename one also exposes the final name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CysaLiaLib.Utility;

namespace CysaLiaLib.Operation
{
    /// <summary>
    /// A disk change already started as a task. Run waits for it and rethrows what it threw.
    /// </summary>
    class ServerOperation : ICloudOperation
    {
        protected CloudOperationFactory factory;
        protected Task task;

        public OperationType Type { get; set; }

        public string Path { get; private set; }

        public ServerOperation(CloudOperationFactory factory, Task task, OperationType type, string path)
        {
            this.factory = factory;
            this.task = task;
            this.Type = type;
            this.Path = path;
            // The map's key is the operation itself, and only the key is used. TryAdd leaves an
            // entry that is already present untouched.
            factory.Operations.TryAdd(this, 0);
        }

        public void Run()
        {
            // Blocks until the task ends. A faulted task rethrows its own exception, not an
            // AggregateException.
            task.GetAwaiter().GetResult();
        }

        public virtual void Log()
        {
            CysaLiaLib.Utility.Log.GetDefaultLog().InfoFormat("[{0}]{1}：{2}", GetType().Name, Type, Path);
        }

        public virtual void LogError()
        {
            // task.Exception is an AggregateException, and it is null unless the task faulted.
            CysaLiaLib.Utility.Log.GetDefaultLog().ErrorFormat("[{0}]{1}失败：{2}，{3}", GetType().Name, Type, Path, task.Exception);
        }

        public void PopFromFactory()
        {
            byte b;
            // Removes this operation by reference; the byte value taken out is not used.
            factory.Operations.TryRemove(this, out b);
        }
    }

    class ServerDeleteOperation : ServerOperation
    {
        public ServerDeleteOperation(CloudOperationFactory factory, Task task, OperationType type, string path)
            : base(factory, task, type, path)
        {
        }
    }

    class ServerMoveOperation : ServerOperation
    {
        public string NewPath { get; private set; }

        public ServerMoveOperation(CloudOperationFactory factory, Task task, OperationType type, string oldPath, string newPath)
            : base(factory, task, type, oldPath)
        {
            NewPath = newPath;
        }

        public override void Log()
        {
            CysaLiaLib.Utility.Log.GetDefaultLog().InfoFormat("[{0}]{1}：{2} -> {3}", GetType().Name, Type, Path, NewPath);
        }
    }

    class ServerRenameOperation : ServerMoveOperation
    {
        public ServerRenameOperation(CloudOperationFactory factory, Task task, OperationType type, string oldPath, string newPath)
            : base(factory, task, type, oldPath, newPath)
        {
        }

        /// <summary>
        /// The name the entry has after the rename.
        /// </summary>
        public string NewName
        {
            get
            {
                var t = task as Task<string>;
                // If the task has not completed, or is not a Task<string>, the name comes from
                // NewPath instead, e.g. "C:\p\b.rvt" gives "b.rvt". Once the task has completed,
                // its own result is used.
                return t != null && t.Status == TaskStatus.RanToCompletion ? t.Result : System.IO.Path.GetFileName(NewPath);
            }
        }
    }
}
