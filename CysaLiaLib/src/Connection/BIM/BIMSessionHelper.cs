/*
 * Builds, sends and checks the HTTP calls made to the server. Each call goes through a new
 * ApiClient with a common header set. The reply must have a 2xx status and a non-empty body, and
 * is then parsed for its application code. When that code reports an expired login, checkResult
 * and getResult log the same request and resend it once, synchronously, with an Authorization
 * header carrying the stored tokens. They take new tokens from the reply's Set-Cookie header and
 * judge the retried reply instead. The device-info string is built once and cached for the
 * process, and tokens are read from and written to GlobalResources, so a renewal affects every
 * later request.
 */
using CysaLiaLib.Utility;
using IO.Swagger.Client;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace CysaLiaLib.Connection.BIM
{
    static class BIMSessionHelper
    {
        private const string jsonContentType = "application/json;charset=UTF-8";
        private static object _lockThr = new object();
        private static string _commonInfo = null;

        private static readonly Dictionary<string, string> defaultParams = new Dictionary<string, string>();
        private static readonly Dictionary<string, FileParameter> defaultFileParams = new Dictionary<string, FileParameter>();

        /// <summary>
        /// Builds a fresh dictionary on every call, so callers may add headers such as
        /// Authorization without touching other requests. The access-token is read at call time, so
        /// a token renewed by executeCookie is picked up by the next request.
        /// </summary>
        public static Dictionary<string, string> generalHeaders()
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers["device-info"] = commonInfo;
            headers["Referer"] = GlobalResources.ServerAddress;
            headers["access-token"] = GlobalResources.CurrentToken;
            headers["Accept-Encoding"] = "gzip, deflate";
            return headers;
        }

        /// <summary>
        /// Double-checked lazy init: the unlocked null test skips the lock once the string exists,
        /// and the second test inside the lock stops two threads from both building it. The result
        /// is fixed for the process, so later changes to resolution or channel do not show.
        /// </summary>
        private static string commonInfo
        {
            get
            {
                if (_commonInfo == null)
                {
                    lock (_lockThr)
                    {
                        if (_commonInfo == null)
                        {
                            // Values are joined as they are, with no URL encoding.
                            StringBuilder sb = new StringBuilder();
                            sb.Append("platform=pc");
                            sb.AppendFormat("&macAddr={0}", GlobalResources.GetMacAddress());
                            sb.AppendFormat("&os=win{0}", System.Environment.Is64BitOperatingSystem ? "64" : "32");
                            sb.AppendFormat("&osVersion={0}", System.Environment.OSVersion.Version);
                            sb.AppendFormat("&deviceModel={0}", System.Environment.Is64BitProcess ? "amd64" : "x86");
                            sb.AppendFormat("&channel={0}", GlobalResources.ChannelID);
                            Version appVersion = new Version(GlobalResources.ProductVersion);
                            sb.AppendFormat("&appVersion={0}.{1}.{2}", appVersion.Major, appVersion.Minor, appVersion.Build);
                            sb.AppendFormat("&buildNumber={0}", appVersion.Revision);
                            Version protocolVersion = GlobalResources.ProtocolVersion;
                            sb.AppendFormat("&protocolVersion={0}.{1}", protocolVersion.Major, protocolVersion.Minor);
                            Rectangle resolution = Screen.PrimaryScreen.Bounds;
                            sb.AppendFormat("&resolution={0}x{1}", resolution.Width, resolution.Height);
                            _commonInfo = sb.ToString();
                        }
                    }
                }

                return _commonInfo;
            }
        }

        /// <summary>
        /// Encodes values but not keys, e.g. {q:"a b", n:"1"} gives "q=a+b&amp;n=1", since
        /// UrlEncode turns spaces into '+'; null or empty input gives an empty string.
        /// </summary>
        private static string URLEncoding(IDictionary<string, string> parameters)
        {
            StringBuilder sParam = new StringBuilder();
            if (parameters != null && parameters.Count > 0)
            {
                foreach (KeyValuePair<string, string> kv in parameters)
                {
                    sParam.AppendFormat("{0}={1}&", kv.Key, HttpUtility.UrlEncode(kv.Value));
                }
                sParam.Remove(sParam.Length - 1, 1);
            }
            return sParam.ToString();
        }

        /// <summary>
        /// Puts the stored access and refresh tokens with type 1 into JSON and Base64-encodes its
        /// ASCII bytes, where any non-ASCII character becomes '?' before encoding.
        /// </summary>
        private static string buildAuthInfo()
        {
            AuthorizationParameter info = new AuthorizationParameter() { type = 1, tokenInfo = new AuthorizationTokenParameter()
            {
                accessToken = GlobalResources.CurrentToken,
                refreshToken = GlobalResources.RefreshToken
            }};
            string jsonString = JsonConvert.SerializeObject(info);
            var plainTextBytes = Encoding.ASCII.GetBytes(jsonString);
            return Convert.ToBase64String(plainTextBytes, 0, plainTextBytes.Length);
        }

        /// <summary>
        /// Create HTTP Request Task
        /// </summary>
        /// <param name="apiPath">API Path</param>
        /// <param name="method">HTTP Method</param>
        /// <param name="parameters">Request Parameter, will be translate to URL Parameters for GET/HEAD Method or HTTP Body for other Method</param>
        /// <returns>HTTP Response Task(IRestResponse)</returns>
        public static async Task<object> CreateTask(string apiPath, Method method, Dictionary<string, string> parameters, bool appendAuth = false)
        {
            // GET and HEAD send the parameters in the query with an empty body; other methods send
            // them as a form-encoded body with no query parameters, matching the content type
            // given to CallApi.
            Dictionary<string, string> usingParams = (method == Method.GET || method == Method.HEAD) ? parameters : new Dictionary<string, string>();
            string requestBody = (method == Method.GET || method == Method.HEAD) ? "" : URLEncoding(parameters);
            Dictionary<string, string> headerParams = generalHeaders();
            if (appendAuth)
            {
                headerParams["Authorization"] = buildAuthInfo();
            }

            // A new client on each call, so a changed ServerAddress takes effect at once.
            ApiClient apiClient = new ApiClient(GlobalResources.ServerAddress);
            // usingParams is null for a GET or HEAD without parameters; the ?? hands CallApi an
            // empty dictionary instead.
            return apiClient.CallApi(apiPath, method, usingParams ?? new Dictionary<string, string>(), System.Text.Encoding.UTF8.GetBytes(requestBody), headerParams, new Dictionary<string, string>(), new Dictionary<string, FileParameter>(), new Dictionary<string, string>(), "application/x-www-form-urlencoded");
        }

        /// <summary>
        /// Create HTTP Request Task
        /// </summary>
        /// <param name="apiPath">API Path</param>
        /// <param name="method">HTTP Method</param>
        /// <param name="parameters">Request Parameter, will be translate to URL Parameters for GET/HEAD Method or HTTP Body for other Method</param>
        /// <returns>HTTP Response (IRestResponse)</returns>
        public static object CreateSyncTask(string apiPath, Method method, Dictionary<string, string> parameters, bool appendAuth = false)
        {
            // Builds the same request as CreateTask; the login-retry paths below call this form
            // and cast its result with as.
            Dictionary<string, string> usingParams = (method == Method.GET || method == Method.HEAD) ? parameters : new Dictionary<string, string>();
            string requestBody = (method == Method.GET || method == Method.HEAD) ? "" : URLEncoding(parameters);
            Dictionary<string, string> headerParams = generalHeaders();
            if (appendAuth)
            {
                headerParams["Authorization"] = buildAuthInfo();
            }

            ApiClient apiClient = new ApiClient(GlobalResources.ServerAddress);
            return apiClient.CallApi(apiPath, method, usingParams ?? new Dictionary<string, string>(), System.Text.Encoding.UTF8.GetBytes(requestBody), headerParams, new Dictionary<string, string>(), new Dictionary<string, FileParameter>(), new Dictionary<string, string>(), "application/x-www-form-urlencoded");
        }

        /// <summary>
        /// Tags the log with the given method; for methods other than GET/HEAD the parameters are
        /// logged as a body string rather than appended to the URL. Parameter values are written
        /// unencoded and unmasked.
        /// </summary>
        public static RequestLog createRequestLog(string apiPath, Method method, Dictionary<string, string> parameters)
        {
            RequestLog reqLog;
            if (method == Method.GET || method == Method.HEAD)
            {
                var ps = RequestLog.ToStringParameter(parameters);
                reqLog = new RequestLog(GlobalResources.ServerAddress + apiPath + (string.IsNullOrEmpty(ps) ? "" : "?" + ps), method, generalHeaders());
            }
            else
            {
                reqLog = new RequestLog(GlobalResources.ServerAddress + apiPath, method, RequestLog.ToStringParameter(parameters), generalHeaders());
            }

            return reqLog;
        }

        /// <summary>
        /// Status codes are compared by hundreds: 200 and 204 pass, while 302, 404 and a status of
        /// 0 throw. A 2xx reply with an empty body throws as well.
        /// </summary>
        public static void checkHTTPResponse(IRestResponse response)
        {
            if (response == null)
            {
                throw new NullReferenceException();
            }

            if (((int)response.StatusCode) / 100 != 2)
            {
                throw new Exception("HTTP Session Failed with Status Code: " + response.StatusCode.ToString());
            }

            if (string.IsNullOrEmpty(response.Content))
            {
                throw new System.Exception("HTTP Response Content Empty");
            }
        }

        /// <summary>
        /// retryLogin limits the resend to one: the recursive call passes true, so a second
        /// expired-login code reaches the SUCCESS check and throws BIMException.
        /// </summary>
        public static void checkResult(IRestResponse response, string apiPath, Method method, Dictionary<string, string> parameters, bool retryLogin = false)
        {
            checkHTTPResponse(response);

            ResponseModel errModel = ResponseModel.Create(response.Content);
            if (errModel.code == BIMResponseCode.SYS_AUTH_LOGIN_EXPIRE && !retryLogin)
            {
                //login expire, retry
                RequestLog reqNew = createRequestLog(apiPath, method, parameters);
                reqNew.Write();

                // If the result is not an IRestResponse, the cast yields null and reading Headers
                // throws.
                IRestResponse respRetry = CreateSyncTask(apiPath, method, parameters, true) as IRestResponse;
                if (respRetry.Headers.Count > 0)
                {
                    foreach (var header in respRetry.Headers)
                    {
                        // Only the first Set-Cookie header is examined; executeCookie expects it to
                        // be a comma-joined string.
                        if (header.Name == "Set-Cookie")
                        {
                            executeCookie(header.Value as string);
                            break;
                        }
                    }
                }
                // The response entry carries reqNew's hash, so the retried request and its reply
                // pair up in the log.
                new ResponseLog(reqNew, respRetry).Write();

                checkResult(respRetry, apiPath, method, parameters, true);
                return;
            }

            if (errModel.code != BIMResponseCode.SUCCESS)
            {
                throw new BIMException(errModel);
            }
        }

        /// <summary>
        /// Same checks and single retry as checkResult, then parses the body a second time as
        /// ResponseModel&lt;T&gt; and returns its result, which stays default(T) when the JSON has
        /// none.
        /// </summary>
        public static T getResult<T>(IRestResponse response, string apiPath, Method method, Dictionary<string, string> parameters, bool retryLogin = false)
        {
            checkHTTPResponse(response);

            ResponseModel errModel = ResponseModel.Create(response.Content);
            if (errModel.code == BIMResponseCode.SYS_AUTH_LOGIN_EXPIRE && !retryLogin)
            {
                //login expire, retry
                RequestLog reqNew = createRequestLog(apiPath, method, parameters);
                reqNew.Write();

                IRestResponse respRetry = CreateSyncTask(apiPath, method, parameters, true) as IRestResponse;
                if (respRetry.Headers.Count > 0)
                {
                    foreach (var header in respRetry.Headers)
                    {
                        if (header.Name == "Set-Cookie")
                        {
                            executeCookie(header.Value as string);
                            break;
                        }
                    }
                }
                new ResponseLog(reqNew, respRetry).Write();

                return getResult<T>(respRetry, apiPath, method, parameters, true);
            }

            if (errModel.code != BIMResponseCode.SUCCESS)
            {
                throw new BIMException(errModel);
            }

            return ResponseModel<T>.Create(response.Content).result;
        }

        /// <summary>
        /// For callers that have already parsed the envelope; only the retried reply is parsed
        /// again here.
        /// </summary>
        public static T getResult<T>(IRestResponse response, ResponseModel model, string apiPath, Method method, Dictionary<string, string> parameters, bool retryLogin = false)
        {
            checkHTTPResponse(response);

            if (model.code == BIMResponseCode.SYS_AUTH_LOGIN_EXPIRE && !retryLogin)
            {
                //login expire, retry
                RequestLog reqNew = createRequestLog(apiPath, method, parameters);
                reqNew.Write();

                IRestResponse respRetry = CreateSyncTask(apiPath, method, parameters, true) as IRestResponse;
                if (respRetry.Headers.Count > 0)
                {
                    foreach (var header in respRetry.Headers)
                    {
                        if (header.Name == "Set-Cookie")
                        {
                            executeCookie(header.Value as string);
                            break;
                        }
                    }
                }
                new ResponseLog(reqNew, respRetry).Write();

                model = ResponseModel.Create(respRetry.Content);
                // After a retry, RESOURCE_NOTCHANGED returns default(T), e.g. null for a reference
                // type; on the first pass this code is not tested here and reaches the SUCCESS
                // check below.
                if (model.code == BIMResponseCode.RESOURCE_NOTCHANGED)
                {
                    return default(T);
                }
                return getResult<T>(respRetry, model, apiPath, method, parameters, true);
            }

            if (model.code != BIMResponseCode.SUCCESS)
            {
                throw new BIMException(model);
            }

            return ResponseModel<T>.Create(response.Content).result;
        }

        /// <summary>
        /// Splits the value into cookies at ',' and each cookie into parts at ';', stopping a
        /// cookie's scan at its first token match. Nothing is trimmed, so
        /// "access-token=a;Path=/,refresh-token=r" yields both tokens, while a space after the
        /// comma hides the second. A token that is not found keeps its stored value, and if neither
        /// is found the stored tokens are left as they are.
        /// </summary>
        private static void executeCookie(string str)
        {
            string accessToken = string.Empty;
            string refreshToken = string.Empty;
            bool existAccess = false;
            bool existRefresh = false;
            var cookies = str.Split(',');
            foreach (var cookie in cookies)
            {
                var items = cookie.Split(';');
                foreach (var item in items)
                {
                    // Keys are matched exactly and are case-sensitive. Only the first '=' splits,
                    // so for "access-token=abc==" pair.Last() yields "abc==".
                    var pair = item.Split(new[] { '=' }, 2);
                    if (pair.First() == "access-token")
                    {
                        accessToken = pair.Last();
                        existAccess = true;
                        break;
                    }
                    else if (pair.First() == "refresh-token")
                    {
                        refreshToken = pair.Last();
                        existRefresh = true;
                        break;
                    }
                }
            }

            if (existAccess || existRefresh)
            {
                GlobalResources.SetToken(existAccess ? accessToken : GlobalResources.CurrentToken, existRefresh ? refreshToken : GlobalResources.RefreshToken);
            }
        }

        /// <summary>
        /// Null throws ArgumentNullException and an empty string throws ArgumentException; any
        /// other value passes unless the loop below finds a missing required property.
        /// </summary>
        public static void assertParameter(object param)
        {
            if (param == null)
            {
                throw new ArgumentNullException();
            }

            if (param is string && string.IsNullOrEmpty(param as string))
            {
                throw new ArgumentException();
            }

            bool req = false;
            // Properties are checked only on classes that carry the JsonObject attribute type
            // looked up here.
            var attrs = param.GetType().GetCustomAttributes(typeof(JsonObject), true);
            if (attrs.Length > 0)
            {
                req = true;
            }

            if (req)
            {
                var props = param.GetType().GetProperties();
                foreach (var prop in props)
                {
                    var paramAttrs = prop.GetCustomAttributes(typeof(BIMParameterAttribute), true);
                    if (paramAttrs.Length > 0)
                    {
                        foreach (var attr in paramAttrs)
                        {
                            var paramAttr = attr as BIMParameterAttribute;
                            // Only null fails: an empty string in a Required property passes, and
                            // the values of Optional properties are never read.
                            if (paramAttr.type == BIMParameterType.Required && prop.GetValue(param) == null)
                            {
                                throw new Exception(string.Format("Required Property ({0}) is NULL.", prop.Name), new ArgumentNullException());
                            }
                        }
                    }
                }
            }
        }
    }
}
