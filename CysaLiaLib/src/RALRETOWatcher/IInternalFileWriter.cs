/*
 * Disposable file-writing contract exposing a StreamWriter, FullName and TempFullName, plus
 * SetTime for UTC creation and last-write times.
 */
using System;
using CysaLiaLib.Connection.BIM;

namespace CysaLiaLib.RALRETOWatcher
{
    public interface IInternalFileWriter:IDisposable
    {
        System.IO.StreamWriter StreamWriter { get; }
        string FullName { get; }
        string TempFullName { get; }
        void SetTime(DateTime creationTimeUtc, DateTime lastWriteTimeUtc);
    }
}
