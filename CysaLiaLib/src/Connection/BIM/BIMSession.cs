/*
 * Wraps the BIM server's REST endpoints as typed calls, each built from the same steps. A method
 * checks its arguments with BIMSessionHelper.assertParameter and builds a string-to-string
 * parameter map, either by hand or by a JSON round-trip of a parameter object. It then writes a
 * request log, sends through BIMSessionHelper, and writes a ResponseLog pairing that request with
 * the response. getResult (or checkResult) then turns the response into the return value.
 * GetSResources, GetFileHistory and GetResourceSync block on CreateSyncTask, while the rest await
 * CreateTask.
 */
using IO.Swagger.Client;
using RestSharp;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Utility;
using CysaLiaLib.Utility;

namespace CysaLiaLib.Connection.BIM
{
    /// <summary>
    /// Each public method maps to one endpoint path; the instance holds no per-call state, so one
    /// object can serve any sequence of calls.
    /// </summary>
    public class BIMSession : IBIMSession
    {
        private static bool tested = false;

        /// <summary>
        /// Fetches the project's full resource list as CSV, but only when the server reports a
        /// change from the caller's version. Returns false, with resList empty and version
        /// untouched, when the reply code is RESOURCE_NOTCHANGED or getResult gives null. On
        /// success it fills resList and replaces version with the server's.
        /// </summary>
        public bool GetSResources(string prjId, out List<SResource> resList, ref string version)
        {
            // The out list is assigned before any early return, so every false path hands back an
            // empty list rather than null.
            resList = new List<SResource>();

            BIMSessionHelper.assertParameter(prjId);

            var paramMap = new Dictionary<string, string>();
            paramMap.Add("prjId", prjId);
            // version may be null on a first call; Dictionary.Add accepts a null value, so the key
            // is still present.
            paramMap.Add("version", version);

            string path = "/v1/api/pc/project/resource/all";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, paramMap);
            request.Write();
           
            var response = BIMSessionHelper.CreateSyncTask(path, Method.GET, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            // The raw model is checked before getResult, so a not-changed reply leaves the method
            // with false before any payload is read.
            var model = ResponseModel.Create(response.Content);
            if (model.code == BIMResponseCode.RESOURCE_NOTCHANGED)
                return false;

            // This overload takes the already parsed model, so the content is not parsed a second
            // time.
            var map = BIMSessionHelper.getResult<Dictionary<string, string>>(response, model, path, Method.GET, paramMap);
            if (map == null) return false;

            // Rows split only on CRLF; a body using bare LF would stay one entry and yield just a
            // header with no rows.
            string[] split = { "\r\n" };

            if (!map.ContainsKey("version") || string.IsNullOrEmpty(map["version"]))
                throw new Exception("version string empty");

            if (!map.ContainsKey("data") || string.IsNullOrEmpty(map["data"]))
                throw new Exception("csv string empty");

            string[] csvArray = map["data"].Split(split, StringSplitOptions.RemoveEmptyEntries);
            // With RemoveEmptyEntries a body made only of separators, such as "\r\n", gives zero
            // entries and lands here.
            if (csvArray == null || csvArray.Length == 0)
                throw new Exception("csv string parse error");

            // The first entry is the header row and goes to the static parseCSVKeys before any
            // SResource is built from later rows. For "id,name\r\nA,x\r\n\r\nB,y" the empty middle
            // entry is dropped, leaving a header and two resources.
            SResource.parseCSVKeys(csvArray[0]);
            for (var i = 1; i < csvArray.Length; i++)
            {
                var sr = new SResource(csvArray[i]);
                // A row with no parent id is treated as sitting at the project root, whose parent
                // is the project id itself.
                if (string.IsNullOrEmpty(sr.pResId))
                    sr.pResId = prjId;

                resList.Add(sr);
            }

            // version is written only after every row parsed, so a throw partway through leaves
            // the caller's version as it was.
            version = map["version"];
            return true;
        }

