// Stand-in for the BIM cloud server: the state of the replacement server (users, tokens, projects,
// resource trees with versions, the object store, log records, the version answer), kept in memory;
// object bytes are kept as files in the data folder. See ReplacementServer.cs for the HTTP side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BimServer
{
    /// <summary>An error the server answers with its code (HTTP 200 + code, server-api.md §3).</summary>
    public class StoreException : Exception
    {
        public int Code { get; }
        public StoreException(int code, string msg) : base(msg) { Code = code; }
    }

    public class User
    {
        public string UserId, TrueName, Tel, AccessToken, RefreshToken;
        public bool AccessExpired;
        public string ImToken = ServerStore.NewToken();
    }

    public class Project
    {
        public string PrjId, Title, AuthorId;
        /// <summary>1 Normal, 2 Archived, 3 Recycle.</summary>
        public int Status = 1;
        public long CreateTs, ModifyTs;
        /// <summary>userId → roleCd (1, 2 = hoster; 3 = member).</summary>
        public Dictionary<string, int> Members = new Dictionary<string, int>();
        public List<ServerResource> Resources = new List<ServerResource>();
        public long ListVersion = 1;
    }

    public class ServerResource
    {
        public string ResId, PResId = "", Name, Md5 = "", Locker = "", LockerMac = "", LastOptUserId = "", LastOptMac = "";
        /// <summary>3 folder, 4 file.</summary>
        public int Type;
        public int Version, AntispamStatus;
        public long Size, LocalCreateTs, LocalModifyTs;
        /// <summary>File versions, oldest first.</summary>
        public List<ServerFileVersion> Versions = new List<ServerFileVersion>();
        public bool IsFolder => Type == ServerStore.Folder;
        public ServerFileVersion Current => Versions.LastOrDefault();
    }

    public class ServerFileVersion
    {
        public string VersionId, Md5, ObjectName;
        public int Version;
        public long Size, CreateTs;
    }

    /// <summary>An object of the object store: issued with a token, then filled by an upload.</summary>
    public class StoredObject
    {
        public string Name, Token, Md5;
        public long Size;
        public bool Received;
    }

    public class LogRecord
    {
        public string Id, UserId, NosName, FileName, Version, Type, Os, Content;
        public long FileSize, CreateTs;
        /// <summary>Every (nosName, fileName) the record was given, the first upload included.</summary>
        public List<string> Files = new List<string>();
    }

    /// <summary>
    /// The replacement server's state; the HTTP handlers call these same methods, so tests can seed it
    /// and make cloud-side changes. Operations throw <see cref="StoreException"/> with the server code.
    /// Users: AddUser, ExpireAccessToken, FindUser, UserByAccessToken, Refresh, SignIn, Logout.
    /// Projects: AddProject (first member is the author, roleCd 1; the others roleCd 3), SetRole,
    /// SetProjectStatus, FindProject, ProjectsOf.
    /// Resources (<see cref="ServerResource"/>; pResId "" or the prjId = project root; userId must be a
    /// member, mac is the device's MAC): CreateFolder, PutFile (bytes as a new file or a new version of
    /// the file of that name), RegisterUpload (an uploaded object as a new file or version), Rename, Move,
    /// Delete, Lock, Unlock, SyncLocalTime, Find (by id), FindByName, List, ListVersion, ListCsv,
    /// ReadContent.
    /// Object store: IssueObject, ReceiveObject, FindObject, ObjectPath. Logs: Logs, AddLog, UpdateLog.
    /// Version answer: OfferedVersion, PackageFile, SetVersion.
    /// </summary>
    public class ServerStore
    {
        public const int Folder = 3, File = 4;
        public const string CsvHeader = "resId,pResId,resName,resType,version,md5,size,localCreateTs,localModifyTs,roleCd,antispamStatus,locker,lockerMac";

        private readonly object sync = new object();
        private readonly string dataFolder;
        private readonly Dictionary<string, User> users = new Dictionary<string, User>();
        private readonly Dictionary<string, Project> projects = new Dictionary<string, Project>();
        private readonly Dictionary<string, StoredObject> objects = new Dictionary<string, StoredObject>();
        private readonly Dictionary<string, string> loginTokens = new Dictionary<string, string>();

        public List<LogRecord> Logs { get; } = new List<LogRecord>();
        /// <summary>The version the version check offers (null = no update) and the package it serves.</summary>
        public string OfferedVersion { get; private set; }
        public string PackageFile { get; private set; }

        public ServerStore(string dataFolder)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(Path.Combine(this.dataFolder, "objects"));
        }

        /// <summary>
        /// Loads a seed file: {"users":[{"userId","trueName","tel","accessToken","refreshToken"}],
        /// "projects":[{"prjId","title","members":[userId, …]}]} (the first member is the author).
        /// </summary>
        public void LoadSeed(string seedFile)
        {
            var seed = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(seedFile));
            foreach (var u in seed["users"] ?? new Newtonsoft.Json.Linq.JArray())
                AddUser((string)u["userId"], (string)u["trueName"], (string)u["tel"], (string)u["accessToken"], (string)u["refreshToken"]);
            foreach (var p in seed["projects"] ?? new Newtonsoft.Json.Linq.JArray())
                AddProject((string)p["prjId"], (string)p["title"], p["members"].Select(m => (string)m).ToArray());
        }

        public static string NewToken() => Guid.NewGuid().ToString("N");
        public static long NowMs() => (DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1).Ticks) / 10000;

        public static string Md5Of(byte[] bytes)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        #region users
        public User AddUser(string userId, string trueName, string tel, string accessToken, string refreshToken)
        {
            lock (sync)
            {
                var u = new User { UserId = userId, TrueName = trueName, Tel = tel, AccessToken = accessToken ?? NewToken(), RefreshToken = refreshToken ?? NewToken() };
                users[userId] = u;
                return u;
            }
        }

        /// <summary>The next call with the user's access token gets 15012.</summary>
        public void ExpireAccessToken(string userId)
        {
            lock (sync) FindUserOrThrow(userId).AccessExpired = true;
        }

        public User FindUser(string userId)
        {
            lock (sync) return userId != null && users.TryGetValue(userId, out var u) ? u : null;
        }

        /// <summary>The user of a valid access token, else null.</summary>
        public User UserByAccessToken(string token)
        {
            lock (sync) return string.IsNullOrEmpty(token) ? null : users.Values.FirstOrDefault(u => u.AccessToken == token && !u.AccessExpired);
        }

        /// <summary>Issues a new token pair for a valid refresh token (the old pair stops working); null otherwise.</summary>
        public User Refresh(string refreshToken)
        {
            lock (sync)
            {
                var u = string.IsNullOrEmpty(refreshToken) ? null : users.Values.FirstOrDefault(x => x.RefreshToken == refreshToken);
                if (u != null) NewTokens(u);
                return u;
            }
        }

        /// <summary>The stand-in sign-in: a known user id or tel gets its tokens (new ones if expired); else null.</summary>
        public User SignIn(string account)
        {
            lock (sync)
            {
                var u = users.Values.FirstOrDefault(x => x.UserId == account || x.Tel == account);
                if (u != null && (u.AccessExpired || u.RefreshToken == null)) NewTokens(u);
                return u;
            }
        }

        public void Logout(string userId)
        {
            lock (sync)
            {
                var u = FindUserOrThrow(userId);
                u.AccessExpired = true;
                u.RefreshToken = null;
            }
        }

        public string NewLoginToken(string userId)
        {
            lock (sync) { var t = NewToken(); loginTokens[t] = userId; return t; }
        }

        private static void NewTokens(User u)
        {
            u.AccessToken = NewToken();
            u.RefreshToken = NewToken();
            u.AccessExpired = false;
        }

        private User FindUserOrThrow(string userId) => FindUser(userId) ?? throw new StoreException(15011, "unknown user");
        #endregion

        #region projects
        public Project AddProject(string prjId, string title, params string[] memberUserIds)
        {
            lock (sync)
            {
                var now = NowMs();
                var p = new Project { PrjId = prjId, Title = title, AuthorId = memberUserIds.FirstOrDefault(), CreateTs = now, ModifyTs = now };
                for (int i = 0; i < memberUserIds.Length; i++) p.Members[memberUserIds[i]] = i == 0 ? 1 : 3;
                projects[prjId] = p;
                return p;
            }
        }

        public void SetRole(string prjId, string userId, int roleCd)
        {
            lock (sync) Changed(ProjectOrThrow(prjId)).Members[userId] = roleCd;
        }

        public void SetProjectStatus(string prjId, int status)
        {
            lock (sync) Changed(ProjectOrThrow(prjId)).Status = status;
        }

        public Project FindProject(string prjId)
        {
            lock (sync) return prjId != null && projects.TryGetValue(prjId, out var p) ? p : null;
        }

        /// <summary>The projects the user is a member of, with the status given (0 = any).</summary>
        public List<Project> ProjectsOf(string userId, int status)
        {
            lock (sync) return projects.Values.Where(p => p.Members.ContainsKey(userId) && (status == 0 || p.Status == status)).ToList();
        }

        private Project ProjectOrThrow(string prjId) => FindProject(prjId) ?? throw new StoreException(20604, "project not found");

        /// <summary>The project, checked for membership; writable = not archived.</summary>
        public Project MemberProject(string prjId, string userId, bool writable = false)
        {
            lock (sync)
            {
                var p = ProjectOrThrow(prjId);
                if (userId == null || !p.Members.ContainsKey(userId)) throw new StoreException(20601, "not a project member");
                if (writable && p.Status != 1) throw new StoreException(20608, "project archived");
                return p;
            }
        }

        private static Project Changed(Project p)
        {
            p.ListVersion++;
            p.ModifyTs = NowMs();
            return p;
        }
        #endregion

        #region resources
        public ServerResource CreateFolder(string prjId, string pResId, string name, string userId, string mac = "", long localCreateTs = 0, long localModifyTs = 0)
        {
            lock (sync)
            {
                var p = MemberProject(prjId, userId, true);
                var parent = ParentId(p, pResId);
                CheckName(p, parent, name, null);
                var r = new ServerResource { ResId = NewToken(), PResId = parent, Name = name, Type = Folder, Version = 1, LocalCreateTs = localCreateTs, LocalModifyTs = localModifyTs };
                Touch(r, userId, mac);
                p.Resources.Add(r);
                Changed(p);
                return r;
            }
        }

        /// <summary>Stores the bytes as a new file, or as a new version of the file of that name in the folder.</summary>
        public ServerResource PutFile(string prjId, string pResId, string name, byte[] content, string userId, string mac = "", long localCreateTs = 0, long localModifyTs = 0)
        {
            lock (sync)
            {
                var p = MemberProject(prjId, userId, true);
                var existing = FindByName(prjId, name, ParentId(p, pResId));
                var obj = IssueObject();
                System.IO.File.WriteAllBytes(ObjectPath(obj.Name), content);
                obj.Received = true;
                obj.Md5 = Md5Of(content);
                obj.Size = content.Length;
                var ticks = DateTime.UtcNow.Ticks;
                return RegisterUpload(prjId, pResId, existing?.ResId, name, obj.Name, obj.Md5, obj.Size, userId, mac,
                    localCreateTs == 0 ? ticks : localCreateTs, localModifyTs == 0 ? ticks : localModifyTs);
            }
        }

        /// <summary>
        /// An upload token for a new file (resId empty) or a new version of resId; direct = the store
        /// already holds bytes of this md5 and size, and the object returned is theirs.
        /// </summary>
        public StoredObject UploadToken(string prjId, string pResId, string resId, string name, string md5, long size, string userId, out bool direct)
        {
            lock (sync)
            {
                var p = MemberProject(prjId, userId, true);
                if (string.IsNullOrEmpty(resId)) CheckName(p, ParentId(p, pResId), name, null);
                else if (Writable(p, resId, userId).IsFolder) throw new StoreException(20408, "not a file");
                var o = FindObjectByContent(md5, size);
                direct = o != null;
                return o ?? IssueObject();
            }
        }

        /// <summary>Registers an uploaded object as a new file (resId empty) or a new version of resId.</summary>
        public ServerResource RegisterUpload(string prjId, string pResId, string resId, string name, string objectName, string md5, long size, string userId, string mac, long localCreateTs, long localModifyTs)
        {
            lock (sync)
            {
                var p = MemberProject(prjId, userId, true);
                var obj = FindObject(objectName);
                if (obj == null || !obj.Received) throw new StoreException(20403, "object not uploaded: " + objectName);
                if (!string.IsNullOrEmpty(md5) && !string.Equals(md5, obj.Md5, StringComparison.OrdinalIgnoreCase) || size != obj.Size)
                    throw new StoreException(20413, "md5 or size differs from the uploaded object");
                ServerResource r;
                if (string.IsNullOrEmpty(resId))
                {
                    var parent = ParentId(p, pResId);
                    CheckName(p, parent, name, null);
                    r = new ServerResource { ResId = NewToken(), PResId = parent, Name = name, Type = File, LocalCreateTs = localCreateTs };
                    p.Resources.Add(r);
                }
                else
                {
                    r = Writable(p, resId, userId);
                    if (r.IsFolder) throw new StoreException(20408, "not a file");
                }
                r.Version++;
                r.Md5 = obj.Md5;
                r.Size = obj.Size;
                r.LocalModifyTs = localModifyTs;
                r.Versions.Add(new ServerFileVersion { VersionId = NewToken(), Version = r.Version, Md5 = obj.Md5, Size = obj.Size, CreateTs = NowMs(), ObjectName = obj.Name });
                Touch(r, userId, mac);
                Changed(p);
                return r;
            }
        }

        public ServerResource Rename(string prjId, string resId, string newName, string userId, string mac = "")
        {
            lock (sync)
            {
                var p = MemberProject(prjId, userId, true);
                var r = Writable(p, resId, userId);
                CheckName(p, r.PResId, newName, r);
                r.Name = newName;
                Touch(r, userId, mac);
                Changed(p);
                return r;
            }
        }

        /// <summary>Moves the resources into the folder pResId; returns the first one moved.</summary>
        public ServerResource Move(string prjId, string pResId, IEnumerable<string> resIds, string userId, string mac = "")
        {
            lock (sync)
            {
                var p = MemberProject(prjId, userId, true);
                var parent = ParentId(p, pResId);
                var moved = resIds.Select(id => Writable(p, id, userId)).ToList();
                foreach (var r in moved)
                {
                    for (var a = parent; a != ""; a = FindIn(p, a).PResId)
                        if (a == r.ResId) throw new StoreException(20409, "cannot move a folder into itself");
                    CheckName(p, parent, r.Name, r);
                }
                foreach (var r in moved)
                {
                    r.PResId = parent;
                    Touch(r, userId, mac);
                }
                Changed(p);
                return moved.FirstOrDefault();
            }
        }

        /// <summary>Deletes the resources, folders with all they hold.</summary>
        public void Delete(string prjId, IEnumerable<string> resIds, string userId, string mac = "")
        {
            lock (sync)
            {
                var p = MemberProject(prjId, userId, true);
                var gone = new List<ServerResource>();
                foreach (var id in resIds)
                    Collect(p, Writable(p, id, userId), gone);
                foreach (var r in gone)
                    if (r.Locker != "" && r.Locker != userId) throw new StoreException(20422, "locked by " + r.Locker);
                p.Resources.RemoveAll(gone.Contains);
                Changed(p);
            }
        }

        public void Lock(string prjId, string resId, string userId, string mac = "")
        {
            lock (sync)
            {
                var p = MemberProject(prjId, userId, true);
                var r = Writable(p, resId, userId);
                r.Locker = userId;
                r.LockerMac = mac ?? "";
                Changed(p);
            }
        }

        public void Unlock(string prjId, string resId, string userId, string mac = "")
        {
            lock (sync)
            {
                var p = MemberProject(prjId, userId, true);
                var r = Writable(p, resId, userId);
                r.Locker = "";
                r.LockerMac = "";
                Changed(p);
            }
        }

        public void SyncLocalTime(string prjId, string resId, long localCreateTs, long localModifyTs, string userId)
        {
            lock (sync)
            {
                var p = MemberProject(prjId, userId, true);
                var r = Writable(p, resId, userId);
                r.LocalCreateTs = localCreateTs;
                r.LocalModifyTs = localModifyTs;
                Changed(p);
            }
        }

        public ServerResource Find(string prjId, string resId)
        {
            lock (sync) { var p = FindProject(prjId); return p == null ? null : p.Resources.FirstOrDefault(r => r.ResId == resId); }
        }

        /// <summary>The resource of that name in the folder pResId ("" = root), or anywhere when pResId is null.</summary>
        public ServerResource FindByName(string prjId, string name, string pResId = null)
        {
            lock (sync)
            {
                var p = FindProject(prjId);
                if (p == null) return null;
                if (pResId == prjId) pResId = "";
                return p.Resources.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase) && (pResId == null || r.PResId == pResId));
            }
        }

        public List<ServerResource> List(string prjId)
        {
            lock (sync) return ProjectOrThrow(prjId).Resources.ToList();
        }

        public long ListVersion(string prjId)
        {
            lock (sync) return ProjectOrThrow(prjId).ListVersion;
        }

        /// <summary>The resource list as CSV (server-api.md §6), header first, rows ending in CRLF.</summary>
        public string ListCsv(string prjId) => ListCsv(prjId, out _);

        /// <summary>The resource list as CSV with the list version it shows.</summary>
        public string ListCsv(string prjId, out long version)
        {
            lock (sync)
            {
                version = ProjectOrThrow(prjId).ListVersion;
                var sb = new StringBuilder(CsvHeader).Append("\r\n");
                foreach (var r in ProjectOrThrow(prjId).Resources)
                {
                    var cells = new object[] { r.ResId, r.PResId, r.Name, r.Type, r.Version, r.Md5, r.Size, r.LocalCreateTs, r.LocalModifyTs, 65535, r.AntispamStatus, r.Locker, r.LockerMac };
                    sb.Append(string.Join(",", cells.Select(c => Csv(Convert.ToString(c))))).Append("\r\n");
                }
                return sb.ToString();
            }
        }

        /// <summary>The bytes of a file version (0 = the current one).</summary>
        public byte[] ReadContent(string prjId, string resId, int version = 0)
        {
            lock (sync)
            {
                var v = FileVersion(Find(prjId, resId), version);
                return System.IO.File.ReadAllBytes(ObjectPath(v.ObjectName));
            }
        }

        /// <summary>The version of a file (0 = current); throws 20403 when absent.</summary>
        public ServerFileVersion FileVersion(ServerResource r, int version)
        {
            var v = r == null ? null : version == 0 ? r.Current : r.Versions.FirstOrDefault(x => x.Version == version);
            return v ?? throw new StoreException(20403, "resource not found");
        }

        private static string Csv(string v) => v.IndexOfAny(new[] { ',', '"' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;

        private static string ParentId(Project p, string pResId)
        {
            if (string.IsNullOrEmpty(pResId) || pResId == p.PrjId) return "";
            var parent = FindIn(p, pResId);
            if (parent == null) throw new StoreException(20403, "parent not found");
            if (!parent.IsFolder) throw new StoreException(20409, "parent is not a folder");
            return pResId;
        }

        private static ServerResource FindIn(Project p, string resId) => p.Resources.FirstOrDefault(r => r.ResId == resId);

        /// <summary>The resource, if no other user holds its lock.</summary>
        private static ServerResource Writable(Project p, string resId, string userId)
        {
            var r = FindIn(p, resId) ?? throw new StoreException(20403, "resource not found");
            if (r.Locker != "" && r.Locker != userId) throw new StoreException(20422, "locked by " + r.Locker);
            return r;
        }

        private static void CheckName(Project p, string parent, string name, ServerResource self)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                throw new StoreException(20407, "bad name");
            if (p.Resources.Any(r => r != self && r.PResId == parent && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new StoreException(20401, "name taken: " + name);
        }

        private static void Collect(Project p, ServerResource r, List<ServerResource> into)
        {
            if (into.Contains(r)) return;
            into.Add(r);
            foreach (var c in p.Resources.Where(x => x.PResId == r.ResId).ToList()) Collect(p, c, into);
        }

        private static void Touch(ServerResource r, string userId, string mac)
        {
            r.LastOptUserId = userId ?? "";
            r.LastOptMac = mac ?? "";
        }

        /// <summary>Total bytes of the current versions in the user's projects.</summary>
        public long SizeOf(string userId)
        {
            lock (sync) return ProjectsOf(userId, 0).SelectMany(p => p.Resources).Sum(r => r.Size);
        }
        #endregion

        #region object store
        /// <summary>A new object name (URL-safe) with its upload token.</summary>
        public StoredObject IssueObject()
        {
            lock (sync)
            {
                var o = new StoredObject { Name = NewToken(), Token = NewToken() };
                objects[o.Name] = o;
                return o;
            }
        }

        public StoredObject FindObject(string name)
        {
            lock (sync) return name != null && objects.TryGetValue(name, out var o) ? o : null;
        }

        /// <summary>A received object holding bytes of this md5 and size, else null.</summary>
        public StoredObject FindObjectByContent(string md5, long size)
        {
            lock (sync) return objects.Values.FirstOrDefault(o => o.Received && o.Size == size && string.Equals(o.Md5, md5, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Stores an upload under the object's name; false when the name or token is wrong, or when the
        /// object already holds other bytes (files refer to it).
        /// </summary>
        public bool ReceiveObject(string name, string token, Stream body)
        {
            var o = FindObject(name);
            if (o == null || o.Token != token) return false;
            var part = ObjectPath(name) + "." + NewToken();
            using (var f = System.IO.File.Create(part)) body.CopyTo(f);
            var md5 = Md5Of(System.IO.File.ReadAllBytes(part));
            lock (sync)
            {
                if (o.Received && o.Md5 != md5)
                {
                    System.IO.File.Delete(part);
                    return false;
                }
                System.IO.File.Copy(part, ObjectPath(name), true);
                System.IO.File.Delete(part);
                o.Md5 = md5;
                o.Size = new FileInfo(ObjectPath(name)).Length;
                o.Received = true;
            }
            return true;
        }

        public string ObjectPath(string name) => Path.Combine(dataFolder, "objects", name);
        #endregion

        #region logs and version
        /// <summary>Creates a log record; returns its id.</summary>
        public string AddLog(string userId, string nosName, string fileName, string version, string type, string os, string content, long fileSize)
        {
            lock (sync)
            {
                if (!string.IsNullOrEmpty(nosName) && FindObject(nosName)?.Received != true) throw new StoreException(20403, "object not uploaded: " + nosName);
                var rec = new LogRecord { Id = NewToken(), UserId = userId, NosName = nosName, FileName = fileName, Version = version, Type = type, Os = os, Content = content, FileSize = fileSize, CreateTs = NowMs() };
                if (!string.IsNullOrEmpty(nosName)) rec.Files.Add(nosName + " " + fileName);
                Logs.Add(rec);
                return rec.Id;
            }
        }

        /// <summary>Adds a further log file to a record; returns its id.</summary>
        public string UpdateLog(string userLogId, string nosName, string fileName, long fileSize)
        {
            lock (sync)
            {
                var rec = Logs.FirstOrDefault(l => l.Id == userLogId) ?? throw new StoreException(20403, "log record not found");
                rec.NosName = nosName;
                rec.FileName = fileName;
                rec.FileSize = fileSize;
                rec.Files.Add(nosName + " " + fileName);
                return rec.Id;
            }
        }

        /// <summary>Sets the version the version check offers (null = no update) and the package file it serves.</summary>
        public void SetVersion(string version, string packageFile)
        {
            lock (sync) { OfferedVersion = version; PackageFile = packageFile == null ? null : Path.GetFullPath(packageFile); }
        }
        #endregion
    }
}
