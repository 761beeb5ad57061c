/*
 * Tests the CysaLiaLib core outside the sync engine by calling its members directly and, for
 * private ones, through reflection by name. The tests cover the SQLite-backed helper, the database
 * upgrade, server sessions against TestServer.Server, log upload, the reachability check and the
 * thread manager. Tests in this class run in a collection that never runs in parallel with other
 * collections, because they change process-wide state. That state includes GlobalResources tokens,
 * RootPath, ProductVersion, the config database operator, environment variables and app settings.
 * Tokens, environment variables, the config operator and the app setting are saved first and put
 * back in finally blocks. Reflection lookups are by string, so renaming those members breaks the
 * tests at run time rather than at build.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BimServer;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Db;
using CysaLiaLib.ThreadMgr;
using CysaLiaLib.Utility;
using Xunit;
using DbUserInfo = CysaLiaLib.Db.UserInfo;
using ResourcesStatus = CysaLiaLib.ResourcesStatus.ResourcesStatus;

namespace CysaLia.Tests
{
    /// <summary>
    /// 002's core outside the sync engine: databases, the 0.6 migration, the server session with
    /// its token renewal, the log upload and the reachability check.
    /// </summary>
    [CollectionDefinition("CysaLiaLib global state", DisableParallelization = true)]
    public class LibCoreCollection { }

    /// <summary>
    /// DisableParallelization on the collection definition makes xUnit run this collection apart
    /// from every other collection, so no other test class changes GlobalResources while these
    /// tests run.
    /// </summary>
    [Collection("CysaLiaLib global state")]
    public class LibCoreTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder under the
        /// temp path and tests never share files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "LibCoreTests-" + Guid.NewGuid().ToString("N"));

        public LibCoreTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // An IOException during cleanup, such as a file still held open, is ignored so cleanup
            // cannot fail a test; other exception types still propagate.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        [Fact]
        public void DatabaseHelper_KeepsUsersSettingsAndResourcesInSqliteFile()
        {
            string configDb = Path.Combine(dir, "config.db");
            // Only the user table is created in config.db, and the connection is closed before the
            // helper takes the operator over.
            var op = new global::Utility.DatabaseOperator(configDb, false);
            op.ConnectDB();
            op.CreateTable<DbUserInfo>();
            op.CloseConnection();
            using (var helper = new BIMDatabaseHelper(op))
            {
                // The insert stores every column, tokens and root folder included, so the update
                // below can show which columns it leaves untouched.
                helper.InsertUserInfo(new DbUserInfo { user_id = "u1", true_name = "A", user_tel = "1", token = "t", rtoken = "r", folder_path = "/root" });
                // A sign-in writes id, name and phone only: tokens and root folder stay.
                helper.UpdateUserInfo(new DbUserInfo { user_id = "u1", true_name = "B", user_tel = "2" });
            }
            // The helper connected the operator again; once it is closed, another one opens the file.
            op.CloseConnection();
            // A second operator on the same file, opened after the first is closed, shows the rows
            // reached the file; Single also fails if the update had added a second u1 row.
            var stored = new BIMDatabaseHelper(new global::Utility.DatabaseOperator(configDb, false)).GetAllUserInfo().Single();
            // Expected values: name and phone from the update (B, 2), and tokens and folder still
            // from the insert (t, r, /root).
            Assert.Equal(new[] { "B", "2", "t", "r", "/root" }, new[] { stored.true_name, stored.user_tel, stored.token, stored.rtoken, stored.folder_path });

            // user.db gets the three per-user tables the helper reads: local resources, cloud
            // resources and settings.
            var userOp = new global::Utility.DatabaseOperator(Path.Combine(dir, "user.db"), false);
            userOp.CreateTable<ResourceInfo>();
            userOp.CreateTable<CloudResourceInfo>();
            userOp.CreateTable<Settings>();
            // Resource paths are kept relative to the root folder, when one is set.
            string file = Path.Combine(string.IsNullOrEmpty(GlobalResources.RootPath) ? dir : GlobalResources.RootPath, "P", "a.txt");
            using (var helper = new BIMDatabaseHelper(userOp))
            {
                // On a Settings table with no rows, NotificationWindowEnabled returns true.
                Assert.True(helper.NotificationWindowEnabled());
                // The port is set here and only read back after the resource writes and the
                // rolled-back transaction, so it must survive them.
                helper.proxyPort = 8080;
                helper.InsertOrUpdateResourceInfo(new ResourceInfo { id = "l1", cloudId = "c1", path = file, type = 4, projID = "p", mtimeLocal = 5 });
                // The same local id written twice: the second call updates the existing row, so
                // the project ends with one row whose mtimeLocal is 6, not 5.
                helper.InsertOrUpdateResourceInfo(new ResourceInfo { id = "l1", cloudId = "c1", path = file, type = 4, projID = "p", mtimeLocal = 6 });
                helper.InsertOrUpdateCloudResourceInfo(new CloudResourceInfo { id = "c1", projID = "p", type = 4 });
                helper.InsertOrUpdateCloudResourceInfo(new CloudResourceInfo { id = "c2", projID = "p", type = 4 });
                // c2 is inserted and then deleted by id, leaving c1 as the only cloud resource of
                // project p.
                helper.DeleteCloudResourceByID("c2");
                // A rolled back transaction leaves nothing behind.
                helper.BeginTransaction();
                helper.InsertOrUpdateCloudResourceInfo(new CloudResourceInfo { id = "c3", projID = "p", type = 4 });
                // The false argument selects rollback; the Single on cloud resources at the end
                // would throw if c3 had been kept.
                helper.EndTransaction(false);

                Assert.Equal(8080, helper.proxyPort);
                // The lookup takes the absolute path even though the stored path is relative to
                // the root folder, so the helper maps between the two forms.
                Assert.Equal(6, helper.GetFileResourceInfo(file).mtimeLocal);
                Assert.Equal("l1", helper.GetAllResourcesOfProject("p").Single().id);
                Assert.Equal("c1", helper.GetAllCloudResourcesOfProject("p").Single().id);
            }
        }

        [Fact]
        public void UpdateDatabase_MigratesA06DatabaseToLocalIds()
        {
            // Pointing XDG_DATA_HOME at the test folder places the paths PathHelper returns below
            // under it; the old value and the global config operator are kept for the finally
            // block.
            string oldXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            var oldConfigOperator = GlobalResources.ConfigDataBaseOperator;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            try
            {
                GlobalResources.ProductVersion = "1.0.0.0";
                Directory.CreateDirectory(PathHelper.GetAppDataPath());
                var config = new global::Utility.DatabaseOperator(PathHelper.GetConfigDBPath(), false);
                config.CreateTable<DbUserInfo>();
                // The upgrade reaches the user's database through the user row in config.db, so u1
                // is registered there first, and the same id builds the database path.
                new BIMDatabaseHelper(config).InsertUserInfo(new DbUserInfo { user_id = "u1", user_tel = "138" });
                string userDb = PathHelper.GetSpecificUserDBPath(new DbUserInfo { user_id = "u1" });
                Directory.CreateDirectory(Path.GetDirectoryName(userDb));
                var old = new global::Utility.DatabaseOperator(userDb, false);
                // The old layout is created by hand: ids are the server's ids, there is no cloudId
                // or parentId column, and folder A has type 1.
                old.Execute("CREATE TABLE ProjectInfo (id varchar primary key not null, name varchar, path varchar, hosterName varchar, roleCode integer)");
                old.Execute("CREATE TABLE ResourceInfo (id varchar primary key not null, name varchar, path varchar, projID varchar, version integer, type integer, ctimeLocal integer, mtimeLocal integer, MD5 varchar)");
                string prj = Path.Combine(dir, "root", "P");
                // Rows deleted earlier leave rowid gaps.
                old.Execute("INSERT INTO ProjectInfo VALUES (?, ?, ?, ?, ?)", "p0", "Gone", prj + "0", "h", 1);
                old.Execute("INSERT INTO ResourceInfo VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)", "r0", "gone.txt", Path.Combine(prj, "gone.txt"), "p1", 1, 4, 0, 0, "");
                old.Execute("INSERT INTO ProjectInfo VALUES (?, ?, ?, ?, ?)", "p1", "P", prj, "h", 1);
                old.Execute("INSERT INTO ResourceInfo VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)", "r1", "A", Path.Combine(prj, "A"), "p1", 0, 1, 0, 0, "");
                old.Execute("INSERT INTO ResourceInfo VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)", "r2", "b.txt", Path.Combine(prj, "A", "b.txt"), "p1", 2, 4, 0, 0, "m");
                // After these deletes the rowids are not dense: p1 sits at rowid 2, and r1 and r2
                // sit at rowids 2 and 3.
                old.Execute("DELETE FROM ProjectInfo WHERE id = ?", "p0");
                old.Execute("DELETE FROM ResourceInfo WHERE id = ?", "r0");
                // Both connections are closed before the upgrade, which opens the files itself.
                old.CloseConnection();
                config.CloseConnection();

                Assert.True(CysaLiaLib.Db.DatabaseUpdate.UpdateDatabase());

                var migrated = new global::Utility.DatabaseOperator(userDb, false);
                // Single: deleted project p0 must not reappear, so only p1 remains.
                var project = migrated.QueryAll<ProjectInfo>(p => true).Single();
                var folder = migrated.QueryFirst<ResourceInfo>(r => r.cloudId == "r1");
                var file = migrated.QueryFirst<ResourceInfo>(r => r.cloudId == "r2");
                migrated.CloseConnection();
                // Each migrated row keeps the old server id as cloudId and gets a new local id;
                // parentId then links file b.txt to folder A and A to the project by those local
                // ids.
                Assert.Equal("p1", project.cloudId);
                Assert.NotEqual("p1", project.id);
                // Folder A's type 1 becomes 3.
                Assert.Equal(3, folder.type);
                Assert.Equal(project.id, folder.parentId);
                Assert.Equal(folder.id, file.parentId);
                // The file's version is copied as it was, 2.
                Assert.Equal(2, file.version);
                // The upgrade records the new database version, 0.6, as the first line of the
                // version file in the app data folder.
                Assert.Equal("0.6", File.ReadAllLines(Path.Combine(PathHelper.GetAppDataPath(), PathHelper.DatabaseVersionFileName))[0]);
            }
            finally
            {
                // The upgrade installs its config.db operator globally: give back the run's one.
                GlobalResources.ConfigDataBaseOperator?.CloseConnection();
                GlobalResources.ConfigDataBaseOperator = oldConfigOperator;
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldXdg);
            }
        }

        [Fact]
        public void BIMSession_GetsUserAndRenewsExpiredTokenThrough15012()
        {
            // The shared test server's Store is changed directly below to set up users, expiry and
            // logout.
            var s = TestServer.Server;
            GlobalResources.ProductVersion = "1.0.0.0";
            // Tokens are global, so they are saved here and restored in finally for the tests that
            // follow.
            string oldToken = GlobalResources.CurrentToken, oldRefresh = GlobalResources.RefreshToken;
            s.Store.AddUser("session-user", "张三", "13800000000", "a1", "r1");
            GlobalResources.SetToken("a1", "r1");
            // The counter records TokenChanged events; a call made with valid tokens must not
            // raise one.
            int changes = 0;
            EventHandler<EventArgs> onChange = (o, e) => changes++;
            GlobalResources.TokenChanged += onChange;
            try
            {
                var session = new BIMSession();
                // Result blocks on the task; with valid token a1 the call returns the stored phone
                // number without renewal.
                Assert.Equal("13800000000", session.GetUser().Result.userTel);
                Assert.Equal(0, changes);

                // With the access token expired, the next request gets the server's 15012
                // response; the session renews with r1, retries, and raises TokenChanged exactly
                // once.
                s.Store.ExpireAccessToken("session-user");
                Assert.Equal("session-user", session.GetUser().Result.userID);
                Assert.Equal(1, changes);
                var user = s.Store.FindUser("session-user");
                // The globals must now hold exactly the new pair the server issued for this user.
                Assert.Equal(new[] { user.AccessToken, user.RefreshToken }, new[] { GlobalResources.CurrentToken, GlobalResources.RefreshToken });
                Assert.NotEqual("a1", GlobalResources.CurrentToken);

                // Without a valid refresh token the second 15012 is the caller's error.
                s.Store.Logout("session-user");
                // The failure surfaces through Task.Result as an AggregateException whose inner
                // exception is the BIMException carrying the response code.
                var ex = Assert.Throws<AggregateException>(() => session.GetUser().Result);
                Assert.Equal(BIMResponseCode.SYS_AUTH_LOGIN_EXPIRE, Assert.IsType<BIMException>(ex.InnerException).ResponseCode);
            }
            finally
            {
                GlobalResources.TokenChanged -= onChange;
                GlobalResources.SetToken(oldToken, oldRefresh);
            }
        }

        [Fact]
        public void RenewedTokens_KeepTheirEqualsSigns()
        {
            string oldToken = GlobalResources.CurrentToken, oldRefresh = GlobalResources.RefreshToken;
            // executeCookie is private and static, so it is found by reflection; given a cookie
            // header string, it stores both tokens in GlobalResources.
            var executeCookie = typeof(BIMSession).Assembly.GetType("CysaLiaLib.Connection.BIM.BIMSessionHelper").GetMethod("executeCookie", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // Worked case: 'access-token=YWNjZXNz==' must yield 'YWNjZXNz==', so only the
                // first '=' of each cookie may separate name from value, and the comma splits the
                // two cookies.
                executeCookie.Invoke(null, new object[] { "access-token=YWNjZXNz==; Path=/,refresh-token=cmVm=; Path=/" });
                Assert.Equal(new[] { "YWNjZXNz==", "cmVm=" }, new[] { GlobalResources.CurrentToken, GlobalResources.RefreshToken });
            }
            finally
            {
                GlobalResources.SetToken(oldToken, oldRefresh);
            }
        }

        [Fact]
        public void HeartBeat_StoppedDuringATickStaysStopped()
        {
            var s = TestServer.Server;
            GlobalResources.ProductVersion = "1.0.0.0";
            string oldToken = GlobalResources.CurrentToken, oldRefresh = GlobalResources.RefreshToken;
            // The loop is global, so its state is recorded and the loop is restarted in finally if
            // it had been running.
            bool wasRunning = HeartBeatLoop.IsRunning();
            s.Store.AddUser("heart-user", "王五", "13800000003", "a3", "r3");
            GlobalResources.SetToken("a3", "r3");
            // The tick's request meets an expired login and renews it: Stop comes while it runs.
            s.Store.ExpireAccessToken("heart-user");
            var stopped = new ManualResetEventSlim();
            // The handler runs during the tick's token renewal, so Stop is called while that tick
            // is still in progress; the event then lets the test go on.
            EventHandler<EventArgs> onChange = (o, e) => { HeartBeatLoop.Stop(); stopped.Set(); };
            GlobalResources.TokenChanged += onChange;
            try
            {
                HeartBeatLoop.Run();
                // Allows up to 20 seconds for the first tick to reach the renewal.
                Assert.True(stopped.Wait(TimeSpan.FromSeconds(20)));
                // IsRunning must stay false for the whole wait: finishing the interrupted tick
                // must not start the loop again.
                Assert.False(TestServer.WaitFor(() => HeartBeatLoop.IsRunning(), 3));
            }
            finally
            {
                GlobalResources.TokenChanged -= onChange;
                GlobalResources.SetToken(oldToken, oldRefresh);
                if (wasRunning)
                    HeartBeatLoop.Run();
            }
        }

        /// <summary>
        /// A model whose name property is tied to the ShortUpper level mask, so whether the
        /// property exists depends on the instance's Level.
        /// </summary>
        [BIMModel(hasLevel = true)]
        public class LevelModel : IBIMModelLevel
        {
            public BIMModelLevel Level { get; set; }
            [BIMProperty(level = BIMModelLevelMask.ShortUpper)]
            public string name { get; set; }
        }

        [Fact]
        public void ModelLevelsAndProjectResource_ReadAsStored()
        {
            // With Level Short the property counts as present; with Micro it does not.
            Assert.True(new LevelModel { Level = BIMModelLevel.Short }.Exist("name"));
            Assert.False(new LevelModel { Level = BIMModelLevel.Micro }.Exist("name"));

            // RootPath is set only when it is empty and is not restored; the project is placed
            // under it so relative paths can be computed.
            if (string.IsNullOrEmpty(GlobalResources.RootPath))
                GlobalResources.RootPath = dir;
            string prjPath = Path.Combine(GlobalResources.RootPath, "P");
            // A ResourceInfo built from a ProjectInfo takes the project's path, and its RelPath
            // equals that of a project at the same path.
            var res = new ResourceInfo(new ProjectInfo { id = "p", path = prjPath, name = "P" });
            Assert.Equal(prjPath, res.path);
            Assert.Equal(new ProjectInfo { path = prjPath }.RelPath, res.RelPath);
        }

        [Fact]
        public void SyncingList_WithoutLimit_ListsEverySyncingPath()
        {
            var status = new ResourcesStatus();
            // statusDictFromLocalResTree is private, so it is read by reflection and filled
            // directly without any sync running.
            var fromTree = (ConcurrentDictionary<string, ResourcesStatus.ResStatus>)typeof(ResourcesStatus).GetField("statusDictFromLocalResTree", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(status);
            fromTree["/r/a"] = ResourcesStatus.ResStatus.syncing;
            fromTree["/r/b"] = ResourcesStatus.ResStatus.syncing;
            fromTree["/r/c"] = ResourcesStatus.ResStatus.synced;
            // Without a limit both syncing paths come back in no fixed order, hence the sort; the
            // synced path is left out.
            Assert.Equal(new[] { "/r/a", "/r/b" }, status.GetAllSyncingResourceFromTree().OrderBy(p => p));
            // A limit of 1 caps the result at one of the two syncing paths.
            Assert.Single(status.GetAllSyncingResourceFromTree(1));
        }

        [Fact]
        public void OccupationProcessNames_ReadFromLongToolOutput()
        {
            // A stand-in handle.exe on PATH that writes more than a pipe buffer holds.
            File.WriteAllText(Path.Combine(dir, "handle.exe"), "#!/bin/sh\nawk 'BEGIN { for (i = 0; i < 5000; i++) printf \"app%d.exe pid: %d type: File\\r\\n\", i % 3, i }'\n");
            // chmod makes the script executable. The script prints 5000 CRLF-ended lines such as
            // 'app1.exe pid: 1 type: File', and i % 3 cycles through three names.
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(dir, "handle.exe") + "\"").WaitForExit();
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            // Prepending the test folder makes this handle.exe the first one found on PATH; PATH
            // is restored in finally.
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + oldPath);
            try
            {
                var query = typeof(BIMSession).Assembly.GetType("CysaLiaLib.Common.UtilityHelper").GetMethod("GetOccupationProcessName");
                // The method is reached by reflection by type and method name and runs on a task,
                // so a hang shows up as the 30-second timeout instead of a stuck run.
                var task = System.Threading.Tasks.Task.Run(() => (System.Collections.Generic.List<string>)query.Invoke(null, new object[] { Path.Combine(dir, "a.txt") }));
                Assert.True(task.Wait(TimeSpan.FromSeconds(30)));
                // 5000 lines name only three processes, so each name appears once, in the order
                // first seen.
                Assert.Equal(new[] { "app0.exe", "app1.exe", "app2.exe" }, task.Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
        }

        [Fact]
        public void GetSResources_ReadsQuotedNamesAndLocksThenReportsUnchanged()
        {
            var s = TestServer.Server;
            GlobalResources.ProductVersion = "1.0.0.0";
            string oldToken = GlobalResources.CurrentToken, oldRefresh = GlobalResources.RefreshToken;
            s.Store.AddUser("csv-user", "李四", "13800000001", "a2", "r2");
            s.Store.AddProject("csv-prj", "P", "csv-user");
            // The file name contains a comma and a space, so the listing must carry it quoted and
            // the session must read the quoted field back whole.
            var file = s.Store.PutFile("csv-prj", "", "a, b.txt", new byte[] { 1, 2 }, "csv-user");
            // Locking the file as csv-user from MAC1 makes the lock fields appear in the listing.
            s.Store.Lock("csv-prj", file.ResId, "csv-user", "MAC1");
            GlobalResources.SetToken("a2", "r2");
            try
            {
                var session = new BIMSession();
                // version goes in by ref: "0" asks for the full listing, and the call replaces it
                // with the server's current version.
                string version = "0";
                Assert.True(session.GetSResources("csv-prj", out var list, ref version));
                var res = list.Single();
                // For a file at the project root, pResId is the project id; the lock operator's
                // platform reads PC.
                Assert.Equal(new[] { "a, b.txt", "csv-prj", "csv-user", "MAC1", "PC" }, new[] { res.resName, res.pResId, res.locker, res.lockerMac, res.lockedOperator.platform });
                Assert.Equal(2, res.size);

                // Calling again with the version just returned gives false and an empty list,
                // since nothing changed.
                Assert.False(session.GetSResources("csv-prj", out list, ref version));
                Assert.Empty(list);
            }
            finally
            {
                GlobalResources.SetToken(oldToken, oldRefresh);
            }
        }

        [Fact]
        public void UploadLogFile_StoresZipAndCreatesLogRecord()
        {
            var s = TestServer.Server;
            GlobalResources.ProductVersion = "1.0.0.0";
            string source = Path.Combine(dir, "log");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "app.log"), "log line");
            string zip = Path.Combine(dir, "user_mac_20240101-000000-000.zip");
            ZipFile.CreateFromDirectory(source, zip);
            // The size is read before the upload and must equal the size stored in the record.
            long size = new FileInfo(zip).Length;

            // The call returns the id of the log record it created, which is used below to find
            // it.
            string id = Log.UploadLogFile(null, zip, size, UploadLogParameter.LogType.用户反馈, "反馈");

            var record = s.Store.Logs.Single(l => l.Id == id);
            // Log type 用户反馈 is stored as "2", and the ProductVersion set above is recorded as the
            // version.
            Assert.Equal(new[] { Path.GetFileName(zip), "反馈", "2", "1.0.0.0" }, new[] { record.FileName, record.Content, record.Type, record.Version });
            Assert.Equal(size, record.FileSize);
            // NosName names the stored object; its bytes must match the local zip exactly.
            Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(s.Store.ObjectPath(record.NosName)));
        }

        [Fact]
        public void LogUpload_WithoutSetting_GoesToTheObjectStoreOverHttps()
        {
            // Touching TestServer.Server makes sure the shared server is set up before GetUrl
            // runs.
            TestServer.Server.ToString();
            var getUrl = typeof(Log).GetMethod("GetUrl", BindingFlags.NonPublic | BindingFlags.Static);
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The test host's app config is opened and its NosUploadUrl value is kept for the
            // finally block, which writes it back.
            string setting = config.AppSettings.Settings["NosUploadUrl"].Value;
            try
            {
                // With the setting present, GetUrl returns it unchanged.
                Assert.Equal(setting, (string)getUrl.Invoke(null, null));
                config.AppSettings.Settings["NosUploadUrl"].Value = "";
                config.Save(ConfigurationSaveMode.Modified);
                Assert.StartsWith("https://", (string)getUrl.Invoke(null, null));
            }
            finally
            {
                config.AppSettings.Settings["NosUploadUrl"].Value = setting;
                config.Save(ConfigurationSaveMode.Modified);
            }
        }

        [Fact]
        public void Ping_HostPort_TrueWhenListeningFalseOtherwise()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                // Ping takes a "host:port" string and returns true while the listener accepts
                // connections.
                Assert.True(global::Utility.CommonFunction.Ping("127.0.0.1:" + port));
            }
            finally
            {
                listener.Stop();
            }
            // After Stop nothing listens on that port, so the same call returns false.
            Assert.False(global::Utility.CommonFunction.Ping("127.0.0.1:" + port));
        }

        [Fact]
        public void ThreadTask_RunNowWakesAPauseInTheTaskAndOneBetweenRunsOnce()
        {
            int runs = 0;
            bool woken = false;
            IThreadTask task = null;
            // The task body pauses without a timeout on its first run only, and records in woken
            // what Pause returned.
            task = ThreadManager.Instance.CreateThread("LibCoreTests-" + Guid.NewGuid().ToString("N"), ThreadTaskType.被动重复任务, 0, state =>
            {
                // Interlocked keeps the count exact, since the test thread reads runs while the
                // worker changes it.
                if (Interlocked.Increment(ref runs) == 1)
                {
                    // With -1, only RunNow ends this Pause.
                    woken = task.Pause(-1);
                }
            });
            task.Start();
            // Gives the worker time to enter the first run and block in Pause.
            Thread.Sleep(300);
            // RunNow from another thread reaches the Pause inside the task; the wake also asks for one more run.
            var waker = new Thread(() => task.RunNow()) { IsBackground = true };
            waker.Start();
            // RunNow must return within 5 seconds rather than block on the paused task.
            Assert.True(waker.Join(5000));
            // Expected: Pause returned true, the extra run it asked for (run 2) finished, and the
            // task is idle again.
            Assert.True(TestServer.WaitFor(() => woken && runs == 2 && !task.IsWorking, 5));
            // Between runs the worker waits; RunNow then gives one run, not two.
            Thread.Sleep(300);
            task.RunNow();
            Assert.True(TestServer.WaitFor(() => runs >= 3, 5));
            Thread.Sleep(500);
            // After one RunNow between runs there is exactly one more run, so the count stays at 3
            // through the 500 ms sleep.
            Assert.Equal(3, runs);
            // NotifyStop ends the task so its thread does not outlive the test.
            task.NotifyStop();
        }
    }
}
