/*
 * File node contract adding Length, MD5 and a long Version.
 */
using System;

namespace CysaLiaLib.Sync
{
    #region File Node Interface
    internal interface INEFSFileNode : INEFSNode
    {
        long Length { get; }
        string MD5 { get; }
        long Version { get; }
    }
    #endregion
}
