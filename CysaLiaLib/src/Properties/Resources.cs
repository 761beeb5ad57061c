using System.Globalization;
using System.Resources;

namespace CysaLiaLib.Properties
{
    /// <summary>
    /// Strings of Properties/Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager resourceManager = new ResourceManager("CysaLiaLib.Properties.Resources", typeof(Resources).Assembly);

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// Text of the tip file in the no-sync folder.
        /// </summary>
        internal static string NoSyncTip
        {
            get { return resourceManager.GetString("NoSyncTip", Culture); }
        }
    }
}
