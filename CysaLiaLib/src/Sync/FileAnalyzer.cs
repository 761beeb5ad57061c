/*
 * Queues analysis work for local file nodes and runs it on one background thread, reached through
 * a lazily created singleton. Add, Remove and Contains change or read the task list under a lock
 * on the list itself. Run takes a copy of the list through Tasks, calls Analyze on each task in
 * turn and then removes it. Add and Remove call RunNow on the thread after they release the lock.
 */
using CysaLiaLib.ThreadMgr;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CysaLiaLib.Entity;
using CysaLiaLib.Db;

namespace CysaLiaLib.Sync
{
    public class FileAnalyzer
    {
        private static object ThrLock = new object();
        private static FileAnalyzer _instance = null;
        public static FileAnalyzer Instance
        {
            get
            {
                // Double-checked creation: the fast path skips the lock, and the second check
                // inside the lock ensures that callers racing here create only one instance.
                if (_instance != null)
                    return _instance;
                lock (ThrLock)
                {
                    if (_instance == null)
                        _instance = new FileAnalyzer();
                    return _instance;
                }
            }
        }

        private IThreadTask _thread;

        private List<FileAnalyzeTask> _tasks = new List<FileAnalyzeTask>();
        public IEnumerable<FileAnalyzeTask> Tasks
        {
            get
            {
                lock(_tasks)
                {
                    // Returns a copy, so callers and Run can enumerate it while other threads add
                    // or remove tasks.
                    return _tasks.ToArray();
                }
            }
        }

        private FileAnalyzer()
        {
            // The thread is created and started in the constructor, so the first access to
            // Instance also starts processing.
            _thread = ThreadManager.Instance.CreateThread("文件分析线程" + GetHashCode(), ThreadTaskType.被动重复任务, 1000, Run);
            _thread.Start(null);
        }

        private void Run(object obj)
        {
            // Works on the copy from Tasks, so tasks added during this pass wait for a later one.
            // A task that Remove drops after the copy was taken is still analyzed.
            foreach (var task in Tasks)
            {
                // Exceptions from Analyze are discarded so that one failing task does not stop the
                // rest; the task is removed either way.
                try { task.Analyze(); }
                catch { }
                lock (_tasks)
                {
                    _tasks.Remove(task);
                }
            }
        }

        internal void Add(INEFSLocalFileNode localFileNode, Action<INEFSLocalFileNode, INEFSCloudFileNode, FileAnalyzeResult, string, long, Exception> callback)
        {
            lock (_tasks)
            {
                _tasks.Add(new FileAnalyzeTask(localFileNode, callback));
            }
            _thread.RunNow();
        }

        internal bool Contains(INEFSLocalFileNode localFileNode)
        {
            lock(_tasks)
            {
                // Matches by node reference, not by path, so a different node object with the same
                // path does not count.
                return _tasks.Any(p => p.LocalFileNode == localFileNode);
            }
        }

        internal void Remove(INEFSLocalFileNode localFileNode)
        {
            lock (_tasks)
            {
                _tasks.RemoveAll(p => p.LocalFileNode == localFileNode);
            }
            _thread.RunNow();
        }
        internal void Remove(INEFSLocalNode localNode)
        {
            // A file node goes to the reference-based overload; any other node type is treated as
            // a folder and matched by path prefix.
            if (localNode.NodeType == NodeType.File)
                Remove(localNode as INEFSLocalFileNode);
            else
            {
                // Remove all file nodes in this folder
                lock (_tasks)
                {
                    // Prefix match on the folder path followed by a separator, so a folder "a\b"
                    // does not match files under "a\bc". The comparison is culture-sensitive.
                    _tasks.RemoveAll(p => p.LocalFileNode.Path.IndexOf(localNode.Path + Path.DirectorySeparatorChar) == 0);
                }
            }
        }
    }
}
