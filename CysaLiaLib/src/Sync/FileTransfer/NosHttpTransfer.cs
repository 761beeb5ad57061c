using System;
using System.IO;
using System.Net;

namespace CysaLiaLib.Sync.FileTransfer
{
    /// <summary>
    /// What the object-store transfers share: the request under way, cancellation, progress and
    /// the copy loop. Transfer blocks; CancelTransfer aborts the request and breaks a blocked copy.
    /// </summary>
    internal abstract class NosHttpTransfer : IFileTransfer
    {
        private const int BufferSize = 64 * 1024;
        private volatile HttpWebRequest request;
        private volatile bool cancelled;

        public abstract string FileName { get; }
        public long Offset { get; protected set; }
        public long Size { get; protected set; }
        public bool IsRunning { get; private set; }

        public void Transfer()
        {
            IsRunning = true;
            try
            {
                TransferInternal();
            }
            finally
            {
                IsRunning = false;
                request = null;
            }
        }

        protected abstract void TransferInternal();

        /// <summary>
        /// Keeps the request so that CancelTransfer can abort it.
        /// </summary>
        protected void Begin(HttpWebRequest req)
        {
            request = req;
            if (cancelled)
                throw new OperationCanceledException();
        }

        /// <summary>
        /// Copies <paramref name="from"/> into <paramref name="to"/>, counting the bytes in Offset.
        /// </summary>
        protected void Copy(Stream from, Stream to)
        {
            byte[] buffer = new byte[BufferSize];
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (cancelled)
                    throw new OperationCanceledException();
                to.Write(buffer, 0, read);
                Offset += read;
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
