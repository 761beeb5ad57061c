/*
 * Downloads one remote file over HTTP or FTP to a local path and reports progress through a
 * callback. Each public method retries its inner worker up to five times, pausing one second after
 * every failed attempt. The worker creates the local file and streams the response into it. It
 * calls the callback with type 1 before reading, type 2 at most about every two seconds while
 * reading, and type 3 after the file is closed. On any exception the worker logs it, closes the
 * file and response, and returns false.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Threading;

namespace LiveUpdate.Engine
{
    public class DownUtils
    {

        //回调
        public delegate void CallBackDownEx(int infoType, long totalSizeInfo, string speedStr, long downedSize);

        //FTP下载文件
        public static bool ftpDownloadFile(string user, string pwd, string address, string localPath, CallBackDownEx dealFun)
        {
            // There are five attempts in all. A success leaves the loop at once, and a failure
            // sleeps one second even after the final attempt before false is returned.
            int tryTimes = 5;
            bool downRes = false;
            while (!downRes && tryTimes > 0)
            {
                downRes = ftpDownloadFileInner(user, pwd, address, localPath, dealFun);
                --tryTimes;
                if (!downRes)
                {
                    Thread.Sleep(1000);
                }
            }
            return downRes;
        }

        //FTP下载文件
        static bool ftpDownloadFileInner(string user, string pwd, string address, string localPath, CallBackDownEx dealFun)
        {
            FtpWebResponse response = null;
            FileStream fs = null;
            try
            {
                // FileMode.Create truncates any file already at localPath, so each retry starts
                // the local copy from empty.
                fs = new FileStream(localPath, FileMode.Create);
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri(address));
                if (!String.IsNullOrEmpty(user))
                {
                    //设置姓名和密码
                    request.Credentials = new NetworkCredential(user, pwd);
                }
                // SIZE asks the server only for the file length, and its ContentLength becomes
                // totalSize for the callbacks. That response is closed before a second request
                // performs the actual transfer.
                request.Method = "SIZE";

                response = (FtpWebResponse)request.GetResponse();

                long totalSize = response.ContentLength;

                response.Close();

                request = (FtpWebRequest)WebRequest.Create(address);
                request.Method = "RETR";
                // With Proxy cleared, the transfer request goes straight to the server rather than
                // through the default proxy.
                request.Proxy = null;
                if (!String.IsNullOrEmpty(user))
                {
                    //设置姓名和密码
                    request.Credentials = new NetworkCredential(user, pwd);
                }

                response = (FtpWebResponse)request.GetResponse();
                Stream rs = response.GetResponseStream();
		        //100K

                int BufferSize = 102400;
                byte[] buffer = new byte[BufferSize];

                int readLength = 0;
                int lCount = 0;
                int totalRead = 0;

                //1开始 2进度 3 完成
                DateTime dtTmp = DateTime.Now;
                long dtLastSize = 0;
                if (dealFun != null)
                {
                    dtTmp = DateTime.Now;
                    dtLastSize = 0;
                    dealFun(1, totalSize, String.Empty, totalRead);
                }

                // The first read happens before the loop, so totalRead already holds it. Inside
                // the loop each chunk is written, the next one is read and added, and a read of 0
                // ends the stream.
                readLength = rs.Read(buffer, 0, BufferSize);
                totalRead = readLength;
                while (readLength > 0)
                {
                    ++lCount;
                    fs.Write(buffer, 0, readLength);
                    //2秒发一次 
                    if (dealFun != null && totalSize > 0 && dtTmp.AddSeconds(2) < DateTime.Now)
                    {
                        // Progress is sent only when the size is known and more than two seconds
                        // have passed since the last report. Speed is the bytes since that report,
                        // in KB, over the elapsed seconds: 2,048,000 bytes in 2.5 s gives 2000 KB
                        // / 2.5 = 800 KB/S.
                        long difBuf = totalRead - dtLastSize;
                        //速度
                        double totalTime = (new TimeSpan(DateTime.Now.Ticks - dtTmp.Ticks)).TotalSeconds;
                        double speed = Math.Round((double)difBuf / (double)1024 / totalTime, 2);

                        String speedStr = String.Format("{0}KB/S", speed);

                        // Resetting both the timestamp and the byte mark makes each speed figure
                        // cover only the interval since the previous report.
                        dtTmp = DateTime.Now;
                        dtLastSize = totalRead;
                        dealFun(2, totalSize, speedStr, totalRead);
                    }
                    readLength = rs.Read(buffer, 0, BufferSize);
                    totalRead += readLength;
                }
                // The file is closed before the type 3 callback. That callback passes totalSize as
                // the downloaded amount rather than totalRead.
                response.Close();
                fs.Close();

                if (dealFun != null)
                {
                    dtTmp = DateTime.Now;
                    dtLastSize = totalSize;
                    dealFun(3, totalSize, String.Empty, totalSize);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Closing here releases the partial file and the connection before the retry
                // loop's next attempt recreates the file.
                if (fs != null)
                    fs.Close();
                if (response != null)
                    response.Close();
                Loger.writeLogFile("FtpDownloadFileSelf:" + ex.Message + ex.StackTrace);
                return false;
            }

        }

        //HTTP下载文件
        public static bool httpDownloadFile(string address, string localPath, CallBackDownEx dealFun)
        {
            // This uses the same five-attempt retry as the FTP path, with a one-second pause after
            // each failure.
            int tryTimes = 5;
            bool downRes = false;
            while (!downRes && tryTimes > 0)
            {
                downRes = httpDownloadFileInner(address, localPath, dealFun);
                --tryTimes;
                if (!downRes)
                {
                    Thread.Sleep(1000);
                }
            }
            return downRes;
        }

        //HTTP下载文件
        static bool httpDownloadFileInner(string address, string localPath, CallBackDownEx dealFun)
        {
            FileStream fs = null;
            HttpWebResponse response = null;
            try
            {
                fs = new FileStream(localPath, FileMode.Create);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(address));
                // Unlike FTP, one request gives both the length and the body. ContentLength is -1
                // when the server sends no length; then totalSize is not above zero and type 2
                // reports are skipped.
                response = (HttpWebResponse)request.GetResponse();
                long totalSize = response.ContentLength;

                Stream rs = response.GetResponseStream();

                //1K
                int BufferSize = 1024;
                // Reads in 1 KB chunks, against 100 KB for FTP; chunk size only changes how often
                // the two-second check runs.
                byte[] buffer = new byte[BufferSize];

                int readLength = 0;
                int lCount = 0;
                int totalRead = 0;

                //1开始 2进度 3 完成
                DateTime dtTmp = DateTime.Now;
                long dtLastSize = 0;
                if (dealFun != null)
                {
                    dtTmp = DateTime.Now;
                    dtLastSize = 0;
                    dealFun(1, totalSize, String.Empty, totalRead);
                }

                readLength = rs.Read(buffer, 0, BufferSize);
                totalRead = readLength;
                while (readLength > 0)
                {
                    ++lCount;
                    fs.Write(buffer, 0, readLength);
                    //2秒发一次 
                    if (dealFun != null && totalSize > 0 && dtTmp.AddSeconds(2) < DateTime.Now)
                    {
                        // This is the same speed computation as the FTP loop: bytes since the last
                        // report, divided by 1024 and by the seconds elapsed, rounded to two
                        // decimals.
                        long difBuf = totalRead - dtLastSize;
                        //速度
                        double totalTime = (new TimeSpan(DateTime.Now.Ticks - dtTmp.Ticks)).TotalSeconds;
                        double speed = Math.Round((double)difBuf / (double)1024 / totalTime, 2);

                        String speedStr = String.Format("{0}KB/S", speed);

                        dtTmp = DateTime.Now;
                        dtLastSize = totalRead;
                        dealFun(2, totalSize, speedStr, totalRead);
                    }
                    readLength = rs.Read(buffer, 0, BufferSize);
                    totalRead += readLength;

                }
                response.Close();
                fs.Close();

                if (dealFun != null)
                {
                    dtTmp = DateTime.Now;
                    dtLastSize = totalSize;
                    dealFun(3, totalSize, String.Empty, totalSize);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (fs != null)
                    fs.Close();
                if (response != null)
                    response.Close();
                Loger.writeLogFile("HttpDownloadFileSelf:" + ex.Message + ex.StackTrace);
                return false;
            }

        }



    }
}
