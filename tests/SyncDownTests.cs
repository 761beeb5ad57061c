/*
 * Exercises sync from cloud to disk end to end. Each test creates a project in the in-process test
 * server's store, starts a download through the SyncController singleton, and polls with WaitFor
 * until the files on disk match the store's size and MD5. The constructor signs in, points the
 * engine at a fresh temporary root, and creates the engine before the overlay status. Dispose
 * stops sync after each test. The last tests reach the engine's internal trees, analyzer and
 * transfer manager by reflection. The "Engine" collection keeps these tests from running in
 * parallel with SyncUpTests, which drive the same singleton.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BimServer;
using CysaLiaLib.Controller;
using CysaLiaLib.Sync;
using CysaLiaLib.Sync.FileTransfer;
using CysaLiaLib.Utility;
using Xunit;
using Status = CysaLiaLib.ResourcesStatus.ResourcesStatus;

using static CysaLia.Tests.TestServer;

namespace CysaLia.Tests
{
    /// <summary>
    /// Cloud to disk, through SyncController as the client drives it, against the replacement server.
    /// </summary>
    [Collection("Engine")]
    public class SyncDownTests : IDisposable
    {
        private readonly ServerStore store;
        private readonly string root;

        public SyncDownTests()
        {
            TestServer.SignIn();
            store = TestServer.Server.Store;
            // xUnit builds a new instance for every test, so each test gets its own empty root,
            // and no earlier download can satisfy its waits.
            root = Path.Combine(Path.GetTempPath(), "cysalia-down-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            GlobalResources.RootPath = root;
            // As the client starts: the engine first, then the overlay status subscribes to it.
            SyncController.Instance.ToString();
            Status.Instance.Init();
        }

        public void Dispose()
        {
            // Stopping here means the next test starts from an engine that is not syncing.
            SyncController.Instance.StopSync();
        }

        private string NewProject(string title)
        {
            string prjId = "down-" + Guid.NewGuid().ToString("N");
            // "other" is the account that makes the cloud-side edits, so these count as changes
            // from a user other than the signed-in one.
            store.AddUser("other", "Other", "13800000008", "a0000000000000000000000000000008", "r0000000000000000000000000000008");
            store.AddProject(prjId, title, TestServer.UserId, "other");
            return prjId;
        }

        private static bool Same(string path, ServerResource res)
        {
            // Two files count as the same when the file exists, its length equals the resource
            // size, and its MD5 equals the resource's MD5.
            return File.Exists(path) && new FileInfo(path).Length == res.Size && Md5(path) == res.Md5;
        }

        [Fact]
        public void FirstDownload_BringsProjectWithNestedFoldersUnderRoot()
        {
            string prjId = NewProject("Nested");
            var a = store.CreateFolder(prjId, prjId, "A", TestServer.UserId);
            var b = store.CreateFolder(prjId, a.ResId, "B", TestServer.UserId);
            var f1 = store.PutFile(prjId, prjId, "top.txt", Bytes("top"), TestServer.UserId);
            var f2 = store.PutFile(prjId, a.ResId, "mid.txt", Bytes("middle file"), TestServer.UserId);
            // 300000 bytes cycling through 0 to 255 give the deepest file a size well beyond the
            // small text files.
            var f3 = store.PutFile(prjId, b.ResId, "deep.bin", Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray(), TestServer.UserId);
            store.CreateFolder(prjId, b.ResId, "empty", TestServer.UserId);

            SyncController.Instance.DownloadAllResources();

            string prj = Path.Combine(root, "Nested");
            Assert.True(WaitFor(() => Same(Path.Combine(prj, "top.txt"), f1) && Same(Path.Combine(prj, "A", "mid.txt"), f2)
                && Same(Path.Combine(prj, "A", "B", "deep.bin"), f3)));
            // The empty folder holds no file, so only the folder creation itself can make it
            // appear.
            Assert.True(Directory.Exists(Path.Combine(prj, "A", "B", "empty")));
            Assert.True(SyncController.Instance.SyncRunning);
            // Besides the bytes, the overlay status for the deepest file must reach synced.
            Assert.True(WaitFor(() => Status.Instance.GetResourceRawStatus(Path.Combine(prj, "A", "B", "deep.bin")) == Status.ResStatus.synced));
        }

        [Fact]
        public void CloudChanges_AreAppliedOnDisk_OnlyWhileRunning()
        {
            string prjId = NewProject("Changes");
            var d = store.CreateFolder(prjId, prjId, "D", TestServer.UserId);
            var mod = store.PutFile(prjId, prjId, "mod.txt", Bytes("v1"), TestServer.UserId);
            var ren = store.PutFile(prjId, prjId, "ren.txt", Bytes("rename me"), TestServer.UserId);
            var mov = store.PutFile(prjId, prjId, "mov.txt", Bytes("move me"), TestServer.UserId);
            var del = store.PutFile(prjId, d.ResId, "del.txt", Bytes("delete me"), TestServer.UserId);
            SyncController.Instance.DownloadAllResources();
            string prj = Path.Combine(root, "Changes");
            Assert.True(WaitFor(() => Same(Path.Combine(prj, "mod.txt"), mod) && Same(Path.Combine(prj, "D", "del.txt"), del)
                && File.Exists(Path.Combine(prj, "ren.txt")) && File.Exists(Path.Combine(prj, "mov.txt"))));

            // Stopped: the cloud changes wait.
            SyncController.Instance.StopSync();
            Assert.False(SyncController.Instance.SyncRunning);
            mod = store.PutFile(prjId, prjId, "mod.txt", Bytes("version two"), "other");
            store.Rename(prjId, ren.ResId, "renamed.txt", "other");
            store.Move(prjId, d.ResId, new[] { mov.ResId }, "other");
            store.Delete(prjId, new[] { del.ResId }, "other");
            var added = store.PutFile(prjId, d.ResId, "new.txt", Bytes("new"), "other");
            // Four seconds would give a running engine time to act; because sync is stopped, the
            // old names must still be on disk.
            Thread.Sleep(4000);
            Assert.True(File.Exists(Path.Combine(prj, "ren.txt")));
            Assert.True(File.Exists(Path.Combine(prj, "D", "del.txt")));

            // After recovery, the five queued cloud changes must all be applied: the new version,
            // the rename, the move into D, the deletion and the new file.
            SyncController.Instance.RecoverSync();
            Assert.True(WaitFor(() => Same(Path.Combine(prj, "mod.txt"), mod)
                && File.Exists(Path.Combine(prj, "renamed.txt")) && !File.Exists(Path.Combine(prj, "ren.txt"))
                && File.Exists(Path.Combine(prj, "D", "mov.txt")) && !File.Exists(Path.Combine(prj, "mov.txt"))
                && !File.Exists(Path.Combine(prj, "D", "del.txt"))
                && Same(Path.Combine(prj, "D", "new.txt"), added)));

            // A project renamed in the cloud renames its folder when the projects are read again.
            store.FindProject(prjId).Title = "Changes renamed";
            // These assertions run immediately without WaitFor, so the folder rename has to be
            // done by the time InitAllProjectsUpdate returns.
            SyncController.Instance.InitAllProjectsUpdate(root);
            Assert.False(Directory.Exists(prj));
            Assert.True(Same(Path.Combine(root, "Changes renamed", "D", "new.txt"), added));
        }

        [Fact]
        public void Restart_LoadsTreesFromDatabase_AndKeepsFollowingTheCloud()
        {
            string prjId = NewProject("Restart");
            var keep = store.PutFile(prjId, prjId, "keep.txt", Bytes("keep"), TestServer.UserId);
            SyncController.Instance.DownloadAllResources();
            string path = Path.Combine(root, "Restart", "keep.txt");
            Assert.True(WaitFor(() => Same(path, keep)));

            // Another root and back: the controllers of this root are built again from the database.
            SyncController.Instance.StopSync();
            // Switching to a throwaway root and back forces the controllers for this root to be
            // rebuilt from the database, not kept in memory.
            SyncController.Instance.InitAllProjectsUpdate(Path.Combine(Path.GetTempPath(), "cysalia-other-" + Guid.NewGuid().ToString("N")));
            SyncController.Instance.InitAllProjectsUpdate(root);
            SyncController.Instance.RecoverSync();
            keep = store.PutFile(prjId, prjId, "keep.txt", Bytes("keep, version two"), "other");
            Assert.True(WaitFor(() => Same(path, keep)));
            // Exactly one file in the project folder means the new version replaced keep.txt in
            // place, with no extra copy beside it.
            Assert.Single(Directory.GetFiles(Path.Combine(root, "Restart")));
        }

        [Fact]
        public void FileLockedInCloud_IsReadOnlyUntilUnlocked()
        {
            string prjId = NewProject("Locks");
            var file = store.PutFile(prjId, prjId, "plan.rvt", Bytes("plan"), TestServer.UserId);
            SyncController.Instance.DownloadAllResources();
            string path = Path.Combine(root, "Locks", "plan.rvt");
            Assert.True(WaitFor(() => Same(path, file)));
            Assert.False(new FileInfo(path).IsReadOnly);

            // The file is locked as "other"; the read-only attribute on disk has to follow the
            // cloud lock and clear again on unlock.
            store.Lock(prjId, file.ResId, "other", "00-11-22-33-44-55");
            Assert.True(WaitFor(() => new FileInfo(path).IsReadOnly));
            store.Unlock(prjId, file.ResId, "other", "00-11-22-33-44-55");
            Assert.True(WaitFor(() => !new FileInfo(path).IsReadOnly));
        }

        [Fact]
        public void DownloadFailingItsMd5Check_IsNotKept()
        {
            string prjId = NewProject("Broken");
            var good = store.PutFile(prjId, prjId, "good.txt", Bytes("good"), TestServer.UserId);
            var bad = store.PutFile(prjId, prjId, "bad.txt", Bytes("original content"), TestServer.UserId);
            string obj = Path.Combine(TestServer.DataFolder, "objects", store.FileVersion(bad, 0).ObjectName);
            // "original content" and "damaged content!" are both 16 bytes long, so the size still
            // matches and only the MD5 check can reject the download.
            File.WriteAllBytes(obj, Bytes("damaged content!"));

            SyncController.Instance.DownloadAllResources();
            string prj = Path.Combine(root, "Broken");
            Assert.True(WaitFor(() => Same(Path.Combine(prj, "good.txt"), good)));
            // Three more seconds after the good file arrives give the bad download time to finish
            // and be discarded.
            Thread.Sleep(3000);
            Assert.False(File.Exists(Path.Combine(prj, "bad.txt")));

            // Once the server holds the right bytes, the retried download is kept.
            File.WriteAllBytes(obj, Bytes("original content"));
            Assert.True(WaitFor(() => Same(Path.Combine(prj, "bad.txt"), bad)));
        }

        /// <summary>
        /// "AB" begins with the letters "A", so code that matches paths by string prefix alone
        /// would count AB's contents as part of A. The test expects A to be moved into AB without
        /// any node being reported as removed.
        /// </summary>
        [Fact]
        public void CloudFolderMovedIntoSiblingWhoseNameItBegins_IsMovedNotDeletedAndFetchedAgain()
        {
            string prjId = NewProject("Prefix move");
            var a = store.CreateFolder(prjId, prjId, "A", TestServer.UserId);
            var ab = store.CreateFolder(prjId, prjId, "AB", TestServer.UserId);
            var file = store.PutFile(prjId, a.ResId, "f.txt", Bytes("in A"), TestServer.UserId);
            SyncController.Instance.DownloadAllResources();
            string prj = Path.Combine(root, "Prefix move");
            Assert.True(WaitFor(() => Same(Path.Combine(prj, "A", "f.txt"), file) && Directory.Exists(Path.Combine(prj, "AB"))));

            var removed = new List<string>();
            // Events arrive on engine threads, so the list is locked both when an entry is added
            // and when it is read.
            Action<RALRETOTreeEventArgs> onChange = e =>
            {
                if (e.EventType == NodeChangedEventType.NodeRemoved)
                    lock (removed) removed.Add(e.LocalFullName);
            };
            SyncController.Instance.LocalNodeChanged += onChange;
            try
            {
                store.Move(prjId, ab.ResId, new[] { a.ResId }, "other");
                Assert.True(WaitFor(() => Same(Path.Combine(prj, "AB", "A", "f.txt"), file) && !Directory.Exists(Path.Combine(prj, "A"))));
            }
            finally
            {
                SyncController.Instance.LocalNodeChanged -= onChange;
            }
            Assert.Empty(removed);
        }

        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// InvokeMember with the broad flags reaches non-public methods and picks the overload from
        /// the runtime types of the arguments.
        /// </summary>
        private static object Call(object target, string method, params object[] args)
        {
            return target.GetType().InvokeMember(method, BindingFlags.InvokeMethod | Any, null, target, args);
        }

        /// <summary>
        /// The engine's own node for a local path (its trees and nodes are internal).
        /// </summary>
        private static object LocalNode(string path)
        {
            // Walks every project controller held by the private manager and asks each local tree
            // for the node at this path.
            var manager = typeof(SyncController).GetField("_manager", Any).GetValue(SyncController.Instance);
            var nodeType = typeof(SyncController).Assembly.GetType("CysaLiaLib.Sync.INEFSLocalNode");
            foreach (var controller in (IEnumerable)Call(manager, "GetAllControllers"))
            {
                var tree = controller.GetType().GetProperty("LocalTree").GetValue(controller);
                var args = new object[] { path, null };
                // Reflection writes the out parameter back into args[1], so the node is read from
                // there once the call returns true. If no tree finds the path, the method returns
                // null.
                if ((bool)tree.GetType().GetMethod("GetNodeByPath").MakeGenericMethod(nodeType).Invoke(tree, args))
                    return args[1];
            }
            return null;
        }

        [Fact]
        public void FolderLeavingTheSync_DropsItsFilesQueuedWork_NotThatOfASiblingWhoseNameItBegins()
        {
            string prjId = NewProject("Prefix work");
            var a = store.CreateFolder(prjId, prjId, "A", TestServer.UserId);
            var ab = store.CreateFolder(prjId, prjId, "AB", TestServer.UserId);
            var fa = store.PutFile(prjId, a.ResId, "a.txt", Bytes("a"), TestServer.UserId);
            var fb = store.PutFile(prjId, ab.ResId, "b.txt", Bytes("b"), TestServer.UserId);
            SyncController.Instance.DownloadAllResources();
            string prj = Path.Combine(root, "Prefix work");
            string pa = Path.Combine(prj, "A", "a.txt"), pb = Path.Combine(prj, "AB", "b.txt");
            Assert.True(WaitFor(() => Same(pa, fa) && Same(pb, fb)));
            // Stopped, the transfer manager holds its tasks instead of running them.
            SyncController.Instance.StopSync();

            var transfers = typeof(SyncController).Assembly.GetType("CysaLiaLib.Sync.FileTransfer.FileTransferMgr").GetProperty("Instance").GetValue(null);
            var uploadType = typeof(SyncController).Assembly.GetType("CysaLiaLib.Sync.FileTransfer.FileUploadTask");
            object folder = LocalNode(Path.Combine(prj, "A")), nodeA = LocalNode(pa), nodeB = LocalNode(pb);
            // The constructor is non-public, so Activator is given the broad flags along with the
            // node and the operation type.
            object taskA = Activator.CreateInstance(uploadType, Any, null, new[] { nodeA, TransferOperationType.UpdateCloud }, null);
            object taskB = Activator.CreateInstance(uploadType, Any, null, new[] { nodeB, TransferOperationType.UpdateCloud }, null);
            var analyzer = FileAnalyzer.Instance;
            // Held, the analyzer's list waits for this test: its thread analyses nothing meanwhile.
            lock (typeof(FileAnalyzer).GetField("_tasks", Any).GetValue(analyzer))
            {
                try
                {
                    Call(analyzer, "Add", nodeA, null);
                    Call(analyzer, "Add", nodeB, null);
                    Call(transfers, "AddUploadTask", taskA);
                    Call(transfers, "AddUploadTask", taskB);

                    // What the engine does for a folder deleted locally or in the cloud.
                    Call(analyzer, "Remove", folder);
                    Call(transfers, "RemoveTask", folder);

                    // Filtering on prj ignores any tasks from other tests. Only the AB file may
                    // remain, which shows that removing folder A did not catch AB by its shared
                    // prefix.
                    Assert.Equal(new[] { pb }, analyzer.Tasks.Select(t => t.FileName).Where(n => n.StartsWith(prj)).ToArray());
                    Assert.False((bool)Call(transfers, "ContainsTask", taskA));
                    Assert.True((bool)Call(transfers, "ContainsTask", taskB));
                }
                finally
                {
                    // The queued work is cleared whatever the outcome, so it cannot run once sync
                    // starts again in a later test.
                    Call(analyzer, "Remove", nodeA);
                    Call(analyzer, "Remove", nodeB);
                    Call(transfers, "RemoveUploadTask", taskA);
                    Call(transfers, "RemoveUploadTask", taskB);
                }
            }
        }
    }
}
