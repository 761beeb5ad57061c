using System.IO;
using System.Net;

namespace CysaLiaLib.Sync.FileTransfer
{
    /// <summary>
    /// Fetches a URL into a temp file. A temp file that already holds bytes is resumed with
    /// "Range: bytes=length-"; a server that answers 200 instead sends the whole file again.
    /// </summary>
    internal class NosHttpDownloadFile : NosHttpTransfer
    {
        private readonly string url;
        private readonly string tempFile;

        public override string FileName { get { return tempFile; } }

        public NosHttpDownloadFile(string url, string tempFile)
        {
            this.url = url;
            this.tempFile = tempFile;
        }

        protected override void TransferInternal()
        {
            long existing = File.Exists(tempFile) ? new FileInfo(tempFile).Length : 0;
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            if (existing > 0)
                req.AddRange(existing);
            Begin(req);
            using (var response = (HttpWebResponse)req.GetResponse())
            {
                bool partial = response.StatusCode == HttpStatusCode.PartialContent;
                Offset = partial ? existing : 0;
                Size = response.ContentLength < 0 ? -1 : Offset + response.ContentLength;
                using (Stream body = response.GetResponseStream())
                using (var file = new FileStream(tempFile, partial ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    Copy(body, file);
                }
                if (Size < 0)
                    Size = Offset;
            }
        }
    }
}
