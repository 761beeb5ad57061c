/*
 * Mirrors a local folder tree: it keeps a snapshot of known files and folders, performs the
 * client's own disk operations, and turns raw file system notifications into created, deleted,
 * changed, renamed and moved events. Local operations run through Internal, which registers an
 * echo covering the affected paths before acting. OnFileSystemEvent drops any notification that
 * matches a live echo and queues the rest with a timestamp. A 200 ms timer calls Process, which
 * handles queued events once they are 500 ms old, pairs deletions with creations through FindPair
 * and checks each path against the snapshot to choose what to raise. Start builds that snapshot,
 * so it must run before notifications can be classified.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace CysaLiaLib.RALRETOWatcher
{
    /// <summary>
    /// Watches a local folder tree and performs the client's own disk changes. Each change made
    /// here is registered first, so the file system's echo of it is dropped; only the user's own
    /// changes are raised as events. Events settle briefly so that a deletion and a creation of
    /// the same name in another folder are paired into a move (Mono reports an in-process move
    /// that way), and a rename between folders is raised as a move.
    /// </summary>
    public class RALRETOLocalWatcher : INEFSLocalWatcher
    {
        /// <summary>
        /// A queued event is handled only once it is at least this old, which gives its deletion or
        /// creation partner time to arrive. For example, an event queued at time t is handled on
        /// the first timer tick at or after t+500 ms, so with 200 ms ticks it waits between about
        /// 500 and 700 ms.
        /// </summary>
        private const int SettleMilliseconds = 500;
        /// <summary>
        /// How long an echo stays live after the client's action finishes, or after registration
        /// for pre-events. A notification that arrives later than this is treated as the user's own
        /// change.
        /// </summary>
        private const int EchoMilliseconds = 300;

        /// <summary>
        /// One registered client change: the paths whose notifications are dropped, whether
        /// everything beneath them is dropped too, and when it stops applying. Expires starts at
        /// MaxValue so the echo stays live for the whole action, however long it takes; Internal
        /// and AddPreEvent then set the real expiry.
        /// </summary>
        private class Echo
        {
            public string[] Paths;
            public bool Subtree;
            public DateTime Expires = DateTime.MaxValue;
        }

        private FileSystemWatcher _fsWatcher;
        private Timer _timer;
        /// <summary>
        /// Guards _queue. Process takes it with TryEnter, so a timer tick that overlaps another run
        /// skips its turn instead of waiting.
        /// </summary>
        private readonly object _processLock = new object();
        /// <summary>
        /// Guarded by locking the list itself, separately from _processLock, so file system
        /// callbacks can check echoes while Process is running.
        /// </summary>
        private readonly List<Echo> _echoes = new List<Echo>();
        private readonly List<WatcherEvent> _queue = new List<WatcherEvent>();
        /// <summary>
        /// Last-seen state of every file and folder, keyed by Key. It tells a new item from a
        /// changed one, records what a vanished path used to be, and lets deletions and creations
        /// be paired into moves. It is concurrent because the timer thread and callers of the local
        /// operations both update it.
        /// </summary>
        private readonly ConcurrentDictionary<string, RALRETOInfo> _known = new ConcurrentDictionary<string, RALRETOInfo>();

        public string Path { get; private set; }

        public event EventHandler<EventArgs> Started;
        public event EventHandler<EventArgs> Stopped;
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<EventArgs> WatchPathChanged;
        public event EventHandler<WathcPathChanging> WatchPathChanging;
        public event EventHandler<RALRETOLocalWatcherFileEventArgs> FileCreated;
        public event EventHandler<RALRETOLocalWatcherFileRenamedEventArgs> FileRenamed;
        public event EventHandler<RALRETOLocalWatcherFileEventArgs> FileDeleted;
        public event EventHandler<RALRETOLocalWatcherFileMovedEventArgs> FileMoved;
        public event EventHandler<RALRETOLocalWatcherFileChangingEventArgs> FileChanging;
        public event EventHandler<RALRETOLocalWatcherFileChangedEventArgs> FileChanged;
        public event EventHandler<RALRETOLocalWatcherFilePropertyChengedEventArgs> FilePropertyChanged;
        public event EventHandler<RALRETOLocalWatcherDirectoryEventArgs> DirectoryCreated;
        public event EventHandler<RALRETOLocalWatcherDirectoryRenamedEventArgs> DirectoryRenamed;
        public event EventHandler<RALRETOLocalWatcherDirectoryMovedEventArgs> DirectoryMoved;
        public event EventHandler<RALRETOLocalWatcherDirectoryEventArgs> DirectoryDeleted;
        public event EventHandler<RALRETOLocalWatcherDirectoryPropertyChengedEventArgs> DirectoryPropertyChanged;

        public bool Enabled
        {
            get { return _fsWatcher != null && _fsWatcher.EnableRaisingEvents; }
        }

        public RALRETOLocalWatcher(string path)
        {
            // The trailing separator is trimmed so that Path equals the root path reported by
            // notifications and the GetDirectoryName of its children in OnCreated. For example,
            // "C:\Data\" becomes "C:\Data".
            Path = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        }

        #region 启动、停止
        public void Start()
        {
            if (Enabled)
                return;
            // The root is created if it is missing, and the snapshot is rebuilt from scratch.
            // Anything that changed while the watcher was stopped is absorbed into the new
            // snapshot and is not reported.
            Directory.CreateDirectory(Path);
            _known.Clear();
            Scan(Path);
            // The watcher and its handlers are created only once and reused by later starts. Only
            // Path is reassigned, which picks up a new root set by Rename.
            if (_fsWatcher == null)
            {
                _fsWatcher = new FileSystemWatcher(Path)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
                        | NotifyFilters.Size | NotifyFilters.Attributes | NotifyFilters.CreationTime,
                };
                _fsWatcher.Created += OnFileSystemEvent;
                _fsWatcher.Deleted += OnFileSystemEvent;
                _fsWatcher.Changed += OnFileSystemEvent;
                _fsWatcher.Renamed += OnFileSystemEvent;
                _fsWatcher.Error += (s, e) => Raise(Error, e);
            }
            _fsWatcher.Path = Path;
            _fsWatcher.EnableRaisingEvents = true;
            if (_timer == null)
                _timer = new Timer(s => Process(false), null, 200, 200);
            Raise(Started, EventArgs.Empty);
        }

        public void Stop()
        {
            if (_fsWatcher == null || !_fsWatcher.EnableRaisingEvents)
                return;
            // Notifications are turned off first. Process(true) then handles every queued event
            // regardless of age, so the queue is empty when Stopped is raised.
            _fsWatcher.EnableRaisingEvents = false;
            Process(true);
            Raise(Stopped, EventArgs.Empty);
        }

        public void Dispose()
        {
            // Stop runs before the timer is disposed, so queued events are flushed while the
            // objects still exist.
            Stop();
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
            if (_fsWatcher != null)
            {
                _fsWatcher.Dispose();
                _fsWatcher = null;
            }
        }

        /// <summary>
        /// Renames the watched folder itself (a project renamed in the cloud).
        /// </summary>
        public void Rename(string newName)
        {
            // newName is placed in the root's parent folder. The comparison is ordinal, so a
            // change of case alone still goes ahead with the move.
            string newPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), newName);
            if (string.Equals(newPath, Path, StringComparison.Ordinal))
                return;
            Raise(WatchPathChanging, new WathcPathChanging(Path, newPath));
            // Notifications are paused and the queue is emptied before the move. Events queued
            // against the old paths are discarded rather than reported under a root that no longer
            // exists. The snapshot is rebuilt afterwards because every key contains the old path.
            bool enabled = Enabled;
            if (enabled)
                _fsWatcher.EnableRaisingEvents = false;
            lock (_processLock)
                _queue.Clear();
            Directory.Move(Path, newPath);
            Path = newPath;
            _known.Clear();
            Scan(Path);
            if (enabled)
            {
                _fsWatcher.Path = Path;
                _fsWatcher.EnableRaisingEvents = true;
            }
            Raise(WatchPathChanged, EventArgs.Empty);
        }
        #endregion

        #region 内部事件登记
        /// <summary>
        /// Registers a change the client is about to make; its file system echo is dropped.
        /// </summary>
        public void AddPreEvent(PreWatcherEvent preEvent)
        {
            if (preEvent == null)
                throw new ArgumentNullException("preEvent");
            // Unlike Internal, the 300 ms window starts at registration. The change it covers has
            // to happen within that window, or its notification is reported as a user change.
            Echo echo = Register(preEvent);
            echo.Expires = DateTime.Now.AddMilliseconds(EchoMilliseconds);
        }

        /// <summary>
        /// An internal event is registered like a pre-event; any other event is handled as if the
        /// file system had raised it.
        /// </summary>
        public void AddEvent(WatcherEvent wEvent)
        {
            if (wEvent == null)
                throw new ArgumentNullException("wEvent");
            // Internal events only register an echo. Every other event goes straight to the queue
            // with whatever Time it carries, and Process compares that Time with the settle
            // cutoff.
            if (wEvent is InternalWatcherEvent)
            {
                AddPreEvent(wEvent);
                return;
            }
            lock (_processLock)
                _queue.Add(wEvent);
        }

        public void WatcherModified(string fullName)
        {
            // Queues a Changed event for the file. Process handles it like a file system
            // notification, so it still settles and is merged with later changes to the same file.
            AddEvent(new ChangedEvent(RALRETOFileInfo.Create(fullName)));
        }

        private Echo Register(PreWatcherEvent preEvent)
        {
            // The echo covers the event's path and, for renames, the old path too. Subtree is set
            // only for internal directory events other than Created, because deleting, moving or
            // renaming a folder also produces notifications for its contents. A new folder's echo,
            // and the echo of any pre-event that is not internal, covers just the listed paths.
            var paths = new List<string> { preEvent.Args.FullPath };
            bool subtree = false;
            var internalEvent = preEvent as InternalWatcherEvent;
            if (internalEvent != null)
            {
                var renamed = internalEvent.EventArgs as IInternalWatcherRenamedEvent;
                if (renamed != null)
                    paths.Add(renamed.OldFullName);
                subtree = internalEvent.EventArgs.Info != null && internalEvent.EventArgs.Info.InfoType == RALRETOInfoType.Directory
                    && internalEvent.EventArgs.ChangeType != WatcherChangeTypes.Created;
            }
            else if (preEvent.Args is RenamedEventArgs)
            {
                paths.Add(((RenamedEventArgs)preEvent.Args).OldFullPath);
            }
            var echo = new Echo { Paths = paths.ToArray(), Subtree = subtree };
            lock (_echoes)
            {
                // Expired echoes are pruned whenever a new one is registered, so the list holds
                // only recent entries.
                _echoes.RemoveAll(p => p.Expires < DateTime.Now);
                _echoes.Add(echo);
            }
            return echo;
        }

        /// <summary>
        /// Registers the action's echo, runs it, and keeps the echo a little longer, because the
        /// file system reports the change after the action returns.
        /// </summary>
        private void Internal(FileSystemEventArgs args, Action action)
        {
            // The echo is registered before the action, so notifications that arrive while it runs
            // are dropped. finally gives the echo an expiry even if the action throws. The
            // exception still propagates, so the caller's Remember or Forget after Internal does
            // not run.
            Echo echo = Register(new InternalWatcherEvent(args));
            try
            {
                action();
            }
            finally
            {
                echo.Expires = DateTime.Now.AddMilliseconds(EchoMilliseconds);
            }
        }

        private bool IsEcho(string fullPath)
        {
            lock (_echoes)
            {
                DateTime now = DateTime.Now;
                // An echo matches when it is still live and the path equals one of its paths or,
                // for a subtree echo, lies beneath one.
                return _echoes.Any(e => e.Expires >= now && e.Paths.Any(p => IsSameOrUnder(fullPath, p, e.Subtree)));
            }
        }

        private static bool IsSameOrUnder(string path, string root, bool subtree)
        {
            if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase))
                return true;
            // A separator is appended so that a sibling sharing a prefix does not match.
            // "C:\A\Bc\x" is not under "C:\A\B", but "C:\A\B\x" is. Case is ignored.
            return subtree && path.StartsWith(root.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region 本地操作
        public void DirectoryCreate(string fullName, DateTime creationTimeUtc, DateTime lastWriteTimeUtc)
        {
            // Creating the folder and setting its times both happen inside the action, so the
            // creation and change notifications they cause fall within the echo. Remember then
            // records the folder, so OnCreated later treats it as a known parent.
            Internal(new RALRETOFileSystemEventArgs(WatcherChangeTypes.Created, new RALRETODirectoryInfo(fullName, true)), () =>
            {
                Directory.CreateDirectory(fullName);
                SetDirectoryTime(fullName, creationTimeUtc, lastWriteTimeUtc);
            });
            Remember(RALRETODirectoryInfo.Create(fullName));
        }

        public void DirectoryTimeUpdate(string fullName, DateTime creationTimeUtc, DateTime lastWriteTimeUtc)
        {
            Internal(new RALRETOFileSystemEventArgs(WatcherChangeTypes.Changed, new RALRETODirectoryInfo(fullName, true)),
                () => SetDirectoryTime(fullName, creationTimeUtc, lastWriteTimeUtc));
            Remember(RALRETODirectoryInfo.Create(fullName));
        }

        public void DirectoryDelete(string fullName)
        {
            Internal(new RALRETOFileSystemEventArgs(WatcherChangeTypes.Deleted, new RALRETODirectoryInfo(fullName, false)), () =>
            {
                // A missing folder is a no-op. Every file beneath it is set to Normal first so
                // read-only files do not block the recursive delete. Forget then drops the folder
                // and all keys under it.
                if (!Directory.Exists(fullName))
                    return;
                foreach (var file in Directory.GetFiles(fullName, "*", SearchOption.AllDirectories))
                    File.SetAttributes(file, FileAttributes.Normal);
                Directory.Delete(fullName, true);
            });
            Forget(fullName);
        }

        public void DirectoryRename(string fullName, string newName)
        {
            DirectoryMove(fullName, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fullName), newName));
        }

        public void DirectoryMove(string sourceFullName, string destFullName)
        {
            var info = new RALRETODirectoryInfo(destFullName, true);
            // Rename or move is chosen by comparing parent folders, the same rule OnMoved applies
            // to user moves. Repath then moves the snapshot entries to the destination.
            FileSystemEventArgs args = SameFolder(sourceFullName, destFullName)
                ? new RALRETORenamedEventArgs(info, sourceFullName) : new RALRETOMovedEventArgs(info, sourceFullName);
            Internal(args, () => Directory.Move(sourceFullName, destFullName));
            Repath(sourceFullName, destFullName);
        }

        public IInternalFileWriter FileCreate(string fullName)
        {
            // The file appears at fullName only when the returned writer is disposed.
            return new InternalFileWriter(this, fullName);
        }

        public bool FileTimeUpdate(string fullName, DateTime creationTimeUtc, DateTime lastWriteTimeUtc)
        {
            // IO and access errors are swallowed inside the action and reported as false. Remember
            // still runs, so the snapshot reflects whatever is on disk.
            bool done = false;
            Internal(new RALRETOFileSystemEventArgs(WatcherChangeTypes.Changed, new RALRETOFileInfo(fullName, true)), () =>
            {
                try
                {
                    SetFileTime(fullName, creationTimeUtc, lastWriteTimeUtc);
                    done = true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            });
            Remember(RALRETOFileInfo.Create(fullName));
            return done;
        }

        public void FileReadOnly(string fullName, bool readOnly)
        {
            Internal(new RALRETOFileSystemEventArgs(WatcherChangeTypes.Changed, new RALRETOFileInfo(fullName, true)), () =>
            {
                // Only the ReadOnly bit is toggled, and every other attribute is kept.
                FileAttributes attributes = File.GetAttributes(fullName);
                File.SetAttributes(fullName, readOnly ? attributes | FileAttributes.ReadOnly : attributes & ~FileAttributes.ReadOnly);
            });
            Remember(RALRETOFileInfo.Create(fullName));
        }

        public void FileDelete(string fullName)
        {
            Internal(new RALRETOFileSystemEventArgs(WatcherChangeTypes.Deleted, new RALRETOFileInfo(fullName, false)), () =>
            {
                if (!File.Exists(fullName))
                    return;
                // The attributes are reset to Normal so that a read-only file can be deleted.
                File.SetAttributes(fullName, FileAttributes.Normal);
                File.Delete(fullName);
            });
            Forget(fullName);
        }

        public void FileRename(string fullName, string newName)
        {
            FileMove(fullName, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fullName), newName));
        }

        public void FileCopy(string sourceFullName, string destFullName, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, bool overwrite)
        {
            // IsEcho matches on path regardless of change type, so this Created echo also drops
            // the Changed notifications that an overwrite produces.
            Internal(new RALRETOFileSystemEventArgs(WatcherChangeTypes.Created, new RALRETOFileInfo(destFullName, true)), () =>
            {
                // When overwriting, the destination's read-only flag is cleared first so the copy
                // can replace it. The times are applied after the copy so they replace the ones
                // the copy produced.
                if (overwrite && File.Exists(destFullName))
                    File.SetAttributes(destFullName, FileAttributes.Normal);
                File.Copy(sourceFullName, destFullName, overwrite);
                SetFileTime(destFullName, creationTimeUtc, lastWriteTimeUtc);
            });
            Remember(RALRETOFileInfo.Create(destFullName));
        }

        public void FileMove(string sourceFullName, string destFullName)
        {
            var info = new RALRETOFileInfo(destFullName, true);
            FileSystemEventArgs args = SameFolder(sourceFullName, destFullName)
                ? new RALRETORenamedEventArgs(info, sourceFullName) : new RALRETOMovedEventArgs(info, sourceFullName);
            Internal(args, () => File.Move(sourceFullName, destFullName));
            Repath(sourceFullName, destFullName);
        }

        /// <summary>
        /// Parent folders are compared ignoring case, so "C:\A\x" and "c:\a\y" count as the same
        /// folder and give a rename.
        /// </summary>
        private static bool SameFolder(string path1, string path2)
        {
            return string.Equals(System.IO.Path.GetDirectoryName(path1), System.IO.Path.GetDirectoryName(path2), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// DateTime.MinValue leaves that time as it is.
        /// </summary>
        private static void SetFileTime(string fullName, DateTime creationTimeUtc, DateTime lastWriteTimeUtc)
        {
            if (creationTimeUtc != DateTime.MinValue)
                File.SetCreationTimeUtc(fullName, creationTimeUtc);
            if (lastWriteTimeUtc != DateTime.MinValue)
                File.SetLastWriteTimeUtc(fullName, lastWriteTimeUtc);
        }

        private static void SetDirectoryTime(string fullName, DateTime creationTimeUtc, DateTime lastWriteTimeUtc)
        {
            if (creationTimeUtc != DateTime.MinValue)
                Directory.SetCreationTimeUtc(fullName, creationTimeUtc);
            if (lastWriteTimeUtc != DateTime.MinValue)
                Directory.SetLastWriteTimeUtc(fullName, lastWriteTimeUtc);
        }

        /// <summary>
        /// Writes to a temporary file outside the watched folder and puts it in place when
        /// disposed.
        /// </summary>
        private class InternalFileWriter : IInternalFileWriter
        {
            private readonly RALRETOLocalWatcher _watcher;
            /// <summary>
            /// These stay MinValue unless SetTime is called, and SetFileTime then leaves those
            /// times as the copy produced them.
            /// </summary>
            private DateTime _creationTimeUtc = DateTime.MinValue;
            private DateTime _lastWriteTimeUtc = DateTime.MinValue;

            public StreamWriter StreamWriter { get; private set; }
            public string FullName { get; private set; }
            public string TempFullName { get; private set; }

            public InternalFileWriter(RALRETOLocalWatcher watcher, string fullName)
            {
                _watcher = watcher;
                FullName = fullName;
                // A new GUID in "N" format plus the target's extension gives a unique name. For
                // example, "report.txt" becomes 32 hex digits followed by ".txt".
                TempFullName = System.IO.Path.Combine(CysaLiaLib.Common.PathHelper.TempPath, Guid.NewGuid().ToString("N") + System.IO.Path.GetExtension(fullName));
                StreamWriter = new StreamWriter(TempFullName, false);
            }

            public void SetTime(DateTime creationTimeUtc, DateTime lastWriteTimeUtc)
            {
                _creationTimeUtc = creationTimeUtc;
                _lastWriteTimeUtc = lastWriteTimeUtc;
            }

            public void Dispose()
            {
                // Dispose runs only once: StreamWriter is set to null after the first call. The
                // writer is disposed before copying so its content is on disk. FileCopy then
                // overwrites the target under an echo and updates the snapshot. The temporary file
                // is deleted only after FileCopy returns.
                if (StreamWriter == null)
                    return;
                StreamWriter.Dispose();
                StreamWriter = null;
                _watcher.FileCopy(TempFullName, FullName, _creationTimeUtc, _lastWriteTimeUtc, true);
                File.Delete(TempFullName);
            }
        }
        #endregion

        #region 已知节点
        private static string Key(string fullName)
        {
            // Keys ignore case and a trailing separator. For example, "C:\Data\Docs\" becomes
            // "C:\DATA\DOCS".
            return fullName.TrimEnd(System.IO.Path.DirectorySeparatorChar).ToUpperInvariant();
        }

        /// <summary>
        /// Depth-first: each folder is recorded before its contents. An IO or access error ends the
        /// listing of only the folder whose Scan call hit it; entries already recorded are kept.
        /// </summary>
        private void Scan(string folder)
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(folder))
                {
                    Remember(RALRETODirectoryInfo.Create(dir));
                    Scan(dir);
                }
                foreach (var file in Directory.GetFiles(folder))
                    Remember(RALRETOFileInfo.Create(file));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void Remember(RALRETOInfo info)
        {
            // Only items that exist when read are stored, so a path that vanished in the meantime
            // is not recorded.
            if (info.Exists)
                _known[Key(info.FullName)] = info;
        }

        private RALRETOInfo Known(string fullName)
        {
            RALRETOInfo info;
            return _known.TryGetValue(Key(fullName), out info) ? info : null;
        }

        private void Forget(string fullName)
        {
            string key = Key(fullName);
            RALRETOInfo info;
            // The item and all its descendants are removed. Forgetting "C:\A\B" removes
            // "C:\A\B\C.TXT" but not "C:\A\BC". The keys are copied with ToList before any
            // removal.
            foreach (var k in _known.Keys.Where(k => k == key || k.StartsWith(key + System.IO.Path.DirectorySeparatorChar)).ToList())
                _known.TryRemove(k, out info);
        }

        private void Repath(string oldFullName, string newFullName)
        {
            // Entries under the old path are dropped, then the destination is read from disk. A
            // folder is rescanned in full; a file is read alone.
            Forget(oldFullName);
            if (Directory.Exists(newFullName))
            {
                Remember(RALRETODirectoryInfo.Create(newFullName));
                Scan(newFullName);
            }
            else
            {
                Remember(RALRETOFileInfo.Create(newFullName));
            }
        }
        #endregion

        #region 文件系统事件
        private void OnFileSystemEvent(object sender, FileSystemEventArgs e)
        {
            // Notifications for the watched root itself are ignored.
            if (string.Equals(e.FullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar), Path, StringComparison.OrdinalIgnoreCase))
                return;
            var renamed = e as RenamedEventArgs;
            // For a rename, both the new and the old path are checked, so an echo registered under
            // either one drops it.
            if (IsEcho(e.FullPath) || (renamed != null && IsEcho(renamed.OldFullPath)))
                return;
            lock (_processLock)
                _queue.Add(new WatcherEvent(e, RALRETOUnknowInfo.Create(e.FullPath), DateTime.Now));
        }

        /// <summary>
        /// Handles the events that have settled, in order; with all = true, every queued event.
        /// </summary>
        private void Process(bool all)
        {
            // Events are handled in arrival order. The loop stops at the first event that has not
            // settled, so later events wait behind it. A handler exception is raised through
            // Error, and processing continues with the next event.
            if (!Monitor.TryEnter(_processLock))
                return;
            try
            {
                // For example, events queued 600 ms ago are handled now, while one queued 400 ms
                // ago stays in the queue with everything behind it.
                DateTime settled = DateTime.Now.AddMilliseconds(-SettleMilliseconds);
                while (_queue.Count > 0 && (all || _queue[0].Time <= settled))
                {
                    WatcherEvent e = _queue[0];
                    // The event is removed before it is handled, so the queue searches in Handle
                    // (FindPair and the Changed check) do not find the event itself.
                    _queue.RemoveAt(0);
                    try
                    {
                        Handle(e);
                    }
                    catch (Exception ex)
                    {
                        Raise(Error, new ErrorEventArgs(ex));
                    }
                }
            }
            finally
            {
                Monitor.Exit(_processLock);
            }
        }

        private void Handle(WatcherEvent e)
        {
            string fullPath = e.Args.FullPath;
            switch (e.Args.ChangeType)
            {
                case WatcherChangeTypes.Renamed:
                    // Renamed notifications go straight to OnMoved, which compares folders. A
                    // rename whose old and new paths are in different folders is therefore raised
                    // as a move.
                    OnMoved(((RenamedEventArgs)e.Args).OldFullPath, fullPath);
                    break;
                case WatcherChangeTypes.Deleted:
                    {
                        // The partner can be any queued event, including one that has not settled
                        // yet. It is taken out of the queue so that it is not handled a second
                        // time.
                        WatcherEvent created = FindPair(WatcherChangeTypes.Created, fullPath);
                        if (created != null)
                        {
                            _queue.Remove(created);
                            OnMoved(fullPath, created.Args.FullPath);
                        }
                        else
                        {
                            OnDeleted(fullPath);
                        }
                    }
                    break;
                case WatcherChangeTypes.Created:
                    {
                        WatcherEvent deleted = FindPair(WatcherChangeTypes.Deleted, fullPath);
                        if (deleted != null)
                        {
                            _queue.Remove(deleted);
                            OnMoved(deleted.Args.FullPath, fullPath);
                        }
                        else
                        {
                            OnCreated(fullPath);
                        }
                    }
                    break;
                case WatcherChangeTypes.Changed:
                    // Writes come in bursts: only the last queued change of a file is handled.
                    if (!_queue.Any(p => p.Args.ChangeType == WatcherChangeTypes.Changed && p.Args.FullPath == fullPath))
                        OnChanged(fullPath);
                    break;
            }
        }

        /// <summary>
        /// A deletion and a creation make a move when they are of the same kind and either have
        /// the same name in other folders or, for a file, the same size and write time (a moved
        /// file keeps them).
        /// </summary>
        private WatcherEvent FindPair(WatcherChangeTypes type, string fullPath)
        {
            // A candidate is skipped when the deleted path is unknown, when the created path is
            // already known, or when the deleted path still exists. A folder pair needs the same
            // name and an existing created folder. A file pair needs the created file to exist
            // with the same length, and either the same name or the same write time. For example,
            // known 10-byte A\x.txt deleted and 10-byte B\y.txt created with x.txt's write time
            // makes a move; with a different write time they stay a deletion and a creation.
            string name = System.IO.Path.GetFileName(fullPath);
            // Events on the same path are excluded, so deleting and recreating an item in place is
            // never paired. ToList copies the matches because the caller removes the chosen one
            // from _queue.
            foreach (var p in _queue.Where(p => p.Args.ChangeType == type && p.Args.FullPath != fullPath).ToList())
            {
                string deletedPath = type == WatcherChangeTypes.Deleted ? p.Args.FullPath : fullPath;
                string createdPath = type == WatcherChangeTypes.Deleted ? fullPath : p.Args.FullPath;
                bool sameName = string.Equals(System.IO.Path.GetFileName(p.Args.FullPath), name, StringComparison.OrdinalIgnoreCase);
                RALRETOInfo old = Known(deletedPath);
                if (old == null || Known(createdPath) != null || File.Exists(deletedPath) || Directory.Exists(deletedPath))
                    continue;
                if (old.InfoType == RALRETOInfoType.Directory && sameName && Directory.Exists(createdPath))
                    return p;
                if (old.InfoType == RALRETOInfoType.File && File.Exists(createdPath))
                {
                    var created = new FileInfo(createdPath);
                    if (created.Length == ((RALRETOFileInfo)old).Length && (sameName || created.LastWriteTimeUtc == old.LastWriteTimeUtc))
                        return p;
                }
            }
            return null;
        }

        private void OnMoved(string oldFullPath, string newFullPath)
        {
            RALRETOInfo old = Known(oldFullPath);
            // The kind is taken from what now exists at the destination, not from the snapshot's
            // record of the old path.
            bool isDirectory = Directory.Exists(newFullPath);
            if (!isDirectory && !File.Exists(newFullPath))
            {
                // Gone again: only the disappearance is left to report.
                OnDeleted(oldFullPath);
                return;
            }
            if (old == null)
            {
                // Moved in from a place nobody knew: a new item.
                OnCreated(newFullPath);
                return;
            }
            // The snapshot is updated before any event is raised, so handlers already see the new
            // paths as known. The old info comes from the snapshot when its kind matches;
            // otherwise a placeholder marked as not existing is used.
            Repath(oldFullPath, newFullPath);
            bool sameFolder = SameFolder(oldFullPath, newFullPath);
            if (isDirectory)
            {
                var oldInfo = old as RALRETODirectoryInfo ?? new RALRETODirectoryInfo(oldFullPath, false);
                var newInfo = RALRETODirectoryInfo.Create(newFullPath);
                if (sameFolder)
                    Raise(DirectoryRenamed, new RALRETOLocalWatcherDirectoryRenamedEventArgs(oldInfo, newInfo));
                else
                    Raise(DirectoryMoved, new RALRETOLocalWatcherDirectoryMovedEventArgs(oldInfo, newInfo));
            }
            else
            {
                var oldInfo = old as RALRETOFileInfo ?? new RALRETOFileInfo(oldFullPath, false);
                var newInfo = RALRETOFileInfo.Create(newFullPath);
                if (sameFolder)
                    Raise(FileRenamed, new RALRETOLocalWatcherFileRenamedEventArgs(oldInfo, newInfo));
                else
                    Raise(FileMoved, new RALRETOLocalWatcherFileMovedEventArgs(oldInfo, newInfo));
            }
        }

        private void OnDeleted(string fullPath)
        {
            RALRETOInfo old = Known(fullPath);
            // Nothing is raised for a path that was never known, or for one that exists again
            // because it was recreated before the deletion settled. Forget drops the descendants
            // too, so a deleted folder raises one event and none for its contents.
            if (old == null || File.Exists(fullPath) || Directory.Exists(fullPath))
                return;
            Forget(fullPath);
            if (old.InfoType == RALRETOInfoType.Directory)
                Raise(DirectoryDeleted, new RALRETOLocalWatcherDirectoryEventArgs(new RALRETODirectoryInfo(fullPath, false), WatcherEventType.DirectoryDeleted));
            else
                Raise(FileDeleted, new RALRETOLocalWatcherFileEventArgs(new RALRETOFileInfo(fullPath, false), WatcherEventType.FileDeleted));
        }

        /// <summary>
        /// A new folder's content is reported as well, since items put into it before the file
        /// system watched it raise nothing. An item reported before its new folder (as Mono does)
        /// comes with the folder.
        /// </summary>
        private void OnCreated(string fullPath)
        {
            string parent = System.IO.Path.GetDirectoryName(fullPath);
            // When the parent is not the root, is not known yet, and exists, the parent is
            // reported instead. That recursion lists the parent's entries and so reaches this item
            // too. For example, if Root\New\a.txt arrives before Root\New, both are raised now,
            // and the later notification for New finds them known and raises nothing new.
            if (!string.Equals(parent, Path, StringComparison.OrdinalIgnoreCase) && Known(parent) == null && Directory.Exists(parent))
            {
                OnCreated(parent);
                return;
            }
            if (Directory.Exists(fullPath))
            {
                if (Known(fullPath) == null)
                {
                    var info = RALRETODirectoryInfo.Create(fullPath);
                    Remember(info);
                    Raise(DirectoryCreated, new RALRETOLocalWatcherDirectoryEventArgs(info, WatcherEventType.DirectoryCreated));
                }
                // Entries are listed even when the folder is already known. Unknown items in it
                // are reported; known folders raise nothing, and known files go through OnChanged.
                foreach (var entry in Directory.GetFileSystemEntries(fullPath))
                    OnCreated(entry);
            }
            else if (File.Exists(fullPath))
            {
                // A file that is already known is treated as a change. OnChanged raises nothing if
                // its size, write time and attributes still match the snapshot.
                if (Known(fullPath) != null)
                {
                    OnChanged(fullPath);
                    return;
                }
                var info = RALRETOFileInfo.Create(fullPath);
                Remember(info);
                Raise(FileCreated, new RALRETOLocalWatcherFileEventArgs(info, WatcherEventType.FileCreated));
            }
        }

        private void OnChanged(string fullPath)
        {
            // A path that no longer exists as a file, including a folder, raises nothing here. A
            // file missing from the snapshot is reported as created.
            if (!File.Exists(fullPath))
                return;
            var old = Known(fullPath) as RALRETOFileInfo;
            if (old == null)
            {
                OnCreated(fullPath);
                return;
            }
            var info = RALRETOFileInfo.Create(fullPath);
            Remember(info);
            // Equal length and write time mean the content is treated as unchanged, and only an
            // attribute difference is raised. For example, old 10 bytes and new 12 bytes raises
            // FileChanged; the same size and time with ReadOnly newly set raises
            // FilePropertyChanged.
            if (old.Length == info.Length && old.LastWriteTimeUtc == info.LastWriteTimeUtc)
            {
                if (old.Attributes != info.Attributes)
                    Raise(FilePropertyChanged, new RALRETOLocalWatcherFilePropertyChengedEventArgs(old, info));
                return;
            }
            Raise(FileChanged, new RALRETOLocalWatcherFileChangedEventArgs(old, info));
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler == null)
                return;
            // Handler exceptions do not reach Process or the file system callback; they are
            // reported through Error.
            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                // A failure inside an Error handler is not raised through Error again, which would
                // recurse; it is swallowed.
                if (!ReferenceEquals(handler, Error) && Error != null)
                    Error(this, new ErrorEventArgs(ex));
            }
        }
        #endregion
    }
}
