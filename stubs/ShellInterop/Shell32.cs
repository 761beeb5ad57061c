// Stand-in for the COM interop assembly Shell32 (Shell, ShellClass, Folder, FolderItems,
// FolderItem2, FolderItemVerb), used by 002 Utility/Recycle.cs. The only namespace served is 10,
// the Recycle Bin, which is this machine's desktop trash; its one verb restores the item.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using ShellInterop;

namespace Shell32
{
    public interface Shell
    {
        Folder NameSpace(object vDir);
    }

    public class ShellClass : Shell
    {
        const int RecycleBin = 10;

        public Folder NameSpace(object vDir)
        {
            // Only the int 10 is served here, and any other value throws NotSupportedException;
            // Shell32's Shell.NameSpace also accepts other special-folder numbers and folder
            // paths.
            if (!(vDir is int) || (int)vDir != RecycleBin)
                throw new NotSupportedException("shell namespace " + vDir);
            return new TrashFolder();
        }

        class TrashFolder : Folder
        {
            public FolderItems Items()
            {
                var items = new FolderItems();
                if (Directory.Exists(Trash.Files))
                    items.AddRange(Directory.GetFileSystemEntries(Trash.Files).Select(p => new FolderItem2(p)).ToArray());
                return items;
            }
        }
    }

    public interface Folder
    {
        FolderItems Items();
    }

    public class FolderItems : ArrayList
    {
    }

    public class FolderItem2
    {
        public FolderItem2(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public bool IsFolder => Directory.Exists(Path);

        public FolderItemVerbs Verbs()
        {
            return new FolderItemVerbs { new FolderItemVerb("还原(&E)", () => Trash.Restore(Path)) };
        }
    }

    public class FolderItemVerbs : ArrayList
    {
    }

    public class FolderItemVerb
    {
        private readonly Action action;

        public FolderItemVerb(string name, Action action)
        {
            Name = name;
            this.action = action;
        }

        public string Name { get; }

        public void DoIt()
        {
            action();
        }
    }
}
