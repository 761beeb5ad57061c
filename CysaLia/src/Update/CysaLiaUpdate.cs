/*
 * Checks for a newer application version and starts the external updater. updateDealer first moves
 * a staged LiveUpdate.exe into the startup folder, then runs queryVersion on the thread pool and
 * blocks until it finishes. queryVersion sends the trimmed product version and the current user id
 * to the BIM session, writes the returned description to a temp file and builds the updater's
 * argument string. A forced update goes straight to InternalUpdate, and any other update needs the
 * user's confirmation first. InternalUpdate stops a running sync, waits a bounded time, launches
 * LiveUpdate.exe and then holds the calling thread for a minute.
 */
using Utility;
using CysaLiaLib.Connection;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Controller;
using CysaLiaLib.Utility;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace CysaLia.Update
{
    public class CysaLiaUpdate
    {
        /// <summary>
        /// In silent mode nothing is shown when no update is found, while in manual mode the user
        /// gets the "noNeedToUpdate" message.
        /// </summary>
        public const int CHECKUPDATE_SILENT = 0;
        public const int CHECKUPDATE_MANUAL = 1;

        /// <summary>
        /// The Json.NET serializer reads from a StringReader over the text, and the `as T` cast
        /// yields null rather than throwing when the result is not a T.
        /// </summary>
        public static T deserializeJsonToObject<T>(string json) where T : class
        {
            Newtonsoft.Json.JsonSerializer serial = new Newtonsoft.Json.JsonSerializer();
            System.IO.StringReader txtReader = new System.IO.StringReader(json);
            object obj = serial.Deserialize(new Newtonsoft.Json.JsonTextReader(txtReader), typeof(T));
            return obj as T;
        }

        /// <summary>
        /// Compares two dotted versions numerically, part by part, and only accepts exactly three
        /// parts. An empty new version gives false and an empty old one gives true. For example,
        /// "1.10.0" against "1.9.5" is true because 10 &gt; 9, although a plain string comparison
        /// would rank it lower.
        /// </summary>
        private static Boolean newVersionBigger(String newVersion, String oldVersion)
        {
            if (String.IsNullOrEmpty(newVersion))
            {
                return false;
            }
            else if (String.IsNullOrEmpty(oldVersion))
            {
                return true;
            }
            else
            {
                String[] newArray = newVersion.Split('.');
                String[] oldArray = oldVersion.Split('.');

                // Versions with different part counts are never ranked, so "1.2" against "1.2.0"
                // returns false.
                if (newArray.Length != oldArray.Length)
                {
                    return false;
                }
                else if (newArray.Length != 3)
                {
                    return false;
                }
                else
                {
                    int newSection1;
                    int oldSection1;

                    // A later part is only examined when every earlier part is equal, and any part
                    // that fails to parse along the way gives false.
                    if (int.TryParse(newArray[0], out newSection1)
                            && int.TryParse(oldArray[0], out oldSection1))
                    {

                        if (newSection1 > oldSection1)
                        {
                            return true;
                        }
                        else if (newSection1 == oldSection1)
                        {
                            int newSection2;
                            int oldSection2;

                            if (int.TryParse(newArray[1], out newSection2)
                                    && int.TryParse(oldArray[1], out oldSection2))
                            {

                                if (newSection2 > oldSection2)
                                {
                                    return true;
                                }
                                else if (newSection2 == oldSection2)
                                {

                                    int newSection3;
                                    int oldSection3;
                                    if (int.TryParse(newArray[2], out newSection3)
                                            && int.TryParse(oldArray[2], out oldSection3))
                                    {
                                        // Equal versions such as "1.2.3" and "1.2.3" give false,
                                        // because only a strictly greater version counts as newer.
                                        return newSection3 > oldSection3;
                                    }
                                    else
                                    {
                                        return false;
                                    }

                                }
                                else
                                {
                                    return false;
                                }

                            }
                            else
                            {
                                return false;
                            }

                        }
                        else
                        {
                            return false;
                        }

                    }
                    else
                    {
                        return false;
                    }

                }

            }

        }


        /// <summary>
        /// result is set to true only when the server returned version info, cmdParam becomes the
        /// updater's argument string, and forceUpdate lets the caller skip the confirmation dialog.
        /// </summary>
        private class HttpRequestVersion
        {
            public Boolean result = false;
            public String cmdParam = null;
            public string description = null;
            public bool forceUpdate = false;
        }

        /// <summary>
        /// The returned task yields null when an exception is caught, and an object with result
        /// false when the server sent no version info.
        /// </summary>
        private static Task<HttpRequestVersion> queryVersion()
        {
            return Task.Run<HttpRequestVersion>(() =>
            {
                HttpRequestVersion requestResult = new HttpRequestVersion();
                String appVersion = Application.ProductVersion;
                appVersion = appVersion.Substring(0, appVersion.LastIndexOf('.'));
                IBIMSession session = new BIMSession();
                VersionInfo versionInfo = null;
                try
                {
                    // An empty user id is sent when no user is set or the user has no id.
                    string userId = "";
                    if (GlobalResources.CurrentUser != null && GlobalResources.CurrentUser.user_id != null)
                    {
                        userId = GlobalResources.CurrentUser.user_id;
                    }
                    var task = session.CheckAppVersion(appVersion, userId);
                    CommonFunction.TryToStartTask(task);
                    // Waiting here blocks this pool thread until the server answer arrives, and
                    // Result then holds the info or null.
                    task.Wait();
                    versionInfo = task.Result;
                    if (versionInfo != null)
                    {
                        // The old file is deleted first because the writer below opens it in
                        // append mode and would otherwise add to the previous text.
                        string versionDesc = string.Format(@"{0}\bimupdate9527.txt", Path.GetTempPath());
                        if (File.Exists(versionDesc))
                        {
                            File.Delete(versionDesc);
                        }
                        using (StreamWriter sw = new StreamWriter(versionDesc, true, Encoding.Default))
                        {
                            sw.AutoFlush = true;
                            // The description field is itself JSON, and only its desc value is
                            // written to the file and kept for the dialog. Invalid JSON or a null
                            // result throws and ends up in the catch block.
                            var obj= deserializeJsonToObject<VersionQueryDescripe>(versionInfo.description);
                            sw.Write(obj.desc);
                            requestResult.description = obj.desc;
                        }



                        String updateUrl = versionInfo.link;
                        // Any nonzero forced value counts as a forced update.
                        requestResult.forceUpdate = versionInfo.forced == 0 ? false : true;
                        // Builds one quoted, pipe-separated argument. A link L and an executable
                        // path P give "L|1|||P|正在更新...", with two empty fields between.
                        requestResult.cmdParam = string.Format("\"{0}|1|||{1}|正在更新...\"", updateUrl, Application.ExecutablePath);
                        requestResult.result = true;
                    }
                    else
                    {
                        // result stays false, so updateDealer takes the no-update branch.
                        Log.GetDefaultLog().Warn("Cannot get Version info!!");
                    }

                    return requestResult;

                }
                catch (Exception e)
                {
                    // Network, JSON and file errors all end here and return null, which
                    // updateDealer handles the same way as "no update".
                    MidContext.Context.Log.Error("Get user information failed.", e);
                    return null;
                }

            }
                                    );
        }





        /// <summary>
        /// Runs the whole check synchronously on the caller's thread, using owner as the parent of
        /// any dialog. Silent mode is the default.
        /// </summary>
        public static void updateDealer(IWin32Window owner, int updateFlag = CHECKUPDATE_SILENT)
        {
            String liveupdatePath = Path.Combine(Application.StartupPath, "live_temp", "unzipfile", "LiveUpdate.exe");
            if (System.IO.File.Exists(liveupdatePath)) {
                FileDirectoryUtils.moveFile(liveupdatePath, Path.Combine(Application.StartupPath, "LiveUpdate.exe"), true);
            }
           
            var task = queryVersion();
            task.Wait();

            HttpRequestVersion requestResult = task.Result;

            // A failed query (null) and "no version info" lead to the same branch. In manual mode
            // the user sees noNeedToUpdate even when the query itself failed.
            if (requestResult != null && requestResult.result)
            {
                if (requestResult.forceUpdate)
                {

                    InternalUpdate(requestResult);

                }
                else
                {

                    // The dialog shows the server's description, and choosing cancel returns
                    // without updating.
                    if (FormSelect.showFormSelect(owner, "发现有新版本,确定升级程序?", requestResult.description, "确定升级", "取消") == DialogResult.OK)
                    {
                        InternalUpdate(requestResult);
                    }
                    return;
                }

            }
            else
            {

                if (updateFlag == CHECKUPDATE_MANUAL)
                {
                    CysaLiaMessageBox.ShowSync("noNeedToUpdate", owner);
                }

                return;
            }


        }
        
        /// <summary>
        /// Blocks the caller for the sync wait (up to about 31 seconds) plus another 60 seconds
        /// after the launch.
        /// </summary>
        private static void InternalUpdate(HttpRequestVersion requestResult)
        {
            CysaLiaLib.Utility.Log.GetDefaultLog().Info("Begin to UPdate CysaLia.");
            int checkSyncTime;
            if (SyncController.Instance.SyncRunning)
            {
                CysaLiaLib.Utility.Log.GetDefaultLog().Info("Is Syncing!");
                // Polls once per second after asking the sync to stop. The post-increment breaks
                // once the counter was already 30, which is after 31 sleeps, and the update then
                // goes ahead even if sync is still running.
                SyncController.Instance.StopSync();
                checkSyncTime = 0;
                while (CysaLiaLib.Controller.SyncController.Instance.SyncRunning)
                {
                    Thread.Sleep(1000);

                    if (checkSyncTime++ >= 30)
                        break;
                }
            }
          
            
            ProcessStartInfo pinfo = new ProcessStartInfo();
            pinfo.FileName = Path.Combine(Application.StartupPath, "LiveUpdate.exe");

            // When LiveUpdate.exe is absent no process starts, but the method still sleeps below.
            if (File.Exists(pinfo.FileName))
            {
                pinfo.Arguments = requestResult.cmdParam;
                Process.Start(pinfo);

            }

            // Holds the calling thread for 60 seconds after the launch attempt before returning to
            // updateDealer.
            Thread.Sleep(1000 * 60);
           
         
        }
    }
}
