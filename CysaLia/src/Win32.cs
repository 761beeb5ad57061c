using System;
using System.Runtime.InteropServices;

namespace CysaLia
{
    /// <summary>
    /// user32 calls that raise another instance's window.
    /// </summary>
    public static class Win32
    {
        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
