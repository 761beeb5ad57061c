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
    internal class NosHttpUploadFile : NosHttpTransfer
    {
        private readonly string url;
        private readonly string token;
        private readonly string filePath;

        public override string FileName { get { return filePath; } }

        public NosHttpUploadFile(string baseUrl, string objectName, string token, string filePath)
        {
            this.url = baseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(objectName);
            this.token = token;
            this.filePath = filePath;
        }

        protected override void TransferInternal()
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
                Begin(req);
                using (Stream body = req.GetRequestStream())
                {
                    Copy(file, body);
                }
                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    if ((int)response.StatusCode / 100 != 2)
                        throw new WebException("Upload failed with status " + response.StatusCode);
                }
            }
        }
    }
}
