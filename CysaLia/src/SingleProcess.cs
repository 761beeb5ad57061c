using System;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using CysaLiaLib.Utility;

namespace CysaLia
{
    /// <summary>
    /// Finds an earlier instance of this executable and brings it to the foreground.
    /// </summary>
    public static class SingleProcess
    {
        private static MethodInvoker showMainWindow = () => 
        {
            UIComponentFactory.Instance.GetFormCollection().MainForm.ShowCurrentWindow(false);
        };
        /// <summary>
        /// Returns the first other process with the same name that runs from this executable, or
        /// null when none is found.
        /// </summary>
        public static Process RunningInstance()
        {
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);

            //Loop through the running processes in with the same name
            foreach (Process process in processes)
            {
                //Ignore the current process
                if (process.Id != current.Id)
                {
                    //Make sure that the process is running from the exe file.
                    
                    if (Assembly.GetExecutingAssembly().Location.Replace("/", @"\") == process.MainModule.FileName)
                    {
                        //Return the other process instance.
                        return process;
                    }
                }
            }

            //No other instance was found, return null.
            return null;
        }

        public static void HandleRunningInstance(Process instance)
        {
            try
            {
                // 1 is passed as the show-window command before the window is brought to the
                // foreground.
                Win32.ShowWindowAsync(instance.MainWindowHandle, 1);
                Win32.SetForegroundWindow(instance.MainWindowHandle);

                // The main form is invoked only when the handle passed in is this process, and
                // only while the form's handle exists and it is not disposed; Invoke would throw
                // otherwise.
                if (instance.Id == Process.GetCurrentProcess().Id &&
                    UIComponentFactory.Instance.GetFormCollection().MainForm.IsHandleCreated &&
                    !UIComponentFactory.Instance.GetFormCollection().MainForm.IsDisposed &&
                    !UIComponentFactory.Instance.GetFormCollection().MainForm.Disposing)
                {
                    UIComponentFactory.Instance.GetFormCollection().MainForm.Invoke(showMainWindow);
                }
                
            }
            catch (Exception ex)
            {
                Log.GetDefaultLog().Error("HandleRunningInstance Error", ex);
            }
        }
    }
}
