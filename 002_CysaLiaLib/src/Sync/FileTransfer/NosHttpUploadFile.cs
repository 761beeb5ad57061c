using System;
using System.IO;
using System.Net;

namespace CysaLiaLib.Sync.FileTransfer
{
    /// <summary>
    /// Sends one file to the object store: POST {baseUrl}/{objectName} with the object's token in
    /// the x-nos-token header and the whole file as the body. Transfer blocks and throws when the
    /// store does not answer 2xx.
    /// </summary>
    internal class NosHttpUploadFile : IFileTransfer
    {
        private const int BufferSize = 64 * 1024;
        private readonly string url;
        private readonly string token;
        private readonly string filePath;
        private volatile HttpWebRequest request;
        private volatile bool cancelled;

        public string FileName { get { return filePath; } }
        public long Offset { get; private set; }
        public long Size { get; private set; }
        public bool IsRunning { get; private set; }

        public NosHttpUploadFile(string baseUrl, string objectName, string token, string filePath)
        {
            this.url = baseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(objectName);
            this.token = token;
            this.filePath = filePath;
        }

        public void Transfer()
        {
            IsRunning = true;
            try
            {
                using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    Size = file.Length;
                    Offset = 0;
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/octet-stream";
                    req.Headers["x-nos-token"] = token;
                    req.ContentLength = Size;
                    req.AllowWriteStreamBuffering = false;
                    request = req;
                    if (cancelled)
                        throw new OperationCanceledException();
                    using (Stream body = req.GetRequestStream())
                    {
                        byte[] buffer = new byte[BufferSize];
                        int read;
                        while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (cancelled)
                                throw new OperationCanceledException();
                            body.Write(buffer, 0, read);
                            Offset += read;
                        }
                    }
                    using (var response = (HttpWebResponse)req.GetResponse())
                    {
                        if ((int)response.StatusCode / 100 != 2)
                            throw new WebException("Upload failed with status " + response.StatusCode);
                    }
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
