/*
 * Reads failures: finds a disk-full IOException anywhere in an exception's inner chain, and maps a
 * BIM error's response code to a defined BIMResponseCode or Other.
 */
namespace CysaLiaLib.Common
{
    using System;
    using System.IO;
    using CysaLiaLib.Connection.BIM;

    /// <summary>
    /// 异常帮助
    /// </summary>
    public class ExceptionHelper
    {
        public static IOException GetDiskFullException(Exception ex)
        {
            if (ex == null)
                return null;
            // This is an exact type match, so IOException subclasses fall through to their inner
            // exception.
            if (typeof(IOException) == ex.GetType())
            {
                if ((ex.HResult & 0xffff) == 0x27 || (ex.HResult & 0xffff) == 0x70)//磁盘空间不足
                    return ex as IOException;
            }
            // Recursion ends when InnerException is null, which returns null.
            return GetDiskFullException(ex.InnerException);
        }

        public static BIMResponseCode HandleResponseException(BIMException ex)
        {
            BIMResponseCode code = ex.response.code;
            // An undefined numeric value falls back to Other. ex and its response must be
            // non-null.
            if (Enum.IsDefined(typeof(BIMResponseCode), code))
            {
                return code;
            }

            return BIMResponseCode.Other;
        }
    }
}
