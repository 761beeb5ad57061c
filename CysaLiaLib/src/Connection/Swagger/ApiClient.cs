using CysaLiaLib.Utility;
using RestSharp;
using System.Collections.Generic;
using System.Net;

namespace IO.Swagger.Client
{
    /// <summary>
    /// Sends one REST call to the server at basePath and returns RestSharp's IRestResponse (also
    /// for a failed connection: then StatusCode is 0). GET and HEAD carry no body.
    /// </summary>
    public class ApiClient
    {
        public RestClient RestClient { get; private set; }

        public ApiClient(string basePath)
        {
            RestClient = new RestClient(basePath);
            // The proxy of the user's settings (GlobalResources, read from the user database).
            if (GlobalResources.ProxyEnable)
            {
                RestClient.Proxy = new WebProxy(GlobalResources.ProxyAddress, GlobalResources.ProxyPort);
                if (GlobalResources.ProxyCredentialEnable)
                    RestClient.Proxy.Credentials = new NetworkCredential(GlobalResources.ProxyUser, GlobalResources.ProxyPwd);
            }
        }

        public object CallApi(string path, Method method, Dictionary<string, string> queryParams, object postBody,
            Dictionary<string, string> headerParams, Dictionary<string, string> formParams,
            Dictionary<string, FileParameter> fileParams, Dictionary<string, string> pathParams, string contentType)
        {
            var request = new RestRequest(path, method);
            foreach (var param in pathParams)
                request.AddParameter(param.Key, param.Value, ParameterType.UrlSegment);
            foreach (var param in headerParams)
                request.AddHeader(param.Key, param.Value);
            foreach (var param in queryParams)
                request.AddQueryParameter(param.Key, param.Value);
            foreach (var param in formParams)
                request.AddParameter(param.Key, param.Value);
            foreach (var param in fileParams)
                request.Files.Add(param.Value);
            if (postBody != null && method != Method.GET && method != Method.HEAD)
                request.AddParameter(contentType, postBody, ParameterType.RequestBody);
            return RestClient.Execute(request);
        }
    }
}
