/*
 * Tests the LiveUpdate updater by running it as a separate process against a local HTTP server,
 * then checking the install folder and the lines it writes to stdout. The tests also cover two
 * things the updater ships with: the progress bar's painting and the registry entries of the
 * desktop icon. Each updater test copies the updater assembly into a new temp folder and starts it
 * there with one '|'-separated argument whose first field is the package URL. Each then waits for
 * a line ending in 升级完成 (success) or 升级失败 (failure). Serve hands out a zip built in memory, and
 * End kills any process still alive and deletes its folder. The use of ln and /bin/sleep ties
 * these tests to a Unix-like host.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using LiveUpdate;
using LiveUpdate.CommonControl;
using LiveUpdate.Engine;
using Microsoft.Win32;
using Xunit;

namespace CysaLia.Tests
{
    /// <summary>
    /// LiveUpdate.exe updates the folder it starts from (Application.StartupPath), so each run
    /// starts a copy of it in a fresh install folder and reads its log on stdout.
    /// </summary>
    public class LiveUpdateTests
    {
        // Serves the package at /update.zip on 127.0.0.1; any other path is 404.
        static HttpListener Serve(byte[] package, out string baseUrl)
        {
            // A listener on port 0 gets a free port number from the OS and is stopped at once, so
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var http = new HttpListener();
            http.Prefixes.Add(baseUrl);
            http.Start();
            // Requests are answered on a background task while the listener is running; the
            // caller's using block disposes the listener, which ends the loop.
            Task.Run(() =>
            {
                while (http.IsListening)
                {
                    var context = http.GetContext();
                    // Only /update.zip gets the package bytes; any other path, such as
                    // missing.zip, gets 404.
                    if (context.Request.Url.AbsolutePath == "/update.zip")
                        context.Response.OutputStream.Write(package, 0, package.Length);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
            return http;
        }

        /// <summary>
        /// Each call copies and starts a new updater process, and the caller ends it with End.
        /// </summary>
        static Process Start(string folder, string argument)
        {
            Directory.CreateDirectory(folder);
            string exe = Path.Combine(folder, "LiveUpdate.exe");
            // The updater is the assembly that defines FormUpdate, copied in as LiveUpdate.exe so
            // its startup folder is the folder it updates.
            File.Copy(typeof(FormUpdate).Assembly.Location, exe);
            // The argument is quoted so that a path with spaces in one of its fields stays a
            // single argument.
            var info = new ProcessStartInfo(exe, "\"" + argument + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
            };
            // LANG=C.UTF-8 together with a UTF-8 decoder on stdout keeps the Chinese markers
            // intact in the lines read.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            return Process.Start(info);
        }

        /// <summary>
        /// Reading happens on a task, so the 30-second wait bounds a silent updater; reaching end
        /// of stream without a match gives false.
        /// </summary>
        static bool WaitForLine(Process process, Func<string, bool> match)
        {
            var read = Task.Run(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    if (match(line)) return true;
                return false;
            });
            return read.Wait(30000) && read.Result;
        }

        /// <summary>
        /// Disposing the archive writes out the finished zip, and ToArray then returns the complete
        /// bytes.
        /// </summary>
        static byte[] Package(string name, string text)
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                writer.Write(text);
            return zip.ToArray();
        }

        // A copy of sleep(1) under folder/name, running for a minute.
        static Process Busy(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            // A copy is started rather than /bin/sleep itself, so the running executable lies
            // inside the given folder.
            File.Copy("/bin/sleep", Path.Combine(folder, name));
            return Process.Start(Path.Combine(folder, name), "60");
        }

        static void End(Process process, string folder)
        {
            // Kill is called only if the process is still running, and WaitForExit runs before
            // Delete so no file in the folder is still in use.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UpdateCopiesPackageOverInstallFolder()
        {
            // The package holds a file in a subfolder and an entry with the updater's own file
            // name.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("sub/new.txt").Open()))
                    writer.Write("new version");
                using (var writer = new StreamWriter(archive.CreateEntry("LiveUpdate.exe").Open()))
                    writer.Write("staged updater");
            }
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string baseUrl;
            using (Serve(zip.ToArray(), out baseUrl))
            {
                // The fields, split by '|', are the package URL, then 1, two empty fields, a
                // program path that does not exist, and test.
                var process = Start(folder, baseUrl + "update.zip|1|||" + Path.Combine(folder, "none.exe") + "|test");
                try
                {
                    // On success the log ends a line with 升级完成, and the process then exits within
                    // 10 seconds.
                    Assert.True(WaitForLine(process, line => line.EndsWith("升级完成")));
                    Assert.True(process.WaitForExit(10000));
                    Assert.Equal("new version", File.ReadAllText(Path.Combine(folder, "sub", "new.txt")));
                    // Its own exe stays staged for the client to swap.
                    Assert.Equal("staged updater", File.ReadAllText(Path.Combine(folder, "live_temp", "unzipfile", "LiveUpdate.exe")));
                }
                finally
                {
                    End(process, folder);
                }
            }
        }

        [Fact]
        public void MissingPackageFails()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string baseUrl;
            using (Serve(new byte[0], out baseUrl))
            {
                // The server answers missing.zip with 404, so the download fails and the log ends
                // a line with 升级失败.
                var process = Start(folder, baseUrl + "missing.zip|1|||none.exe|test");
                try
                {
                    Assert.True(WaitForLine(process, line => line.EndsWith("升级失败")));
                }
                finally
                {
                    End(process, folder);
                }
            }
        }

        [Fact]
        public void TooFewFieldsAreRefused()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Only two fields are given, fewer than the six in the other tests, so the updater
            // reports 升级参数错误.
            var process = Start(folder, "http://127.0.0.1/update.zip|1");
            try
            {
                Assert.True(WaitForLine(process, line => line.Contains("升级参数错误")));
            }
            finally
            {
                End(process, folder);
            }
        }

        [Fact]
        public void ProgramInUseFailsUpdate()
        {
            // The install folder's "tool" links to a program running elsewhere: it cannot be overwritten.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string elsewhere = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var busy = Busy(elsewhere, "tool");
            string baseUrl, last = null;
            using (Serve(Package("tool", "new version"), out baseUrl))
            {
                Directory.CreateDirectory(folder);
                // Waiting for ln ensures the link exists before the updater starts.
                Process.Start("ln", "-s " + Path.Combine(elsewhere, "tool") + " " + Path.Combine(folder, "tool")).WaitForExit();
                var process = Start(folder, baseUrl + "update.zip|1|||none.exe|test");
                try
                {
                    // last keeps each line read, so once the wait stops it holds the marker that
                    // stopped it.
                    Assert.True(WaitForLine(process, line => (last = line).EndsWith("升级失败") || line.EndsWith("升级完成")));
                    // Only failure passes: a success line would also end the wait, but it fails
                    // this check.
                    Assert.EndsWith("升级失败", last);
                }
                finally
                {
                    End(process, folder);
                    End(busy, elsewhere);
                }
            }
        }

        [Fact]
        public void UpdateLeavesProgramOfSiblingFolderRunning()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // A folder beside the install folder whose name starts with the same text.
            var other = Busy(folder + "-old", "tool");
            string baseUrl;
            using (Serve(Package("new.txt", "new version"), out baseUrl))
            {
                var process = Start(folder, baseUrl + "update.zip|1|||none.exe|test");
                try
                {
                    Assert.True(WaitForLine(process, line => line.EndsWith("升级完成")));
                    // The sibling's program must still run: the path folder + "-old" starts with
                    // the install folder's path without lying inside it.
                    Assert.False(other.HasExited);
                }
                finally
                {
                    End(process, folder);
                    End(other, folder + "-old");
                }
            }
        }

        /// <summary>
        /// Bar exposes the protected OnPaint so a test can paint the bar into a bitmap with any
        /// clip rectangle.
        /// </summary>
        class Bar : UserProgressBar
        {
            public void Paint(Graphics g, Rectangle clip)
            {
                OnPaint(new PaintEventArgs(g, clip));
            }
        }

        [Fact]
        public void ProgressBarRepaintOfRightHalfAtHalfwayStaysEmpty()
        {
            // At Value 50 on a 200-pixel bar the bar is half full, so x from 100 to 199 is its
            // empty part.
            using (var bar = new Bar { Size = new Size(200, 16), Value = 50, BackColor = Color.White, ForeColor = Color.Blue })
            using (var bitmap = new Bitmap(200, 16))
            using (var g = Graphics.FromImage(bitmap))
            {
                // Only the right half is repainted, as when another window uncovers it.
                bar.Paint(g, new Rectangle(100, 0, 100, 16));
                // Pixel (120, 8) lies in the repainted right half and must keep the white
                // background, not the blue fill.
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(120, 8).ToArgb());
            }
        }

        [Fact]
        public void DesktopIconCommandKeepsInstallPathWithSpace()
        {
            // The folder name contains a space, as under Program Files, so the command must quote
            // the program path.
            string folder = Path.Combine(Path.GetTempPath(), "Program Files " + Guid.NewGuid().ToString("N"));
            // Ensures both parent keys exist before AddVirtualDiskIcon writes under them.
            Registry.ClassesRoot.CreateSubKey("CLSID").Close();
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer").Close();
            ToolUtils.AddVirtualDiskIcon(folder);
            using (var names = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace", true))
            using (var classes = Registry.ClassesRoot.OpenSubKey("CLSID", true))
            {
                // The icon's CLSID is found through the NameSpace entry whose default value is
                // CysaLia; both keys are deleted before the assertion, so a failure leaves no
                // entries behind.
                string id = Array.Find(names.GetSubKeyNames(), n => "CysaLia".Equals(names.OpenSubKey(n).GetValue("")));
                string command = (string)classes.OpenSubKey(id + @"\Shell\Open\Command").GetValue("");
                names.DeleteSubKey(id);
                classes.DeleteSubKeyTree(id);
                // The program of a command line: quoted, or up to the first space.
                string program = command.StartsWith("\"") ? command.Substring(1, command.IndexOf('"', 1) - 1) : command.Split(' ')[0];
                // Without quotes the path would be cut at the first space; the program must be the
                // full path of StartFromVirtualDiskIcon.exe in the folder.
                Assert.Equal(Path.Combine(folder, "StartFromVirtualDiskIcon.exe"), program);
            }
        }
    }
}
