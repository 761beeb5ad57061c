/*
 * Reads the shared config file into any type T with Json.NET, logging which type was requested.
 * Every T is read from the same file. Any failure, such as a missing file or malformed JSON, is
 * logged at debug level and returns default(T), which is null for reference types, so callers must
 * check the result.
 */
using System;
using System.IO;

namespace BIMConverter.Operation
{
    public class ReadConfigFile<T>
    {
        public static T ReadConfigJson()
        {
            CysaLiaLib.Utility.Log.GetDefaultLog().Debug("[Read config]: " + typeof(T));

            try
            {
                using (StreamReader reader = new StreamReader(CysaLiaLib.Utility.GlobalResources.ConfigFilePath))
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                CysaLiaLib.Utility.Log.GetDefaultLog().Debug("[Read config failed]: " + ex.Message);
                return default(T);
            }
        }
    }
}
