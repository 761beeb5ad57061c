using CysaLiaLib.Connection.BIM;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CysaLiaLib.Connection
{
    /// <summary>
    /// Requests the server makes for web pages: a page address that carries the login state.
    /// </summary>
    public class SwaggerRequestHelper
    {
        public enum WebURLAutoLoginType
        {
            home,
            userBase
        }

        /// <summary>
        /// Null when the server gives no address; the caller then opens the plain page.
        /// </summary>
        public async Task<ResponseModel<string>> GetWebURLAutoLogin(WebURLAutoLoginType type)
        {
            var paramMap = new Dictionary<string, string>();
            paramMap.Add("type", type.ToString());
            string path = "/v1/api/pc/login/web-url";
            var request = BIMSessionHelper.createRequestLog(path, Method.GET, paramMap);
            request.Write();
            try
            {
                var response = await BIMSessionHelper.CreateTask(path, Method.GET, paramMap) as IRestResponse;
                new ResponseLog(request, response).Write();
                string url = BIMSessionHelper.getResult<string>(response, path, Method.GET, paramMap);
                if (string.IsNullOrEmpty(url))
                    return null;
                return new ResponseModel<string>() { code = BIMResponseCode.SUCCESS, result = url };
            }
            catch (Exception ex)
            {
                CysaLiaLib.Utility.Log.GetDefaultLog().Error("Get web url with login failed.", ex);
                return null;
            }
        }
    }
}
