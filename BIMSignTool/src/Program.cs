/*
 * Starts the signing tool. The first command-line argument is decoded into launch settings, which
 * are copied into shared configuration: tokens, server address, user info and the output root. The
 * tool then creates its folders and seed config files, opens the per-user database and shows a
 * web-browser form. The order in Main matters: the native library path is set before any database
 * work, and SetParameters fills ParentProcessId and RootPath before BindParentProcess and
 * InitDatabase read them. The IPC token service starts once the form exists. When the launching
 * process exits, the tool exits too. SignToolParameters carries the launch settings as
 * DES-encrypted, Base64-encoded JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Bim.Common.Context;
using Bim.Common.Controls;
using Bim.Common.Utility;
using Bim.Model.DB.SpecificUserDB;
using Bim.Presenter;
using BIMSignTool.Properties;
using Newtonsoft.Json;

namespace BIMSignTool
{
    static class Program
    {
        /// <summary>
        /// Id of the launching process, copied from the decoded arguments by SetParameters; it
        /// stays 0 until then, so BindParentProcess must run after SetParameters.
        /// </summary>
        private static int ParentProcessId;

        [DllImport("user32.dll", EntryPoint = "SendThreadMessage", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.SysInt)]
        public static extern int SendThreadMessage(int threadId, UInt32 msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Used to load sqlite3.dll from the folder that matches the process architecture, so that
        /// copy is already in the process when the database layer asks for it by name.
        /// </summary>
        [DllImportAttribute("Kernel32.dll")]
        private static extern IntPtr LoadLibrary(string path);

        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // The controller also holds MainForm; Main returns at once when
                // CheckSingleInstance reports another instance.
                SingleProcessController controller = new SingleProcessController();
                if (!controller.CheckSingleInstance())
                    return;

                // Runs before InitDatabase so that sqlite3.dll is taken from the x64_dll or
                // x86_dll folder.
                SetX86X64EnvironmentVariable();

                // A missing argument, a bad encrypted string or an empty root path throws here and
                // ends up in the catch below.
                SetParameters(GetParameters());
                // The result is ignored: if binding fails the tool keeps running but no longer
                // follows the parent's exit.
                BindParentProcess();
                // Reads the user info that SetParameters stored, so it must come after it.
                InitDatabase();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Window settings come from t.json when it parses, else from the defaults in
                // GetParamer.
                controller.MainForm = new NEWebBrowserForm(GetParamer());
                StartTokenUpdateServer();

                Application.Run(controller.MainForm);

            }
            catch (Exception ex)
            {
                // Any startup failure is shown with its full exception text, after which Main
                // returns and the process ends.
                MessageBox.Show(ex.ToString());
            }

        }

        /// <summary>
        /// 启动会话更新信道
        /// </summary>
        private static void StartTokenUpdateServer()
        {
            try
            {
                // Serves a single TokenBindingSource object at URI "token" on a named IPC port.
                // Only the current Windows account, given as the authorized group, may connect.
                // Exclusive address use makes a second server on the same port name fail. A
                // failure is only logged and the form keeps running.
                BinaryServerFormatterSinkProvider serverFormatterSink = new BinaryServerFormatterSinkProvider();
                // Low limits which types the binary formatter deserializes from incoming calls to
                // the basic remoting set.
                serverFormatterSink.TypeFilterLevel = TypeFilterLevel.Low;
                BinaryClientFormatterSinkProvider clientFormatterSink = new BinaryClientFormatterSinkProvider();
                IDictionary props = new Hashtable();
                props["portName"] = "BIMDSingtool_Channel";
                props["authorizedGroup"] = WindowsIdentity.GetCurrent().Name;
                props["exclusiveAddressUse"] = true;
                IpcChannel channel = new IpcChannel(props, clientFormatterSink, serverFormatterSink);
                // The second argument is ensureSecurity; false registers the channel without
                // channel-level security.
                ChannelServices.RegisterChannel(channel, false);
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(TokenBindingSource), "token", WellKnownObjectMode.Singleton);
            }
            catch (Exception ex)
            {
                Log.GetDefaultLog().ErrorFormat("启动会话更新信道失败：{0}", ex);
            }

        }

        private static NEWebFormParamer GetParamer()
        {
            NEWebFormParamer paramer = null;
            // t.json is looked up next to the executable, not in the working directory.
            string jsonFilePath = System.IO.Path.Combine(Application.StartupPath, "t.json");
            if (System.IO.File.Exists(jsonFilePath))
            {
                try
                {
                    // A read or parse error is swallowed, leaving paramer null so the defaults
                    // below are used.
                    paramer = System.IO.File.ReadAllText(jsonFilePath).JsonToObject<NEWebFormParamer>();
                }
                catch { }
            }
            if (paramer == null)
            {
                paramer = new NEWebFormParamer();

                paramer.MinSize = new Size(800, 600);
                paramer.Sizable = true;
                var area = Screen.PrimaryScreen.WorkingArea;
                // Two thirds of the working area, rounded. For example, a 1920x1040 area gives
                // 1280.5 → 1280 by 693.8 → 693.
                paramer.Size = new Size((int)(area.Width / 1.5 + 0.5), (int)(area.Height / 1.5 + 0.5));
                paramer.StartPosition = FormStartPosition.CenterScreen;
                paramer.WindowState = FormWindowState.Normal;
                paramer.Url = "pc:/dist/index.html";
                // Type name and assembly of the presenter, as one "type,assembly" string.
                paramer.Presenter = "Bim.Presenter.WebFormPresenter.SignFormPresenter,Bim.Presenter.dll";
            }

            return paramer;
        }

        private static SignToolParameters GetParameters()
        {
            var args = Environment.GetCommandLineArgs();
            // args[0] is the executable path, so the encrypted settings are at index 1.
            if (args == null || args.Length < 2)
                throw new Exception("参数错误");
            return SignToolParameters.GetParameters(args[1]);
        }

        private static void SetParameters(SignToolParameters parameters)
        {
            try
            {
                Log.GetDefaultLog().Debug("currenttoken and refreshtoken received");
                AllAttributes.Instance.SetLoginInfo(parameters.CurrentToken, parameters.RefreshToken);
                AppConfiguration.CurrentToken = parameters.CurrentToken;
                AppConfiguration.RefreshToken = parameters.RefreshToken;
                // Forces the Development slot and replaces the whole ServerType dictionary, so the
                // server passed in is the only address kept.
                ServerConfiguration.Address.IsUsed = ServerConfiguration.ServerAddressType.Development;
                ServerConfiguration.Address.ServerType = new Dictionary<ServerConfiguration.ServerAddressType, string>();
                ServerConfiguration.Address.ServerType[ServerConfiguration.ServerAddressType.Development] = parameters.Server;
                ServerConfiguration.Address.URLVirtualPath = "/c/#";
                ParentProcessId = parameters.ParentProcessId;
                AllAttributes.Instance.SetUserInfo(parameters.UserId, parameters.TrueName, parameters.UserTel);
                if (!string.IsNullOrEmpty(parameters.RootPath))
                {
                    Log.GetDefaultLog().DebugFormat("root path parent : {0}", parameters.RootPath);
                    // Output goes into a fixed subfolder under the root path passed in, never
                    // directly into it.
                    AppConfiguration.RootPath = Path.Combine(parameters.RootPath, "示例平台出图文件");
                    DoSetDirectories();
                }
                else
                {
                    throw new Exception("获取不到根目录。");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including those from DoSetDirectories, is rethrown with the
                // "参数错误：" prefix and the original as inner exception.
                throw new Exception("参数错误：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Registers itself as AppConfiguration.DoSetDirectoriesFunction on first call so other
        /// code can run it again. Every step checks before creating, so repeated calls only add
        /// what is missing.
        /// </summary>
        private static void DoSetDirectories()
        {
            #region 初始化相关目录
            if (AppConfiguration.DoSetDirectoriesFunction == null)
            {
                AppConfiguration.DoSetDirectoriesFunction = DoSetDirectories;
            }
            if (!Directory.Exists(AppConfiguration.RootPath))
            {
                Directory.CreateDirectory(AppConfiguration.RootPath);
            }
            if (!Directory.Exists(AppConfiguration.SignInputPath))
            {
                Directory.CreateDirectory(AppConfiguration.SignInputPath);
            }
            if (!Directory.Exists(AppConfiguration.SignOutputPath))
            {
                Directory.CreateDirectory(AppConfiguration.SignOutputPath);
            }
            var configRoot = Path.Combine(AppConfiguration.RootPath, "配置");
            if (!Directory.Exists(configRoot))
            {
                Directory.CreateDirectory(configRoot);
            }
            AppConfiguration.ApprovalSignerExcelPath = Path.Combine(configRoot, "config.xlsx");
            AppConfiguration.ApprovalTemplatesExcelPath = Path.Combine(configRoot, "templates.xlsx");
            if (!Directory.Exists(AllAttributes.Instance.GetEnterpriseSignetDirectory()))
            {
                Directory.CreateDirectory(AllAttributes.Instance.GetEnterpriseSignetDirectory());
            }
            // Seeding happens only while config.xlsx is absent. It writes an empty help text file,
            // the embedded config workbook, and sample signature and stamp images. Each file is
            // written only if it does not exist, so existing images survive a reseed.
            if (!File.Exists(AppConfiguration.ApprovalSignerExcelPath))
            {
                var msgFile = Path.Combine(configRoot, "打开config_xlsx文件查看详细配置说明.txt");
                if (!File.Exists(msgFile))
                {
                    File.Create(msgFile).Dispose();
                }
                // The file is known to be absent here, so OpenOrCreate creates it and the embedded
                // bytes fill it from offset 0.
                using (var fs = File.Open(AppConfiguration.ApprovalSignerExcelPath, FileMode.OpenOrCreate))
                {
                    fs.Write(Resources.config, 0, Resources.config.Length);
                }
                {
                    var root = Path.Combine(configRoot, "签名");
                    if (!Directory.Exists(root))
                    {
                        Directory.CreateDirectory(root);
                    }
                    if (!File.Exists(Path.Combine(root, "李四.jpg")))
                    {
                        Resources.李四.Save(Path.Combine(root, "李四.jpg"));
                    }
                    if (!File.Exists(Path.Combine(root, "张三.jpg")))
                    {
                        Resources.张三.Save(Path.Combine(root, "张三.jpg"));
                    }
                    {
                        var root1 = Path.Combine(configRoot, "执业章");
                        if (!Directory.Exists(root1))
                        {
                            Directory.CreateDirectory(root1);
                        }
                        if (!File.Exists(Path.Combine(root1, "王二.jpg")))
                        {
                            Resources.王二.Save(Path.Combine(root1, "王二.jpg"));
                        }
                        if (!File.Exists(Path.Combine(root1, "张三.jpg")))
                        {
                            // The second 张三 image lives in a different folder (执业章), hence the
                            // separate resource.
                            Resources.张三1.Save(Path.Combine(root1, "张三.jpg"));
                        }
                    }
                }
            }
            // The templates workbook is seeded independently of config.xlsx, whenever it is
            // missing.
            if (!File.Exists(AppConfiguration.ApprovalTemplatesExcelPath))
            {
                using (var fs = File.Open(AppConfiguration.ApprovalTemplatesExcelPath, FileMode.OpenOrCreate))
                {
                    fs.Write(Resources.templates, 0, Resources.templates.Length);
                }
            }
            #endregion
        }

        private static void InitDatabase()
        {
            string manguid, email, corp;
            AllAttributes.Instance.GetUserInfo(out manguid, out email, out corp);
            // One database per user: AppData/<manguid>/user.db.
            string path = Path.Combine(AppConfiguration.GetAppDataPath(), manguid, "user.db");
            UserDBHelper.InitDBOperator(path);
        }

        private static bool BindParentProcess()
        {
            try
            {
                // GetProcessById throws ArgumentException when no such process is running; that
                // lands in the catch and returns false.
                var parent = Process.GetProcessById(ParentProcessId);
                if (parent == null || parent.HasExited)
                    return false;

                // Without EnableRaisingEvents the Exited event is never raised.
                parent.EnableRaisingEvents = true;
                parent.Exited += Parent_Exited;
                return true;

            }
            catch (Exception ex)
            {
                Log.GetDefaultLog().Error("绑定父进程失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Raised on a thread-pool thread. Application.Exit asks the message loops to close; if the
        /// process has not ended within 6000 ms, it kills itself.
        /// </summary>
        private static void Parent_Exited(object sender, EventArgs e)
        {
            Application.Exit();
            var current = Process.GetCurrentProcess();
            if (!current.WaitForExit(6000))
            {
                Log.GetDefaultLog().Info("强杀签章进程");
                current.Kill();
            }
        }

        /// <summary>
        /// 设置环境变量
        /// </summary>
        private static void SetX86X64EnvironmentVariable()
        {
            try
            {
                // The relative name resolves against the current directory. A sqlite3.dll there is
                // deleted so it cannot be loaded in place of the architecture-specific copy.
                var listDll = new List<string>() { "sqlite3.dll" };
                foreach (var dll in listDll)
                {
                    if (File.Exists(dll))
                    {
                        File.Delete(dll);
                        Log.GetDefaultLog().DebugFormat("Delete dll: {0}", dll);
                    }
                }

                // Checks the bitness of this process, not of the OS, so a 32-bit run on 64-bit
                // Windows takes x86_dll.
                if (Environment.Is64BitProcess)//X64
                {
                    Log.GetDefaultLog().Debug("X64 Computer.");
                    var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64_dll");
                    var envPath = Environment.GetEnvironmentVariable("PATH");
                    envPath = path + ";" + envPath;
                    // Prepending changes PATH only for this process and the processes it starts.
                    Environment.SetEnvironmentVariable("PATH", envPath);
                    LoadLibrary(Path.Combine(path, "sqlite3.dll"));
                    Log.GetDefaultLog().DebugFormat("Add PATH: {0}", path);
                }
                else//X86
                {
                    Log.GetDefaultLog().Debug("X86 Computer.");
                    var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x86_dll");
                    var envPath = Environment.GetEnvironmentVariable("PATH");
                    envPath = path + ";" + envPath;
                    Environment.SetEnvironmentVariable("PATH", envPath);
                    LoadLibrary(Path.Combine(path, "sqlite3.dll"));
                    Log.GetDefaultLog().DebugFormat("Add PATH: {0}", path);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and startup continues without the PATH change.
                Log.GetDefaultLog().Error(ex);
            }
        }

    }

    /// <summary>
    /// Launch settings passed on the command line: ToString serializes them to JSON, then encrypts
    /// and Base64-encodes them. GetParameters reverses this with the same Key and IV.
    /// </summary>
    class SignToolParameters
    {
        /// <summary>
        /// Key and IV are taken as ASCII bytes, and DES needs exactly 8 bytes for each, so both
        /// strings must stay 8 ASCII characters.
        /// </summary>
        [PasswordPropertyText]
        private static string Key
        {
            get
            {
                return "KEY_HERE";
            }
        }
        [PasswordPropertyText]
        private static string IV
        {
            get
            {
                return "IV__HERE";
            }
        }

        public string CurrentToken { get; set; }
        public string RefreshToken { get; set; }
        public string UserId { get; set; }
        public string TrueName { get; set; }
        public string UserTel { get; set; }
        public string RootPath { get; set; }
        public int ParentProcessId { get; set; }
        public string Server { get; set; }

        /// <summary>
        /// Returns the encrypted string, not readable text, so it can be passed as the launch
        /// argument.
        /// </summary>
        public override string ToString()
        {
            JsonSerializer ser = new JsonSerializer();
            using (var sw = new StringWriter())
            {
                using (JsonWriter jw = new JsonTextWriter(sw))
                {
                    ser.Serialize(jw, this);
                }
                // The StringWriter holds the finished JSON only after the JsonTextWriter is
                // disposed, which flushes it.
                return Des(sw.GetStringBuilder().ToString());
            }
        }

        static string Des(string str)
        {
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            DES.Key = UTF8Encoding.ASCII.GetBytes(Key);
            DES.IV = UTF8Encoding.ASCII.GetBytes(IV);
            ICryptoTransform desEncrypt = DES.CreateEncryptor();
            var tokenBytes = Encoding.UTF8.GetBytes(str);
            // DESCryptoServiceProvider defaults to CBC with PKCS7 padding. For example, 20 bytes
            // of JSON pad to 24 bytes, which Base64-encode to 32 characters.
            return Convert.ToBase64String(desEncrypt.TransformFinalBlock(tokenBytes, 0, tokenBytes.Length));
        }

        static string Undes(string str)
        {
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            DES.Key = UTF8Encoding.ASCII.GetBytes(Key);
            DES.IV = UTF8Encoding.ASCII.GetBytes(IV);
            ICryptoTransform desDecrypt = DES.CreateDecryptor();
            // Input that is not Base64 throws FormatException; a wrong key or corrupted data
            // usually fails the padding check with a CryptographicException.
            byte[] buffer = Convert.FromBase64String(str);
            return Encoding.UTF8.GetString(desDecrypt.TransformFinalBlock(buffer, 0, buffer.Length));

        }

        public static SignToolParameters GetParameters(string str)
        {
            var json = Undes(str);
            JsonSerializer ser = new JsonSerializer();
            using (TextReader sr = new StringReader(json))
            using (JsonReader reader = new JsonTextReader(sr))
            {
                // JSON names map to the property names; any property missing from the JSON keeps
                // its default, so ParentProcessId would be 0.
                return (SignToolParameters)ser.Deserialize(reader, typeof(SignToolParameters));
            }

        }
    }
}
