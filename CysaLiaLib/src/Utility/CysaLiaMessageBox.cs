/*
 * Keeps a keyed catalogue of message texts and shows them. ShowSync formats the entry and blocks
 * on a plain Windows Forms box. ShowAsync picks the box registered for the entry's boxType, or
 * else the default box, which posts the dialog to the UI thread given to Init or otherwise runs it
 * on a pool thread. Init and RegisterSpecificMessageBox set static state that later calls read,
 * and an unknown key shows the key itself.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Utility
{
    /// <summary>
    /// One entry of the message catalogue. Texts take string.Format arguments.
    /// </summary>
    public class CysaLiaMessage
    {
        public string title;
        /// <summary>
        /// A string.Format pattern; callers must pass at least as many arguments as its highest
        /// placeholder needs, or Format throws.
        /// </summary>
        public string content;
        public string subContent;
        /// <summary>
        /// Notice kind for a specific box (the suspension box reads it as the notice type).
        /// </summary>
        public string subType;
        /// <summary>
        /// Box that shows it: "" for a plain message box, or a type registered through
        /// CysaLiaMessageBox.RegisterSpecificMessageBox.
        /// </summary>
        public string boxType;
        /// <summary>
        /// Notice leaves this unset, so a notice shown in a plain box gets the enum's default, OK.
        /// </summary>
        public MessageBoxButtons buttons;

        private static CysaLiaMessage Box(string content, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            return new CysaLiaMessage { title = "CYSALIA", content = content, subContent = "", subType = "", boxType = "", buttons = buttons };
        }

        /// <summary>
        /// A notice goes to the box registered as "suspension"; without one it falls back to a
        /// plain OK box that shows only content.
        /// </summary>
        private static CysaLiaMessage Notice(string content, string subContent)
        {
            return new CysaLiaMessage { title = "CYSALIA", content = content, subContent = subContent, subType = "1", boxType = "suspension" };
        }

        /// <summary>
        /// The catalogue: key -> message.
        /// </summary>
        public static readonly Dictionary<string, CysaLiaMessage> Catalogue = new Dictionary<string, CysaLiaMessage>
        {
            { "noSuchTool", Box("没有找到该工具，请重新安装 CYSALIA。") },
            { "duplicateRootFolderName", Box("所选位置已有同名文件夹：\n{0}\n是否将它用作 CYSALIA 云盘的根目录？", MessageBoxButtons.OKCancel) },
            { "resourceNotFound", Box("该文件或文件夹不存在，可能已被移动或删除。") },
            { "noNeedToUpdate", Box("当前已是最新版本。") },
            { "avoidCurrentVersionLowerThanFormer", Box("当前程序版本（{0}）低于本地数据的版本（{1}），请安装最新版本的 CYSALIA。") },
            { "updateDatabaseFailed", Box("本地数据升级到 {0} 版本失败，程序将退出。") },
            { "MoveToNoSync_NoPermission", Notice("没有权限，已移到“未同步文件”：{0}", "请联系项目管理员获取权限") },
            { "MoveToNoSync_IsJunk", Notice("文件未通过审核，已移到“未同步文件”：{0}", "请检查文件内容") },
            { "NoCreatPermission", Notice("没有在此文件夹新建的权限：{0}", "请联系项目管理员获取权限") },
            { "RecoverRename", Notice("没有重命名的权限，已恢复原名称：{0}", "请联系项目管理员获取权限") },
            { "RecoverFileDelete", Notice("没有删除该文件的权限，已从云端恢复：{0}", "请联系项目管理员获取权限") },
            { "RecoverFolderDelete", Notice("没有删除该文件夹的权限，已从云端恢复：{0}", "请联系项目管理员获取权限") },
            { "RecoverFileMove", Notice("没有移动该文件的权限，已移回原位置：{0}", "请联系项目管理员获取权限") },
            { "RecoverFolderMove", Notice("没有移动该文件夹的权限，已移回原位置：{0}", "请联系项目管理员获取权限") },
        };
    }

    /// <summary>
    /// Receives the answer of a message shown asynchronously.
    /// </summary>
    public class ResultReceiver
    {
        /// <summary>
        /// Set on the thread that showed the box, just before OnResult is called on that same
        /// thread.
        /// </summary>
        public CysaLiaMessageBox.BIMMesssageBoxResult Result { get; set; }
        public Action<CysaLiaMessageBox.BIMMesssageBoxResult> OnResult { get; set; }
    }

    /// <summary>
    /// Shows catalogue messages by key: modal (ShowSync) or posted to the UI thread (ShowAsync).
    /// A message of a registered box type goes to that box.
    /// </summary>
    public class CysaLiaMessageBox
    {
        /// <summary>
        /// ToResult maps OK and Yes to confirm, Retry to confirm2, and every other answer to
        /// cancel.
        /// </summary>
        public enum BIMMesssageBoxResult
        {
            confirm,
            confirm2,
            cancel
        }

        protected static NotifyIcon notifyIcon;
        /// <summary>
        /// Set by Init; while it is null or has no handle, async boxes show from a pool thread with
        /// no owner.
        /// </summary>
        protected static Control invokerControl;
        /// <summary>
        /// Locked because registration and ShowAsync may run on different threads.
        /// </summary>
        private static readonly Dictionary<string, CysaLiaMessageBox> specificBoxes = new Dictionary<string, CysaLiaMessageBox>();
        private static readonly CysaLiaMessageBox defaultBox = new CysaLiaMessageBox();

        public CysaLiaMessageBox()
        {
        }

        public static void Init(Control invoker, NotifyIcon icon)
        {
            invokerControl = invoker;
            notifyIcon = icon;
        }

        public static void RegisterSpecificMessageBox(string boxType, CysaLiaMessageBox box)
        {
            lock (specificBoxes)
            {
                // Registering a type again replaces the earlier box.
                specificBoxes[boxType] = box;
            }
        }

        /// <summary>
        /// Ignores boxType, so notice entries also show here as a plain modal box; the caller's
        /// thread blocks until the user answers.
        /// </summary>
        public static BIMMesssageBoxResult ShowSync(string key, IWin32Window owner, params object[] args)
        {
            CysaLiaMessage message = GetMessage(key);
            string text = string.Format(message.content, args);
            // With an owner, the box is modal to that window.
            DialogResult result = owner == null
                ? MessageBox.Show(text, message.title, message.buttons)
                : MessageBox.Show(owner, text, message.title, message.buttons);
            return ToResult(result);
        }

        /// <summary>
        /// The receiver is made here, so the caller gets no answer back and only the box handles
        /// it.
        /// </summary>
        public static void ShowAsync(string key, params object[] args)
        {
            CysaLiaMessage message = GetMessage(key);
            CysaLiaMessageBox box;
            lock (specificBoxes)
            {
                // An empty boxType and an unregistered one both use the default box.
                if (string.IsNullOrEmpty(message.boxType) || !specificBoxes.TryGetValue(message.boxType, out box))
                    box = defaultBox;
            }
            // Called after the lock is released, so a slow box doesn't block registration.
            box.DoShowAsync(message, new ResultReceiver(), args);
        }

        /// <summary>
        /// Plain box: shown through the UI thread when there is one, else on a worker.
        /// </summary>
        public virtual void DoShowAsync(CysaLiaMessage message, ResultReceiver resultReceiver, params object[] stringFormatParams)
        {
            Action show = () =>
            {
                // Formatting happens when the dialog runs, on whichever thread shows it.
                resultReceiver.Result = ToResult(MessageBox.Show(string.Format(message.content, stringFormatParams), message.title, message.buttons));
                if (resultReceiver.OnResult != null)
                    resultReceiver.OnResult(resultReceiver.Result);
            };
            // BeginInvoke needs the control's window handle, so until that exists the box runs on
            // a pool thread.
            if (invokerControl != null && invokerControl.IsHandleCreated)
                invokerControl.BeginInvoke(show);
            else
                Task.Run(show);
        }

        private static CysaLiaMessage GetMessage(string key)
        {
            CysaLiaMessage message;
            if (!CysaLiaMessage.Catalogue.TryGetValue(key, out message))
            {
                CysaLiaLib.Utility.Log.GetDefaultLog().WarnFormat("Message key not found: {0}", key);
                // The key becomes the text and the buttons stay at the default OK; a key
                // containing braces would be read as a format pattern.
                message = new CysaLiaMessage { title = "CYSALIA", content = key, subContent = "", subType = "", boxType = "" };
            }
            return message;
        }

        private static BIMMesssageBoxResult ToResult(DialogResult result)
        {
            switch (result)
            {
                case DialogResult.OK:
                case DialogResult.Yes:
                    return BIMMesssageBoxResult.confirm;
                case DialogResult.Retry:
                    return BIMMesssageBoxResult.confirm2;
                default:
                    return BIMMesssageBoxResult.cancel;
            }
        }
    }
}
