namespace CysaLiaLib.Utility.NativeMethods
{
    /// <summary>
    /// Flags of shell32 SHGetSetFolderCustomSettings.
    /// </summary>
    public static class SHFOLDERCUSTOMSETTINGS
    {
        public const uint FCSM_ICONFILE = 0x10;
        public const uint FCS_FORCEWRITE = 0x2;
    }
}
