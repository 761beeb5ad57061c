/*
 * A prompt for when the root folder is missing: the constructor fills the title, message and
 * button labels from localized strings and keeps the path. The left button rebuilds the folder at
 * that path, makes it the app's root, sets its folder icon, opens it and runs first-login setup in
 * that order. The right button only closes.
 */
using CysaLiaLib.Entity;
using CysaLiaLib.Utility;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace CysaLia
{
    public class FormNotFindRoot : PromptWindow
    {
        private string token;
        private string rootPath;
        private System.ComponentModel.IContainer components = null;
        log4net.ILog log = Log.GetDefaultLog();

        public delegate void IsFindRootHandle();

        public FormNotFindRoot(string rootPath, string token)
        {
            this.rootPath = rootPath;
            this.token = token;
            LeftButtonText = MidContext.GetString("Recreate");
            RightButtonText = MidContext.GetString("Cancel");
            Title = MidContext.GetString("NotFindRootTitle");
            NoticeText = MidContext.GetString("NotFindRootContent");
        }

        /// <summary>
        /// The dialog closes first. A throwing step is logged by the base handler, and the
        /// remaining steps are skipped.
        /// </summary>
        protected override void onLeftButtonClick(object sender, EventArgs e)
        {
            log.Info("Start recreate root folder.");
            Close();
            // This also succeeds when the folder exists and creates missing parents.
            Directory.CreateDirectory(rootPath);
            // The new root is recorded only after the folder exists, so a failed create leaves the
            // previous root unchanged.
            GlobalResources.RootPath = rootPath;
            IconOperation.ChangeFolderIcon(rootPath, BIMObjectType.Null);
            // Starting a folder path opens it in the shell's file browser.
            Process.Start(rootPath);
            // First-login setup runs last, once the folder and root path are both in place.
            Initializer.FirstTimeLogin(rootPath);
        }

        protected override void onRightButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
