/*
 * Declares event sources, file analysis results and the internal Authority flags.
 */
using CysaLiaLib.RALRETOWatcher;

using System;

namespace CysaLiaLib.Sync
{
    public enum EventSource { Local, Cloud };
    public enum FileAnalyzeResult { 暂不处理 = 0, 直接上传 = 1, 冲突 = 2, 合并 = 3, 失败 = 4 }

    #region Authority
    /// <summary>
    /// Each right is one bit, so a set of rights is an OR: Download|Upload is 0x28. A check for one
    /// right is (rights &amp; Authority.Rename) != 0.
    /// </summary>
    [Flags]
    internal enum Authority
    {
        Visible = 0x1,
        OnlinePreview = 0x2,
        AddLabel = 0x4,
        Download = 0x8,
        Share = 0x10,
        Upload = 0x20,
        CreateFolder = 0x40,
        Rename = 0x80,
        Move = 0x100,
        Copy = 0x200,
        Delete = 0x400,
        CheckRecord = 0x800,
        CheckVersion = 0x1000,
        CheckAuthority = 0x2000,
        SetAuthority = 0x4000,
        LaunchApproval = 0x8000
    }
    #endregion
}
