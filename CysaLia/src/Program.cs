using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CysaLia.Update;
using CysaLiaLib.ResourcesStatus;
using CysaLiaLib.Utility;

namespace CysaLia
{
    static class Program
    {
        /// <summary>
        /// Start sequence: one instance, version, context and app-data folders, the overlay and
        /// resource-status switches, the forms, APPStart (databases, pipes, login), then the
        /// "-open" request of the desktop icon and the update check, both posted into the loop.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Process other = SingleProcess.RunningInstance();
            if (other != null)
            {
                SingleProcess.HandleRunningInstance(other);
                return;
            }

            GlobalResources.ProductVersion = Application.ProductVersion;

            new MidContext();
            MidContext.Context.InitAppdataFolder();

            IconOverlayPipeServerManager.Instance.Enable = true;
            ResourcesStatus.Instance.Enable = true;

            FormCollection forms = UIComponentFactory.Instance.GetFormCollection();
            forms.InitializeForm();

            if (!Initializer.APPStart())
            {
                return;
            }

            // Started by the desktop icon (StartFromVirtualDiskIcon): the same action as its pipe
            // command "open folder".
            if (args.Contains("-open"))
            {
                forms.MainForm.BeginInvoke(new MethodInvoker(() =>
                {
                    if (!String.IsNullOrEmpty(GlobalResources.RootPath) && Directory.Exists(GlobalResources.RootPath))
                    {
                        Process.Start(GlobalResources.RootPath);
                    }
                    else
                    {
                        SingleProcess.HandleRunningInstance(Process.GetCurrentProcess());
                    }
                }));
            }

            forms.MainForm.BeginInvoke(new MethodInvoker(() =>
            {
                CysaLiaUpdate.updateDealer(forms.MainForm, CysaLiaUpdate.CHECKUPDATE_SILENT);
            }));

            Application.Run(forms.MainForm);
        }
    }
}
