/*
 * Parses the second command-line argument, a single string of pipe-separated fields, into public
 * fields when the object is built. expressSuccess becomes true only when at least six fields are
 * present; otherwise every field keeps its default.
 */
using System;
namespace LiveUpdate.Engine
{
    public class CommandLine
    {
        public int downType;//1是http 2是ftp
        public string startProgramName;//文件名字
        public string programTitle;    //启动程序中文名称
        public bool expressSuccess = false;
        public string downAddress;
        public string ftpUser;
        public string ftpPwd;

        void init()
        {
            var argList = Environment.GetCommandLineArgs();
            //下载地址 | 下载方式 | ftp用户 | ftp密码 | 客户端执行文件名称 | 执行文件的标识
            if (argList.Length >= 2)
            {
                var arg = argList[1];
                var argArr = arg.Split(new char[]{'|'});
                if (argArr.Length >= 6)
                {
                    downAddress = argArr[0];
                    downType = 1;
                    // TryParse writes 0 on failure, so a non-numeric type is reset to 1: "x" gives
                    // 1, while "2" selects the FTP path.
                    if (!int.TryParse(argArr[1], out downType))
                    {
                        downType = 1;
                    }
                    ftpUser = argArr[2];
                    ftpPwd = argArr[3];
                    startProgramName = argArr[4];
                    programTitle = argArr[5];
                    expressSuccess = true;
                }
            }

        }
        public CommandLine()
        {
            this.init();
        }
    }
}
