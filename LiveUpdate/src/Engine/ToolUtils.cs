/*
 * Hashes strings with MD5 and registers a per-user shell folder that shows under the computer view
 * and opens the install directory. AddVirtualDiskIcon first writes a new CLSID key under
 * HKEY_CLASSES_ROOT. It then deletes earlier NameSpace entries that carry the marker value,
 * together with their CLSID keys. Finally it adds a NameSpace entry named by the new CLSID, so
 * repeated calls leave one marked entry.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Security.Principal;

namespace LiveUpdate.Engine
{
    public class ToolUtils
    {
        /// <summary>
        /// Marker stored as the default value of each NameSpace entry this class creates; the
        /// cleanup loop recognises earlier entries only by this exact, case-sensitive value.
        /// </summary>
        private const string virtualDiskIconKeyValue = "CysaLia";

        public static string md5Hash(string strCode)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            // Encoding.Default depends on the runtime and system code page, so a non-ASCII input
            // can hash differently on another machine. A null input throws from GetBytes.
            byte[] s = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(strCode));
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // X2 gives two uppercase hex digits per byte, so the 16-byte digest always becomes
                // a 32-character string.
                builder.Append(s[i].ToString("X2"));
            }
            return builder.ToString();
        }

        public static void AddVirtualDiskIcon(string installPath)
        {
            // Opened writable, so this needs rights to write HKEY_CLASSES_ROOT. The same handle is
            // reused later to delete old CLSID trees.
            RegistryKey regIcon= Registry.ClassesRoot.OpenSubKey("CLSID",true);
            // The doubled braces are literal, so the key name is the GUID wrapped in single
            // braces. A new GUID per call means every call creates a distinct CLSID.
            string ID = string.Format("{{{0}}}", Guid.NewGuid());
            RegistryKey regKey = regIcon.CreateSubKey(ID);
            regKey.SetValue("", "CYSALIA云盘", RegistryValueKind.String);
            regKey.SetValue("LocalizedString", "CYSALIA云盘", RegistryValueKind.String);
            regKey.SetValue("InfoTip", "", RegistryValueKind.String);
            regKey.SetValue("TileInfo", "prop:System.ItemAuthors", RegistryValueKind.String);
            regKey.SetValue("System.ItemAuthors", "", RegistryValueKind.String);

            //设置默认图标
            RegistryKey iconReg = regKey.CreateSubKey("DefaultIcon");
            // ExpandString lets environment variables in installPath expand when the icon path is
            // read.
            iconReg.SetValue("", Path.Combine(installPath, "virtualDisk.ico"), RegistryValueKind.ExpandString);

            //设定内定处理程序
            RegistryKey inprocReg = regKey.CreateSubKey("InProcServer32");
            inprocReg.SetValue("", @"%SystemRoot%\system32\shdocvw.dll", RegistryValueKind.ExpandString);
            inprocReg.SetValue("ThreadingModel", "Apartment", RegistryValueKind.String);

            //设定浏览文件夹的方法
            RegistryKey instanceReg = regKey.CreateSubKey("Instance");
            instanceReg.SetValue("CLSID", "{0AFACED1-E828-11D1-9187-B532F1E9575D}", RegistryValueKind.String);

            RegistryKey bagReg = instanceReg.CreateSubKey("InitPropertyBag");
            // The folder's target is the install directory itself, so browsing the icon shows that
            // directory.
            bagReg.SetValue("Target", installPath, RegistryValueKind.String);

            RegistryKey shellReg = regKey.CreateSubKey("Shell");
            RegistryKey openReg = shellReg.CreateSubKey("Open");
            RegistryKey cmdReg = openReg.CreateSubKey("Command");
            // The path is quoted so spaces in installPath don't split the command line.
            cmdReg.SetValue("", string.Format("\"{0}\"", Path.Combine(installPath, "StartFromVirtualDiskIcon.exe")), RegistryValueKind.String);

            RegistryKey folderSet = regKey.CreateSubKey("ShellFolder");
            folderSet.SetValue("Attributes", unchecked((int)0x48800108), RegistryValueKind.DWord);
            folderSet.SetValue("WantsFORPARSING", "", RegistryValueKind.String);
            folderSet.SetValue("QueryForOverlay", "", RegistryValueKind.String);
            folderSet.SetValue("PinToNameSpaceTree", "", RegistryValueKind.String);

            // This is null when the NameSpace key does not yet exist; the cleanup is then skipped
            // and the key is created below.
            RegistryKey namespaceReg = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MyComputer\\NameSpace", true);
            if (namespaceReg != null)
            {
                string[] names = namespaceReg.GetSubKeyNames();
                for (int i = 0; i < names.Length; i++)
                {
                    RegistryKey subKey= namespaceReg.OpenSubKey(names[i]);
                    if(subKey!=null)
                    {
                        object defaultValue = subKey.GetValue("");
                        if(defaultValue!=null)
                        {
                            string valueStr = defaultValue as string;
                            // Only entries marked with virtualDiskIconKeyValue are removed, with
                            // their CLSID keys. This runs before the new entry is added, so the
                            // new entry is never deleted.
                            if(valueStr!=null && valueStr == virtualDiskIconKeyValue)
                            {
                                namespaceReg.DeleteSubKey(names[i]);
                                // Passing false means a CLSID key that is already gone does not
                                // throw.
                                regIcon.DeleteSubKeyTree(names[i], false);
                            }
                        }
                    }
                }
            }

            //添加注册表图标信息
            RegistryKey mycomputerReg = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer", true);
            {

                //打开或创建MyComputer这个键值
                RegistryKey myComputerKey = null;
                // Ensures the MyComputer key exists and is writable before NameSpace is opened or
                // created beneath it.
                if (!mycomputerReg.GetSubKeyNames().Contains("MyComputer"))
                {
                    myComputerKey = mycomputerReg.CreateSubKey("MyComputer");
                }
                else
                {
                    myComputerKey = mycomputerReg.OpenSubKey("MyComputer", true);
                }

                //打开或创建NameSpace键值
                namespaceReg = null;
                if (!myComputerKey.GetSubKeyNames().Contains("NameSpace"))
                {
                    namespaceReg = myComputerKey.CreateSubKey("NameSpace");
                }
                else
                {
                    namespaceReg = myComputerKey.OpenSubKey("NameSpace", true);
                }

                //添加额外项
                RegistryKey exReg = namespaceReg.CreateSubKey(ID);
                exReg.SetValue("", virtualDiskIconKeyValue, RegistryValueKind.String);
            }
        }
    }
}
