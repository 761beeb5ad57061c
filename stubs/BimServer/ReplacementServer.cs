// Stand-in for the BIM cloud server: a small working replacement bound to 127.0.0.1, answering the
// REST calls of the client (/v1/api/pc/..., shared/gaps/server-api.md), the object store under /nos/,
// the update package under /package/ and a plain stand-in sign-in page /c/pc/login-pc.html.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BimServer
{
    public class ReplacementServer : IDisposable
    {
        /// <summary>One request: its parameters (query, and form for POST), the signed-in user and the device MAC.</summary>
        private class Call
        {
            public NameValueCollection P;
            public User User;
            public string Mac = "";
            public string this[string key] => P[key] ?? "";
            public long Long(string key) => long.TryParse(this[key], out var v) ? v : 0;
            public string[] Ids => this["resIds"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Func<Call, object>> routes = new Dictionary<string, Func<Call, object>>();
        /// <summary>Calls answered without a signed-in user (before sign-in, crash logs).</summary>
        private readonly HashSet<string> open = new HashSet<string> { "/v1/api/pc/version", "/v1/api/pc/logfile/single-token", "/v1/api/pc/logfile/upload", "/v1/api/pc/logfile/update" };
        private Thread loop;

        public int Port { get; }
        public string BaseUrl { get; }
        public ServerStore Store { get; }

        public ReplacementServer(int port, string dataFolder)
        {
            Port = port;
            BaseUrl = "http://127.0.0.1:" + port;
            Store = new ServerStore(dataFolder);
            listener.Prefixes.Add(BaseUrl + "/");
            AddRoutes();
        }

        public void Start()
        {
            listener.Start();
            loop = new Thread(Run) { IsBackground = true, Name = "BimServer" };
            loop.Start();
        }

        public void Stop()
        {
            if (listener.IsListening) listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            listener.Close();
        }

        /// <summary>A free loopback port.</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void Run()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var resp = ctx.Response;
            var path = req.Url.AbsolutePath;
            try
            {
                if (path.StartsWith("/nos/")) ObjectStore(req, resp, path.Substring(5));
                else if (path.StartsWith("/package/")) Package(resp, Uri.UnescapeDataString(path.Substring(9)));
                else if (path == "/c/pc/login-pc.html") SignInPage(req, resp);
                else if (routes.TryGetValue(path, out var route)) Api(req, resp, path, route);
                else resp.StatusCode = 404;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(path + ": " + e);
                try { resp.StatusCode = 500; } catch (Exception) { }
            }
            finally
            {
                try { resp.Close(); } catch (Exception) { }
            }
        }

        #region API
        private void Api(HttpListenerRequest req, HttpListenerResponse resp, string path, Func<Call, object> route)
        {
            var call = new Call { P = Parameters(req) };
            var device = req.Headers["device-info"] ?? "";
            var mac = device.Split('&').FirstOrDefault(x => x.StartsWith("macAddr="));
            if (mac != null) call.Mac = mac.Substring(8);
            int code = 0;
            string msg = "";
            object result = null;
            try
            {
                call.User = Authenticate(req, resp);
                if (call.User == null && !open.Contains(path)) throw new StoreException(15012, "login expired");
                result = route(call);
            }
            catch (StoreException e)
            {
                code = e.Code;
                msg = e.Message;
            }
            var body = JsonConvert.SerializeObject(new { code, msg, error = code == 0 ? "" : msg, debugMsg = "", ts = ServerStore.NowMs(), result });
            Write(resp, "application/json;charset=UTF-8", Encoding.UTF8.GetBytes(body));
        }

        private static NameValueCollection Parameters(HttpListenerRequest req)
        {
            var raw = req.RawUrl;
            var q = raw.IndexOf('?');
            var p = HttpUtility.ParseQueryString(q < 0 ? "" : raw.Substring(q + 1), Encoding.UTF8);
            if (req.HasEntityBody)
            {
                using (var r = new StreamReader(req.InputStream, Encoding.UTF8))
                    p.Add(HttpUtility.ParseQueryString(r.ReadToEnd(), Encoding.UTF8));
            }
            return p;
        }

        /// <summary>
        /// The user of the access-token header; else, when the Authorization header carries a valid
        /// refresh token, a new token pair sent back as two Set-Cookie headers (server-api.md §4).
        /// </summary>
        private User Authenticate(HttpListenerRequest req, HttpListenerResponse resp)
        {
            var user = Store.UserByAccessToken(req.Headers["access-token"]);
            var auth = req.Headers["Authorization"];
            if (user != null || string.IsNullOrEmpty(auth)) return user;
            try
            {
                var info = JObject.Parse(Encoding.ASCII.GetString(Convert.FromBase64String(auth)));
                user = Store.Refresh((string)info["tokenInfo"]?["refreshToken"]);
            }
            catch (Exception e) when (e is FormatException || e is JsonException) { }
            if (user != null) SetTokenCookies(resp, user);
            return user;
        }

        private static void SetTokenCookies(HttpListenerResponse resp, User user)
        {
            resp.Headers.Add("Set-Cookie", "access-token=" + user.AccessToken + "; Path=/");
            resp.Headers.Add("Set-Cookie", "refresh-token=" + user.RefreshToken + "; Path=/");
        }

        private void AddRoutes()
        {
            const string pc = "/v1/api/pc";
            routes[pc + "/project/resource/all"] = c =>
            {
                Store.MemberProject(c["prjId"], c.User.UserId);
                var data = Store.ListCsv(c["prjId"], out var version);
                if (c["version"] == version.ToString()) throw new StoreException(20431, "resource list unchanged");
                return new Dictionary<string, string> { { "version", version.ToString() }, { "data", data } };
            };
            routes[pc + "/project/file/version/list"] = c =>
            {
                var r = FileOf(c);
                return r.Versions.AsEnumerable().Reverse().Select(v => new { versionId = v.VersionId, version = v.Version, md5 = v.Md5, size = v.Size, createTs = v.CreateTs }).ToList();
            };
            routes[pc + "/project/all"] = c =>
            {
                int.TryParse(c["prjStatus"], out var status);
                return Store.ProjectsOf(c.User.UserId, status).Select(p => new
                {
                    prjId = p.PrjId,
                    prjTitle = p.Title,
                    createTs = p.CreateTs,
                    modifyTs = p.ModifyTs,
                    prjStatus = p.Status,
                    memberInfo = new { userId = c.User.UserId, roleCd = p.Members[c.User.UserId] },
                    author = new { userId = p.AuthorId, trueName = Store.FindUser(p.AuthorId)?.TrueName ?? "" },
                }).ToList();
            };
            routes["/v1.1/api/pc/project/resource"] = c =>
            {
                Store.MemberProject(c["prjId"], c.User.UserId);
                var r = Store.Find(c["prjId"], c["resId"]) ?? throw new StoreException(20403, "resource not found");
                if (c["versionId"] == "") return Json(r);
                return Json(r, r.Versions.FirstOrDefault(v => v.VersionId == c["versionId"]) ?? throw new StoreException(20403, "version not found"));
            };
            routes[pc + "/login/token"] = c => Store.NewLoginToken(c.User.UserId);
            routes[pc + "/login/web-url"] = c => BaseUrl + "/c/#/" + (c["type"] == "userBase" ? "user/base" : "home/mine") + "?loginToken=" + Store.NewLoginToken(c.User.UserId);
            routes[pc + "/project/resource/create"] = c => Json(Store.CreateFolder(c["prjId"], c["pResId"], c["resName"], c.User.UserId, c.Mac, c.Long("localCreateTs"), c.Long("localModifyTs")));
            routes[pc + "/project/resource/lock"] = c => { Store.Lock(c["prjId"], c["resId"], c.User.UserId, c.Mac); return true; };
            routes[pc + "/project/resource/unlock"] = c => { Store.Unlock(c["prjId"], c["resId"], c.User.UserId, c.Mac); return true; };
            routes[pc + "/project/resource/move"] = c => Json(Store.Move(c["prjId"], c["pResId"], c.Ids, c.User.UserId, c.Mac));
            routes[pc + "/project/resource/rename"] = c => Json(Store.Rename(c["prjId"], c["resId"], c["resName"], c.User.UserId, c.Mac));
            routes[pc + "/project/resource/delete"] = c => { Store.Delete(c["prjId"], c.Ids, c.User.UserId, c.Mac); return true; };
            routes[pc + "/project/resource/syn-localtime"] = c => { Store.SyncLocalTime(c["prjId"], c["resId"], c.Long("localCreateTs"), c.Long("localModifyTs"), c.User.UserId); return true; };
            routes[pc + "/project/size"] = c => new Dictionary<string, long> { { "totalSize", Store.SizeOf(c.User.UserId) } };
            routes[pc + "/user"] = c => new { userId = c.User.UserId, trueName = c.User.TrueName, userTel = c.User.Tel, totalSize = (Store.SizeOf(c.User.UserId) + 1023) / 1024 };
            routes[pc + "/user/logout"] = c => { Store.Logout(c.User.UserId); return true; };
            routes[pc + "/device/heart"] = c => true;
            routes[pc + "/im/get-token"] = c => new { accid = c.User.UserId, token = c.User.ImToken };
            routes[pc + "/version"] = c =>
            {
                var offered = Store.OfferedVersion;
                if (offered == null || Store.PackageFile == null || !Version.TryParse(offered, out var newer) || !Version.TryParse(c["version"], out var current) || newer <= current)
                    return null;
                return new
                {
                    description = JsonConvert.SerializeObject(new { desc = "CysaLia " + offered }),
                    link = BaseUrl + "/package/" + Uri.EscapeDataString(Path.GetFileName(Store.PackageFile)),
                    forced = 0,
                };
            };
            routes[pc + "/project/file/single-token"] = c =>
            {
                var size = c.Long("size");
                var o = Store.UploadToken(c["prjId"], c["pResId"], c["resId"], c["resName"], c["md5"], size, c.User.UserId, out var direct);
                var r = c["resId"] == "" ? null : Store.Find(c["prjId"], c["resId"]);
                return new
                {
                    Object = o.Name,
                    token = o.Token,
                    resId = c["resId"],
                    versionId = r?.Current?.VersionId ?? "",
                    rename = "false",
                    resName = c["resName"],
                    directUpload = direct ? "true" : "false",
                    md5 = c["md5"],
                };
            };
            routes[pc + "/project/file/upload"] = c => Json(Store.RegisterUpload(c["prjId"], c["pResId"], c["resId"], c["resName"], c["nosName"], c["md5"], c.Long("size"), c.User.UserId, c.Mac, c.Long("localCreateTs"), c.Long("localModifyTs")));
            routes[pc + "/project/file/download"] = c => BaseUrl + "/nos/" + Store.FileVersion(FileOf(c), 0).ObjectName;
            routes[pc + "/project/file/md5"] = c => { var v = Store.FileVersion(FileOf(c), 0); return new { md5 = v.Md5, size = v.Size }; };
            routes[pc + "/logfile/single-token"] = c => { var o = Store.IssueObject(); return new { Object = o.Name, bucketName = "logs", token = o.Token }; };
            routes[pc + "/logfile/upload"] = c => Store.AddLog(c["userId"], c["nosName"], c["fileName"], c["version"], c["type"], c["os"], c["content"], c.Long("fileSize"));
            routes[pc + "/logfile/update"] = c => Store.UpdateLog(c["userLogId"], c["nosName"], c["fileName"], c.Long("fileSize"));
        }

        private ServerResource FileOf(Call c)
        {
            Store.MemberProject(c["prjId"], c.User.UserId);
            var r = Store.Find(c["prjId"], c["resId"]);
            if (r == null || r.IsFolder) throw new StoreException(20403, "file not found");
            return r;
        }

        /// <summary>The Resource object of server-api.md §7; v = one of its versions (null = current).</summary>
        private static object Json(ServerResource r, ServerFileVersion v = null)
        {
            if (r == null) return null;
            return new
            {
                resId = r.ResId,
                pResId = r.PResId,
                resName = r.Name,
                resType = r.Type,
                version = v?.Version ?? r.Version,
                md5 = v?.Md5 ?? r.Md5,
                size = v?.Size ?? r.Size,
                localCreateTs = r.LocalCreateTs,
                localModifyTs = r.LocalModifyTs,
                lastOptUser = new { userId = r.LastOptUserId, macAddr = r.LastOptMac, platform = r.LastOptMac == "" ? "WEB" : "PC" },
            };
        }
        #endregion

        #region object store, package, sign-in page
        private void ObjectStore(HttpListenerRequest req, HttpListenerResponse resp, string name)
        {
            if (req.HttpMethod == "POST" || req.HttpMethod == "PUT")
            {
                resp.StatusCode = Store.ReceiveObject(name, req.Headers["x-nos-token"], req.InputStream) ? 200 : 403;
                return;
            }
            var o = Store.FindObject(name);
            if (o == null || !o.Received) { resp.StatusCode = 404; return; }
            SendFile(req, resp, Store.ObjectPath(name));
        }

        private void Package(HttpListenerResponse resp, string name)
        {
            var file = Store.PackageFile;
            if (file == null || Path.GetFileName(file) != name || !File.Exists(file)) { resp.StatusCode = 404; return; }
            Write(resp, "application/octet-stream", File.ReadAllBytes(file));
        }

        /// <summary>Serves a file; "Range: bytes=N-" or "bytes=N-M" gets 206 with that part.</summary>
        private static void SendFile(HttpListenerRequest req, HttpListenerResponse resp, string path)
        {
            var bytes = File.ReadAllBytes(path);
            long from = 0, to = bytes.Length - 1;
            var range = req.Headers["Range"];
            resp.AddHeader("Accept-Ranges", "bytes");
            if (!string.IsNullOrEmpty(range) && range.StartsWith("bytes="))
            {
                var parts = range.Substring(6).Split('-');
                if (!long.TryParse(parts[0], out from) || from >= bytes.Length && bytes.Length > 0)
                {
                    resp.StatusCode = 416;
                    resp.AddHeader("Content-Range", "bytes */" + bytes.Length);
                    return;
                }
                if (parts.Length > 1 && long.TryParse(parts[1], out var end) && end < to) to = end;
                resp.StatusCode = 206;
                resp.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + bytes.Length);
            }
            var part = new byte[Math.Max(0, to - from + 1)];
            Array.Copy(bytes, from, part, 0, part.Length);
            if (req.HttpMethod == "HEAD") { resp.ContentLength64 = part.Length; return; }
            Write(resp, "application/octet-stream", part);
        }

        /// <summary>GET: a plain form; POST with a known account (user id or tel): the token cookies.</summary>
        private void SignInPage(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string note = "";
            if (req.HttpMethod == "POST")
            {
                var user = Store.SignIn(Parameters(req)["account"]);
                if (user == null) note = "<p>Unknown account.</p>";
                else
                {
                    SetTokenCookies(resp, user);
                    note = "<p>Signed in as " + HttpUtility.HtmlEncode(user.TrueName) + ".</p>";
                }
            }
            var html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Sign in</title></head><body>" + note +
                "<form method=\"post\" action=\"/c/pc/login-pc.html\"><input name=\"account\" placeholder=\"user id or tel\"> <button type=\"submit\">Sign in</button></form></body></html>";
            Write(resp, "text/html;charset=UTF-8", Encoding.UTF8.GetBytes(html));
        }

        private static void Write(HttpListenerResponse resp, string contentType, byte[] body)
        {
            resp.ContentType = contentType;
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
        }
        #endregion
    }
}
