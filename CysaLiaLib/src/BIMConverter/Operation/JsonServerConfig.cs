/*
 * Defines the data shape of a server settings JSON object. It holds one address string per
 * environment, a string naming the environment in use, and a virtual path. Json.NET can fill these
 * public fields by matching JSON keys to field names.
 */
namespace BIMConverter.Operation
{
    public class JsonServerConfig
    {
        /// <summary>
        /// 服务器地址
        /// </summary>
        public JsonServerAddress ServerAddress;

        /// <summary>
        /// 服务器地址
        /// </summary>
        public class JsonServerAddress
        {
            /// <summary>
            /// 服务器环境类型
            /// </summary>
            public JsonServerType ServerType;
            /// <summary>
            /// 当前被使用的服务器环境类型
            /// </summary>
            public string IsUsed;

            public string URLVirtualPath;

        }

        /// <summary>
        /// 具体服务器环境类型信息
        /// </summary>
        public class JsonServerType
        {
            public string prod;

            public string dev;

            public string test;

            //预发布环境
            public string pre;

            public string erting;
            public string myTest;
        }
    }
}
