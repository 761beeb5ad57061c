// Stand-in for the COM interop assembly IWshRuntimeLibrary (WshShell, IWshShortcut), used by
// 001 Initializer.cs to put a shortcut into the user's Links folder. Windows .lnk files have no
// reader here: Save writes the shortcut as a plain text file at its path, holding the target
// and working directory; like the original it fails when the folder does not exist.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string FullName { get; }
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut { FullName = pathLink };
        }

        class Shortcut : IWshShortcut
        {
            public string FullName { get; set; }
            public string TargetPath { get; set; }
            public string WorkingDirectory { get; set; }

            public void Save()
            {
                File.WriteAllLines(FullName, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory });
            }
        }
    }
}