        /// <summary>
        /// Blocking call listing the versions of one file; both ids must pass assertParameter.
        /// </summary>
        public List<FileVersionInfo> GetFileHistory(string prjId, string resId)
        {
            BIMSessionHelper.assertParameter(prjId);
            BIMSessionHelper.assertParameter(resId);

            var paramMap = new Dictionary<string, string>();
            paramMap.Add("prjId", prjId);
            paramMap.Add("resId", resId);

            string path = "/v1/api/pc/project/file/version/list";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, paramMap);
            request.Write();

            var response = BIMSessionHelper.CreateSyncTask(path, Method.GET, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<List<FileVersionInfo>>(response, path, Method.GET, paramMap);
        }

        /// <summary>
        /// The status is sent as its underlying integer, so an enum member with value 2 goes out as
        /// "2".
        /// </summary>
        public async Task<List<Project>> GetProjects(ProjectStatus status)
        {
            var map = new Dictionary<string, string>();
            map.Add("prjStatus", Convert.ToString((int)status));

            string path = "/v1/api/pc/project/all";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, map);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.GET, map) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<List<Project>>(response, path, Method.GET, map);
        }

        /// <summary>
        /// Blocking fetch of one resource from the v1.1 path.
        /// </summary>
        public Resource GetResourceSync(string prjId, string resId, string versionId = null)
        {
            BIMSessionHelper.assertParameter(prjId);

            var paramMap = new Dictionary<string, string>();
            paramMap.Add("prjId", prjId);
            // A null resId is sent as an empty string so the key is always present.
            paramMap.Add("resId", resId == null ? "" : resId);
            // versionId is added only when given, so a null or empty value sends no versionId key
            // at all.
            if (!string.IsNullOrEmpty(versionId))
            {
                paramMap.Add("versionId", versionId);
            }

            string path = "/v1.1/api/pc/project/resource";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, paramMap);
            request.Write();

            var response = BIMSessionHelper.CreateSyncTask(path, Method.GET, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<Resource>(response, path, Method.GET, paramMap);
        }

        /// <summary>
        /// The request log gets a null map while the send and result steps get empty dictionaries;
        /// all three describe a call with no parameters.
        /// </summary>
        public async Task<string> GetLoginToken()
        {
            string path = "/v1/api/pc/login/token";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, null);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.GET, new Dictionary<string, string>()) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<string>(response, path, Method.GET, new Dictionary<string, string>());
        }

        /// <summary>
        /// Creates a folder and returns the new Resource. The caller's parameter object is changed
        /// in place: a null pResId becomes "" and resType is forced to Folder.
        /// </summary>
        public async Task<Resource> CreateFolder(CreateFolderParameter parameter)
        {
            BIMSessionHelper.assertParameter(parameter);

            if (parameter.pResId == null)
                parameter.pResId = "";

            parameter.resType = ResourceType.Folder;

            // Serializing and then reading back as Dictionary<string,string> flattens the object's
            // properties into form parameters. Each property must therefore be a JSON primitive,
            // because a nested object or array cannot be read as a string value.
            string paramStr = JsonConvert.SerializeObject(parameter);
            if (string.IsNullOrEmpty(paramStr))
                throw new ArgumentException();

            var paramMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(paramStr);
            if (paramMap == null)
                throw new ArgumentNullException();

            string path = "/v1/api/pc/project/resource/create";
            var request = BIMSessionHelper.createRequestLog(path, Method.POST, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.POST, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<Resource>(response, path, Method.POST, paramMap);
        }

        public async Task<bool> LockResource(ResourceParameter parameter, bool @lock)
        {
            BIMSessionHelper.assertParameter(parameter);

            string paramStr = JsonConvert.SerializeObject(parameter);
            if (string.IsNullOrEmpty(paramStr))
                throw new ArgumentException();

            var paramMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(paramStr);
            if (paramMap == null)
                throw new ArgumentNullException();

            string path = @lock ? "/v1/api/pc/project/resource/lock" : "/v1/api/pc/project/resource/unlock";
            var request = BIMSessionHelper.createRequestLog(path, Method.POST, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.POST, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<bool>(response, path, Method.POST, paramMap);
        }

        /// <summary>
        /// Moves resources under a new parent, with a null pResId turned into "" first. The id list
        /// is sent as one string from resIdsToString.
        /// </summary>
        public async Task<Resource> MoveResource(MoveParameter parameter)
        {
            BIMSessionHelper.assertParameter(parameter);

            if (parameter.pResId == null)
                parameter.pResId = "";

            string paramStr = JsonConvert.SerializeObject(parameter);
            if (string.IsNullOrEmpty(paramStr))
                throw new ArgumentException();

            var paramMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(paramStr);
            // resIds is added after the round-trip. Dictionary.Add throws if the serialized object
            // already produced a "resIds" key, so that key must not come from serialization.
            paramMap.Add("resIds", parameter.resIdsToString());

            if (paramMap == null)
                throw new ArgumentNullException();

            string path = "/v1/api/pc/project/resource/move";
            var request = BIMSessionHelper.createRequestLog(path, Method.POST, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.POST, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<Resource>(response, path, Method.POST, paramMap);
        }

        public async Task<Resource> RenameResource(RenameParameter parameter)
        {
			BIMSessionHelper.assertParameter(parameter);

            string paramStr = JsonConvert.SerializeObject(parameter);
            if (string.IsNullOrEmpty(paramStr))
                throw new ArgumentException();

            var paramMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(paramStr);
            if (paramMap == null)
                throw new ArgumentNullException();

            string path = "/v1/api/pc/project/resource/rename";
            var request = BIMSessionHelper.createRequestLog(path, Method.POST, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.POST, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<Resource>(response, path, Method.POST, paramMap);
        }

        /// <summary>
        /// Deletes several resources; no value is returned, and checkResult only validates the
        /// reply.
        /// </summary>
        public async Task DeleteResource(MultiResourceParameter parameter)
        {
            BIMSessionHelper.assertParameter(parameter);

            string paramStr = JsonConvert.SerializeObject(parameter);
            if (string.IsNullOrEmpty(paramStr))
                throw new ArgumentException();

            var paramMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(paramStr);
            // As in MoveResource, the ids are appended as a single string, and a duplicate
            // "resIds" key from serialization would make Add throw.
            paramMap.Add("resIds", parameter.resIdsToString());

            if (paramMap == null)
                throw new ArgumentNullException();

            string path = "/v1/api/pc/project/resource/delete";
            var request = BIMSessionHelper.createRequestLog(path, Method.POST, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.POST, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            BIMSessionHelper.checkResult(response, path, Method.POST, paramMap);
        }

        /// <summary>
        /// Reads the total size of the project; the reply is a map of long values.
        /// </summary>
        public async Task<long> GetProjectSize()
        {
            string path = "/v1/api/pc/project/size";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, null);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.GET, new Dictionary<string, string>()) as IRestResponse;
            new ResponseLog(request, response).Write();

            var map = BIMSessionHelper.getResult<Dictionary<string, long>>(response, path, Method.GET, new Dictionary<string, string>());
            // A reply without "totalSize" yields 0 rather than an error.
            return map.ContainsKey("totalSize") ? map["totalSize"] : 0L;
        }

        /// <summary>
        /// Fetches the current user's info.
        /// </summary>
        public async Task<UserInfo> GetUser()
        {
            string path = "/v1/api/pc/user";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, null);
            request.Write();

            // ConfigureAwait(false) lets the rest of this method run off the captured context;
            // this is the only method here that does so.
            var response = await BIMSessionHelper.CreateTask(path, Method.GET, new Dictionary<string, string>()).ConfigureAwait(false) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<UserInfo>(response, path, Method.GET, new Dictionary<string, string>());
        }


        /// <summary>
        /// Asks the server about the app version for a user, with the platform fixed to "pc".
        /// </summary>
        public async Task<VersionInfo> CheckAppVersion(string version, string userID)
        {
            BIMSessionHelper.assertParameter(version);

            var paramMap = new Dictionary<string, string>();
            paramMap.Add("version", version);
            paramMap.Add("userId", userID);
            paramMap.Add("platform", "pc");

            string path = "/v1/api/pc/version";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.GET, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();
            // Only the result step is guarded: any error it raises becomes a null return. Errors
            // from sending still propagate to the caller.
            try
            {
                return BIMSessionHelper.getResult<VersionInfo>(response, path, Method.GET, paramMap);
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Logs the session out and returns the server's boolean result.
        /// </summary>
        public async Task<bool> Logout()
        {
            string path = "/v1/api/pc/user/logout";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, null);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.GET, new Dictionary<string, string>()) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<bool>(response, path, Method.GET, new Dictionary<string, string>());
        }

        /// <summary>
        /// Gets an upload token for a single file.
        /// </summary>
        public async Task<NOSFileToken> GetNOSFileToken(UploadChecksumParameter parameter)
        {
            BIMSessionHelper.assertParameter(parameter);

            // A blank parent, or one equal to the project id, is cleared to null so the file is
            // sent as a root item. This is the reverse of GetSResources, which fills an empty
            // parent with prjId.
            if (string.IsNullOrWhiteSpace(parameter.pResId) || parameter.pResId == parameter.prjId)
            {
                parameter.pResId = null;
            }
            string paramStr = JsonConvert.SerializeObject(parameter);
            if (string.IsNullOrEmpty(paramStr))
                throw new ArgumentException();

            var paramMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(paramStr);
            if (paramMap == null)
                throw new ArgumentNullException();

            string path = "/v1/api/pc/project/file/single-token";
            var request = BIMSessionHelper.createRequestLog(path, Method.POST, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.POST, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<NOSFileToken>(response, path, Method.POST, paramMap);
        }

        /// <summary>
        /// Posts file details to the upload endpoint and returns the resulting Resource; the map
        /// comes from the same JSON round-trip.
        /// </summary>
        public async Task<Resource> UpdateFile(UpdateFileParameter parameter)
        {
            BIMSessionHelper.assertParameter(parameter);

            string paramStr = JsonConvert.SerializeObject(parameter);
            if (string.IsNullOrEmpty(paramStr))
                throw new ArgumentException();

            var paramMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(paramStr);
            if (paramMap == null)
                throw new ArgumentNullException();

            string path = "/v1/api/pc/project/file/upload";
            var request = BIMSessionHelper.createRequestLog(path, Method.POST, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.POST, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<Resource>(response, path, Method.POST, paramMap);
        }

        /// <summary>
        /// Gets an upload token for a log file named by fileName.
        /// </summary>
        public async Task<NOSLogToken> GetNOSLogToken(string fileName)
        {
            BIMSessionHelper.assertParameter(fileName);

            var paramMap = new Dictionary<string, string>();
            paramMap.Add("fileName", fileName);

            string path = "/v1/api/pc/logfile/single-token";

            var request = BIMSessionHelper.createRequestLog(path, Method.POST, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.POST, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<NOSLogToken>(response, path, Method.POST, paramMap);
        }

        /// <summary>
        /// Posts log upload details and returns the server's string result.
        /// </summary>
        public async Task<string> UploadLog(UploadLogParameter parameter)
        {
            BIMSessionHelper.assertParameter(parameter);

            string paramStr = JsonConvert.SerializeObject(parameter);
            if (string.IsNullOrEmpty(paramStr))
                throw new ArgumentException();

            var paramMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(paramStr);
            if (paramMap == null)
                throw new ArgumentNullException();

            string path = "/v1/api/pc/logfile/upload";
            var request = BIMSessionHelper.createRequestLog(path, Method.POST, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.POST, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<string>(response, path, Method.POST, paramMap);
        }

        /// <summary>
        /// Posts an update for an uploaded log and returns the server's string result.
        /// </summary>
        public async Task<string> UpdateLog(UpdateLogParameter parameter)
        {
            BIMSessionHelper.assertParameter(parameter);

            string paramStr = JsonConvert.SerializeObject(parameter);
            if (string.IsNullOrEmpty(paramStr))
                throw new ArgumentException();

            var paramMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(paramStr);
            if (paramMap == null)
                throw new ArgumentNullException();

            string path = "/v1/api/pc/logfile/update";
            var request = BIMSessionHelper.createRequestLog(path, Method.POST, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.POST, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<string>(response, path, Method.POST, paramMap);
        }

        /// <summary>
        /// Returns the string result of the download endpoint for one file; both ids are required.
        /// </summary>
        public async Task<string> GetURLOfFile(string prjId, string resId)
        {
            BIMSessionHelper.assertParameter(prjId);
            BIMSessionHelper.assertParameter(resId);

            var paramMap = new Dictionary<string, string>();
            paramMap.Add("prjId", prjId);
            paramMap.Add("resId", resId);

            string path = "/v1/api/pc/project/file/download";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.GET, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<string>(response, path, Method.GET, paramMap);
        }

        /// <summary>
        /// Returns the checksum record for one file from the md5 endpoint; both ids are required.
        /// </summary>
        public async Task<FileChecksum> GetFileChecksum(string prjId, string resId)
        {
            BIMSessionHelper.assertParameter(prjId);
            BIMSessionHelper.assertParameter(resId);

            var paramMap = new Dictionary<string, string>();
            paramMap.Add("prjId", prjId);
            paramMap.Add("resId", resId);

            string path = "/v1/api/pc/project/file/md5";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.GET, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<FileChecksum>(response, path, Method.GET, paramMap);
        }

        /// <summary>
        /// Sends a resource's local modification time to the server and returns its boolean result.
        /// </summary>
        public async Task<bool> SyncResourceModifyTime(ResourceTimeParameter parameter)
        {
            BIMSessionHelper.assertParameter(parameter);

            string paramStr = JsonConvert.SerializeObject(parameter);
            if (string.IsNullOrEmpty(paramStr))
                throw new ArgumentException();

            var paramMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(paramStr);
            if (paramMap == null)
                throw new ArgumentNullException();

            string path = "/v1/api/pc/project/resource/syn-localtime";
            var request = BIMSessionHelper.createRequestLog(path, Method.POST, paramMap);
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.POST, paramMap) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<bool>(response, path, Method.POST, paramMap);
        }

        /// <summary>
        /// Sends a device heartbeat with no parameters. A null map and a trailing false are passed
        /// to both the send and the result steps; only this method and GetYXInfo pass that extra
        /// argument.
        /// </summary>
        public async Task<bool> HeartBeat()
        {
            string path = "/v1/api/pc/device/heart";
            // The log is given an empty dictionary even though the request itself carries a null
            // map.
            var request = BIMSessionHelper.createRequestLog(path, Method.POST, new Dictionary<string, string>());
            request.Write();
            var response = await BIMSessionHelper.CreateTask(path, Method.POST, null, false) as IRestResponse;

            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<bool>(response, path, Method.POST, null, false);
        }

        /// <summary>
        /// Fetches an IM token record. It uses the same null-map and trailing-false form as
        /// HeartBeat for both sending and reading the result.
        /// </summary>
        public async Task<YXInfo> GetYXInfo()
        {
            string path = "/v1/api/pc/im/get-token";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, new Dictionary<string, string>());
            request.Write();

            var response = await BIMSessionHelper.CreateTask(path, Method.GET, null, false) as IRestResponse;
            new ResponseLog(request, response).Write();

            return BIMSessionHelper.getResult<YXInfo>(response, path, Method.GET, null, false);
        }
    }
}
