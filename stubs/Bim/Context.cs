// Stand-in for Bim.Common.Context of the maker's platform (AppConfiguration, AllAttributes,
// ServerConfiguration): the session, user and folder settings 003 BIMSignTool sets and reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Bim.Common.Context
{
    public static class AppConfiguration
    {
        public static string CurrentToken { get; set; }
        public static string RefreshToken { get; set; }
        /// <summary>The tool's own folder; its input and output folders lie in it.</summary>
        public static string RootPath { get; set; }
        /// <summary>Sets up the folders under RootPath again; given by the program.</summary>
        public static Action DoSetDirectoriesFunction { get; set; }
        /// <summary>Files waiting to be signed.</summary>
        public static string SignInputPath => Path.Combine(RootPath, "待签文件");
        /// <summary>Signed files.</summary>
        public static string SignOutputPath => Path.Combine(RootPath, "已签文件");
        public static string ApprovalSignerExcelPath { get; set; }
        public static string ApprovalTemplatesExcelPath { get; set; }

        /// <summary>The tool's per-machine data folder (user databases, log).</summary>
        public static string GetAppDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Application.ProductName);
        }
    }

    public class AllAttributes
    {
        public static AllAttributes Instance { get; } = new AllAttributes();

        private string userId, trueName, userTel;

        public void SetLoginInfo(string currentToken, string refreshToken)
        {
            AppConfiguration.CurrentToken = currentToken;
            AppConfiguration.RefreshToken = refreshToken;
        }

        public void SetUserInfo(string userId, string trueName, string userTel)
        {
            this.userId = userId;
            this.trueName = trueName;
            this.userTel = userTel;
        }

        /// <summary>The signed-in user: the user id names the user's data folder; no mail or company is known to the client.</summary>
        public void GetUserInfo(out string manguid, out string email, out string corp)
        {
            manguid = userId;
            email = string.Empty;
            corp = string.Empty;
        }

        /// <summary>Seals of the enterprise, beside the personal signatures and practice seals.</summary>
        public string GetEnterpriseSignetDirectory()
        {
            return Path.Combine(AppConfiguration.RootPath, "配置", "企业章");
        }
    }

    public static class ServerConfiguration
    {
        public enum ServerAddressType
        {
            Development,
        }

        public class ServerAddress
        {
            public ServerAddressType IsUsed { get; set; }
            public Dictionary<ServerAddressType, string> ServerType { get; set; }
            public string URLVirtualPath { get; set; }
        }

        public static ServerAddress Address { get; } = new ServerAddress();
    }
}
