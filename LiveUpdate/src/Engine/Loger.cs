/*
 * Appends timestamped lines to liveupdate.log in the startup folder, and to the console, through
 * one instance created by the static constructor. The file is opened on the first write, in append
 * mode with AutoFlush, and a lock keeps concurrent writers in order. Every error is swallowed,
 * including failure to open the file, so logging never throws to the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LiveUpdate.Engine
{
    public class Loger
    {
        public Loger()
        {
            mLockObject = new Object();
            mInited = false;
        }

        Boolean initLoger()
        {
            if (!mInited)
            {
                mFileName = string.Format("{0}/liveupdate.log", Application.StartupPath);//日志路径
                mSW = new StreamWriter(mFileName, true, System.Text.Encoding.Default);
                mSW.AutoFlush = true;
                mInited = true;
            }
            return mInited;
        }

        public void writeLog(String content)
        {
            try
            {
                DateTime timeLog = DateTime.Now;
                lock (mLockObject)
                {
                    if (!initLoger()) return;

                    // The local date and time are padded to 20 characters so the messages line up
                    // in a column.
                    String strTime = timeLog.ToString().PadRight(20);
                    Console.WriteLine(strTime + content);
                    mSW.WriteLine(strTime + content);
                }
            }
            catch
            {
                ;
            }
        }

        static Loger()
        {
            if (_Loger == null)
            {
                _Loger = new Loger();
            }
        }

        public static void writeLogFile(String content)
        {
            if (_Loger != null)
            {
                _Loger.writeLog(content);
            }
        }

        Object mLockObject;
        String mFileName;
        System.IO.StreamWriter mSW;
        Boolean mInited;

        static Loger _Loger;
    }

}
