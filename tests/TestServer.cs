/*
 * Starts one local ReplacementServer on first use, points the client's config file and this
 * assembly's appSettings at its address, and registers a test user whose token and database the
 * client then uses. Server builds everything under Lock on first access. SignIn goes through
 * Server, so the server exists before the user is added to its store. The remaining helpers turn
 * text into bytes, hash files and poll for a condition.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BimServer;
using CysaLiaLib.Db;
using CysaLiaLib.Utility;
using Utility;

namespace CysaLia.Tests
{
    /// <summary>
    /// Test helper: one replacement server and one signed-in user for the whole test run, since the
    /// client reads the server address, the user and its database once per process.
    /// </summary>
    public static class TestServer
    {
        public const string UserId = "tester";
        /// <summary>
        /// Guards both server creation and sign-in; SignIn takes it and then reads Server, which
        /// takes it again, and this is allowed on the same thread.
        /// </summary>
        private static readonly object Lock = new object();
        private static ReplacementServer server;
        private static bool signedIn;

        public static string DataFolder { get; private set; }

        public static ReplacementServer Server
        {
            get
            {
                lock (Lock)
                {
                    if (server == null)
                    {
                        int port = ReplacementServer.FreePort();
                        // The folder is named by port, so port 5000 gives cysalia-server-5000
                        // under the temp folder.
                        DataFolder = Path.Combine(Path.GetTempPath(), "cysalia-server-" + port);
                        server = new ReplacementServer(port, DataFolder);
                        server.Start();
                        // The server type selected in the config maps to server.BaseUrl, so client
                        // requests reach the test server.
                        File.WriteAllText(GlobalResources.ConfigFilePath, "{\"ServerAddress\":{\"IsUsed\":\"myTest\",\"URLVirtualPath\":\"/c/#\",\"ServerType\":{\"myTest\":\"" + server.BaseUrl + "\"}}}");
                        // Log and file uploads read the object store's address from the config file (here the test assembly's).
                        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                        // The key is removed before it is added, so only this run's address is
                        // saved.
                        config.AppSettings.Settings.Remove("NosUploadUrl");
                        config.AppSettings.Settings.Add("NosUploadUrl", server.BaseUrl + "/nos");
                        config.Save(ConfigurationSaveMode.Modified);
                        // Without the refresh, AppSettings could still return the value cached
                        // before the save.
                        ConfigurationManager.RefreshSection("appSettings");
                    }
                    return server;
                }
            }
        }

        /// <summary>
        /// Signs the test user in and opens its database, as the client does after sign-in.
        /// </summary>
        public static void SignIn()
        {
            lock (Lock)
            {
                var s = Server;
                // The user goes into the store once per process; its two token strings are the
                // ones passed to SetToken below.
                if (!signedIn)
                    s.Store.AddUser(UserId, "Tester", "13800000009", "a0000000000000000000000000000009", "r0000000000000000000000000000009");
                signedIn = true;
                // Set again on every call: other tests may have signed in someone else.
                GlobalResources.ProductVersion = "1.0.0.0";
                GlobalResources.SetToken("a0000000000000000000000000000009", "r0000000000000000000000000000009");
                GlobalResources.CurrentUser = new UserInfo { user_id = UserId, true_name = "Tester" };
                // Only the first call creates a database; later calls keep whatever operator is
                // already set.
                if (GlobalResources.UserDataBaseOperator != null)
                    return;
                // Each process gets a new file named by a GUID, so runs never share data; the
                // connection is closed once the tables exist.
                var db = new DatabaseOperator(Path.Combine(Path.GetTempPath(), "cysalia-user-" + Guid.NewGuid().ToString("N") + ".db"), false);
                db.ConnectDB();
                db.CreateTable<ProjectInfo>();
                db.CreateTable<ResourceInfo>();
                db.CreateTable<CloudProjectInfo>();
                db.CreateTable<CloudResourceInfo>();
                db.CreateTable<LockedFiles>();
                db.CreateTable<Settings>();
                db.CreateTable<OperationNotificationItem>();
                db.CloseConnection();
                GlobalResources.UserDataBaseOperator = db;
            }
        }

        public static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        public static string Md5(string path)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Checks every 200 ms until the condition holds or the time runs out. An IOException
        /// counts as "not yet", so a file still in use can be retried.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 40)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                try
                {
                    if (condition())
                        return true;
                }
                catch (IOException)
                {
                }
                Thread.Sleep(200);
            }
            // One last check after the deadline; an exception thrown here is not caught.
            return condition();
        }
    }
}
