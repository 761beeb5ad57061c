/*
 * Exception carrying a file path and a disk name; DiskName can be changed later, while FilePath is
 * set only by the constructor.
 */
namespace CysaLiaLib.Utility
{
    using System;

    public class FileSizeOverFlow : Exception
    {
        public FileSizeOverFlow(string filePath, string diskName)
        {
            this.FilePath = filePath;
            this.DiskName = diskName;
        }

        public string DiskName { get; set; }

        public string FilePath { get; private set; }
    }
}
