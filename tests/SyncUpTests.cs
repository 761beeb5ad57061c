/*
 * Exercises sync from disk to cloud. Each test builds a project in the test server's store and
 * downloads it through StartProject. It then changes files on disk and polls the store until the
 * resources there reflect the change. Every test shares one static root; the constructor signs in
 * and points the engine at that root, and Dispose stops sync. Failures are read back from
 * SyncInfoManager's list of failed operations.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BimServer;
using CysaLiaLib.Controller;
using CysaLiaLib.PublicInformModules;
using CysaLiaLib.Utility;
using Xunit;

using static CysaLia.Tests.TestServer;

namespace CysaLia.Tests
{
    /// <summary>
    /// Disk to cloud, through SyncController as the client drives it, against the replacement server.
    /// </summary>
    [Collection("Engine")]
    public class SyncUpTests : IDisposable
    {
        // One root for the class: a new root would bring every project of the server down again.
        private static readonly string root = Path.Combine(Path.GetTempPath(), "cysalia-up-" + Guid.NewGuid().ToString("N"));
        private readonly ServerStore store;

        public SyncUpTests()
        {
            TestServer.SignIn();
            store = TestServer.Server.Store;
            Directory.CreateDirectory(root);
            GlobalResources.RootPath = root;
        }

        public void Dispose()
        {
            SyncController.Instance.StopSync();
        }

        /// <summary>
        /// A project with the given cloud files, downloaded: the engine runs on it.
        /// </summary>
        private string StartProject(string title, out string prjId, params string[] files)
        {
            // Each cloud file's content is its own name, so the wait below can check the text of
            // every download against its file name.
            prjId = "up-" + Guid.NewGuid().ToString("N");
            store.AddUser("other", "Other", "13800000008", "a0000000000000000000000000000008", "r0000000000000000000000000000008");
            store.AddProject(prjId, title, TestServer.UserId, "other");
            foreach (var file in files)
                store.PutFile(prjId, prjId, file, Bytes(file), TestServer.UserId);
            SyncController.Instance.DownloadAllResources();
            string prj = Path.Combine(root, title);
            Assert.True(WaitFor(() => files.All(f => File.Exists(Path.Combine(prj, f)) && File.ReadAllText(Path.Combine(prj, f)) == f)));
            Thread.Sleep(1000);
            return prj;
        }

        private static bool InCloud(ServerResource res, string path)
        {
            // A resource counts as uploaded only if it exists, is not a folder, and matches the
            // local file in MD5 and size.
            return res != null && !res.IsFolder && res.Md5 == Md5(path) && res.Size == new FileInfo(path).Length;
        }

        [Fact]
        public void NewLocalFileAndFolder_AreUploaded()
        {
            string prjId;
            string prj = StartProject("UpNew", out prjId, "seed.txt");
            File.WriteAllText(Path.Combine(prj, "new.txt"), "a new local file");
            Directory.CreateDirectory(Path.Combine(prj, "Sub"));
            File.WriteAllBytes(Path.Combine(prj, "Sub", "inner.bin"), Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray());

            Assert.True(WaitFor(() => InCloud(store.FindByName(prjId, "new.txt", ""), Path.Combine(prj, "new.txt"))));
            Assert.True(WaitFor(() =>
            {
                var sub = store.FindByName(prjId, "Sub", "");
                // The inner file is looked up under the cloud folder's ResId, so it has to land
                // inside Sub, not at the top level.
                return sub != null && sub.IsFolder && InCloud(store.FindByName(prjId, "inner.bin", sub.ResId), Path.Combine(prj, "Sub", "inner.bin"));
            }));
        }

        [Fact]
        public void ChangedLocalFile_BecomesNewVersion()
        {
            string prjId;
            string prj = StartProject("UpChange", out prjId, "doc.txt");
            string path = Path.Combine(prj, "doc.txt");
            var res = store.FindByName(prjId, "doc.txt", "");
            // A file put once is at version 1; a local edit must raise the same resource to
            // version 2 with the local bytes.
            Assert.Equal(1, res.Version);

            File.WriteAllText(path, "edited on this machine");
            Assert.True(WaitFor(() => store.Find(prjId, res.ResId).Version == 2 && InCloud(store.Find(prjId, res.ResId), path)));
        }

        [Fact]
        public void LocalRenameMoveAndDelete_ReachTheServer()
        {
            string prjId;
            string prj = StartProject("UpMove", out prjId, "ren.txt", "mov.txt", "del.txt");
            var ren = store.FindByName(prjId, "ren.txt", "");
            var mov = store.FindByName(prjId, "mov.txt", "");
            var del = store.FindByName(prjId, "del.txt", "");
            Directory.CreateDirectory(Path.Combine(prj, "D"));
            // Waiting for D in the cloud first means the later move into it has a parent that
            // already exists there.
            Assert.True(WaitFor(() => store.FindByName(prjId, "D", "") != null));

            File.Move(Path.Combine(prj, "ren.txt"), Path.Combine(prj, "renamed.txt"));
            File.Move(Path.Combine(prj, "mov.txt"), Path.Combine(prj, "D", "mov.txt"));
            File.Delete(Path.Combine(prj, "del.txt"));

            var d = store.FindByName(prjId, "D", "");
            // A rename keeps the ResId and changes the name, a move changes the parent id, and a
            // delete removes the resource entirely.
            Assert.True(WaitFor(() => store.Find(prjId, ren.ResId).Name == "renamed.txt"
                && store.Find(prjId, mov.ResId).PResId == d.ResId
                && store.Find(prjId, del.ResId) == null));
            Assert.True(File.Exists(Path.Combine(prj, "renamed.txt")));

            Directory.Move(Path.Combine(prj, "D"), Path.Combine(prj, "E"));
            // Renaming the folder on disk must keep its ResId, and the moved file must stay its
            // child.
            Assert.True(WaitFor(() => store.Find(prjId, d.ResId).Name == "E" && store.Find(prjId, mov.ResId).PResId == d.ResId));
        }

        [Fact]
        public void FileEditedOnBothSides_EndsAsConflictCopy()
        {
            string prjId;
            string prj = StartProject("UpConflict", out prjId, "plan.txt");
            // Both edits are made while sync is stopped, so neither one can be uploaded or
            // downloaded before the other happens.
            SyncController.Instance.StopSync();
            var cloud = store.PutFile(prjId, prjId, "plan.txt", Bytes("edited in the cloud"), "other");
            File.WriteAllText(Path.Combine(prj, "plan.txt"), "edited here");
            Thread.Sleep(4000);
            SyncController.Instance.RecoverSync();

            // The local edit has to survive in the conflict copy, which is also uploaded, while
            // plan.txt takes the cloud content and the cloud MD5 stays unchanged.
            string copy = Path.Combine(prj, "plan_冲突.txt");
            Assert.True(WaitFor(() => File.Exists(copy) && File.ReadAllText(copy) == "edited here"
                && InCloud(store.FindByName(prjId, "plan_冲突.txt", ""), copy)));
            Assert.True(WaitFor(() => File.ReadAllText(Path.Combine(prj, "plan.txt")) == "edited in the cloud"));
            Assert.Equal(cloud.Md5, store.FindByName(prjId, "plan.txt", "").Md5);
        }

        [Fact]
        public void RenameRefusedByServer_IsListedAsFailure()
        {
            string prjId;
            string prj = StartProject("UpFail", out prjId, "a.txt");
            // Names the cloud holds for junk files, which are never downloaded.
            var junk = store.PutFile(prjId, prjId, "taken.txt", Bytes("junk"), "other");
            var junkUp = store.PutFile(prjId, prjId, "up.txt", Bytes("junk up"), "other");
            // Setting AntispamStatus to 2 on both files makes them the junk files the comment
            // above describes; the four-second wait then shows they were never downloaded.
            junk.AntispamStatus = junkUp.AntispamStatus = 2;
            Thread.Sleep(4000);
            Assert.False(File.Exists(Path.Combine(prj, "taken.txt")));

            // The rename and the new file both target names that the junk files still hold in the
            // cloud.
            File.Move(Path.Combine(prj, "a.txt"), Path.Combine(prj, "taken.txt"));
            File.WriteAllText(Path.Combine(prj, "up.txt"), "a new local file");
            Assert.True(WaitFor(() => new SyncInfoManager().GetAllFailedInfo()
                .Any(i => i.OperationType == CysaLiaLib.Sync.OperationType.云端节点改名 && i.Exception != null)));
            Assert.True(WaitFor(() => new SyncInfoManager().GetAllFailedInfo()
                .Any(i => i.OperationType == CysaLiaLib.Sync.OperationType.云端新建节点 && i.ResourcePath == Path.Combine(prj, "up.txt"))));
            // Retried on every pass, it stays one entry.
            Thread.Sleep(7000);
            // Seven seconds span several retries, and the list must still hold exactly one rename
            // failure for this project.
            Assert.Single(new SyncInfoManager().GetAllFailedInfo().Where(i => i.OperationType == CysaLiaLib.Sync.OperationType.云端节点改名 && i.ResourcePath.StartsWith(prj)));
            // The refused rename leaves the cloud file under its old name.
            var res = store.FindByName(prjId, "a.txt", "");
            Assert.NotNull(res);

            // The names are free again: the rename and the upload go through and their failures leave the list.
            store.Delete(prjId, new[] { junk.ResId, junkUp.ResId }, "other");
            Assert.True(WaitFor(() => store.Find(prjId, res.ResId).Name == "taken.txt"
                && InCloud(store.FindByName(prjId, "up.txt", ""), Path.Combine(prj, "up.txt"))
                && !new SyncInfoManager().GetAllFailedInfo().Any(i => i.ResourcePath.StartsWith(prj))));
        }

        [Fact]
        public void NewFileAndFolderMadeTogether_AreUploadedOnceEach()
        {
            string prjId;
            string prj = StartProject("UpTogether", out prjId, "seed.txt");
            // Each of the six rounds makes a file, a folder and a file inside that folder, with a
            // 2.5-second pause between rounds.
            for (int i = 1; i <= 6; i++)
            {
                File.WriteAllText(Path.Combine(prj, "f" + i + ".txt"), "x" + i);
                Directory.CreateDirectory(Path.Combine(prj, "D" + i));
                File.WriteAllText(Path.Combine(prj, "D" + i, "i.txt"), "in" + i);
                Thread.Sleep(2500);
            }

            Assert.True(WaitFor(() => Enumerable.Range(1, 6).All(i =>
            {
                var folder = store.FindByName(prjId, "D" + i, "");
                return InCloud(store.FindByName(prjId, "f" + i + ".txt", ""), Path.Combine(prj, "f" + i + ".txt"))
                    && folder != null && InCloud(store.FindByName(prjId, "i.txt", folder.ResId), Path.Combine(prj, "D" + i, "i.txt"));
            })));
            // A second upload of a file would be refused (its name is taken) and listed.
            Thread.Sleep(3000);
            Assert.DoesNotContain(new SyncInfoManager().GetAllFailedInfo(), i => i.ResourcePath.StartsWith(prj));
        }
    }
}
