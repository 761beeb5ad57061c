using System;
using System.IO;
using System.Net;

namespace CysaLiaLib.Sync.FileTransfer
{
    /// <summary>
    /// Fetches a URL into a temp file. A temp file that already holds bytes is resumed with
    /// "Range: bytes=length-"; a server that answers 200 instead sends the whole file again.
    /// Transfer blocks; CancelTransfer breaks a blocked read.
    /// </summary>
    internal class NosHttpDownloadFile : IFileTransfer
    {
        private const int BufferSize = 64 * 1024;
        private readonly string url;
        private readonly string tempFile;
        private volatile HttpWebRequest request;
        private volatile bool cancelled;

        public string FileName { get { return tempFile; } }
        public long Offset { get; private set; }
        public long Size { get; private set; }
        public bool IsRunning { get; private set; }

        public NosHttpDownloadFile(string url, string tempFile)
        {
            this.url = url;
            this.tempFile = tempFile;
        }

        public void Transfer()
        {
            IsRunning = true;
            try
            {
                long existing = File.Exists(tempFile) ? new FileInfo(tempFile).Length : 0;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                if (existing > 0)
                    req.AddRange(existing);
                request = req;
                if (cancelled)
                    throw new OperationCanceledException();
                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    bool partial = response.StatusCode == HttpStatusCode.PartialContent;
                    Offset = partial ? existing : 0;
                    Size = response.ContentLength < 0 ? -1 : Offset + response.ContentLength;
                    using (Stream body = response.GetResponseStream())
                    using (var file = new FileStream(tempFile, partial ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    {
                        byte[] buffer = new byte[BufferSize];
                        int read;
                        while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (cancelled)
                                throw new OperationCanceledException();
                            file.Write(buffer, 0, read);
                            Offset += read;
                        }
                    }
                    if (Size < 0)
                        Size = Offset;
                }
            }
            finally
            {
                IsRunning = false;
                request = null;
            }
        }

        public void CancelTransfer()
        {
            cancelled = true;
            var req = request;
            if (req != null)
                req.Abort();
        }

        public void Dispose()
        {
            CancelTransfer();
        }
    }
}
