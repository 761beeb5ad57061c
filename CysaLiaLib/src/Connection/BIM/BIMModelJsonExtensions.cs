/*
 * Defines reflection attributes and helpers that decide which model properties are present at a
 * given detail level. It also supplies Json.NET converters that map DateTime and tick values to
 * integer offsets from the Unix epoch, plus plain upload-token and log-record models. Exist reads
 * a class-level BIMModelAttribute first. When that attribute allows per-property levels, or is
 * absent, Exist tests the property's BIMPropertyAttribute mask against the bit of the model's
 * Level. The date converters are attached to single properties with JsonConverter.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using CysaLiaLib.Connection.BIM;
using Newtonsoft.Json.Linq;

namespace CysaLiaLib.Connection.BIM
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BIMModelAttribute : System.Attribute
    {
        /// <summary>
        /// When false, which is the default, Exist treats every property of the model as present
        /// only at the Full level; when true, each property's own mask decides.
        /// </summary>
        public bool hasLevel { get; set; }

        public BIMModelAttribute()
        {
            hasLevel = false;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Property)]
    public class BIMPropertyAttribute : System.Attribute
    {
        /// <summary>
        /// Bit mask of the levels at which the property exists; ExistProperty tests bit (1 &lt;&lt;
        /// Level) of it.
        /// </summary>
        public BIMModelLevelMask level { get; set; }

        public BIMPropertyAttribute()
        {
            level = BIMModelLevelMask.Full;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Property)]
    public class BIMParameterAttribute : System.Attribute
    {
        /// <summary>
        /// Read by BIMSessionHelper.assertParameter, which rejects a null value only when the type
        /// is Required.
        /// </summary>
        public BIMParameterType type { get; set; }

        public BIMParameterAttribute()
        {
            type = BIMParameterType.Optional;
        }
    }

    /// <summary>
    /// Maps a DateTime to whole milliseconds since the Unix epoch and back. The value's Kind is not
    /// read, and ReadJson returns a DateTime of Unspecified kind.
    /// </summary>
    public class BIMModelDateConverter : JsonConverter
    {
        private static long dt_1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                return;
            }

            if (!(value is DateTime))
            {
                throw new ArgumentException();
            }

            // Ticks are 100 ns, so the difference divided by 10000 is milliseconds, truncated;
            // e.g. 1.5 s after the epoch is 15,000,000 ticks, written as 1500.
            long ticks_1970 = (((DateTime)value).Ticks - dt_1970) / 10000;
            writer.WriteValue(ticks_1970);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only an integer token is accepted; a JSON string or null token throws
            // ArgumentException.
            if (reader.TokenType != JsonToken.Integer)
            {
                throw new ArgumentException();
            }

            // Load this token into a JToken
            JToken.Load(reader);

            if (reader.Value == null)
            {
                throw new ArgumentNullException();
            }

            long ticks_1970 = (long)reader.Value;

            // Inverse of WriteJson: 1500 becomes the epoch plus 15,000,000 ticks.
            return new DateTime(dt_1970 + ticks_1970 * 10000);
        }

        public override bool CanConvert(Type objectType)
        {
            return true;
        }
    }

    /// <summary>
    /// Same epoch offset, but the value is a raw tick count held in a long and is not scaled: a
    /// value of epoch ticks plus 5 is written as 5 and read back as epoch ticks plus 5.
    /// </summary>
    public class BIMNanoDateConverter : JsonConverter
    {
        private static long dt_1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                return;
            }

            if (!(value is long))
            {
                throw new ArgumentException();
            }

            long ticks_1970 = (long)value - dt_1970;
            writer.WriteValue(ticks_1970);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType != JsonToken.Integer)
            {
                throw new ArgumentException();
            }

            // Load this token into a JToken
            JToken.Load(reader);

            if (reader.Value == null)
            {
                throw new ArgumentNullException();
            }

            long ticks_1970 = (long)reader.Value;

            return dt_1970 + ticks_1970;
        }

        public override bool CanConvert(Type objectType)
        {
            return true;
        }
    }

    public static class ModelExtensions
    {
        /// <summary>
        /// Unspecified kind, but its Ticks equal the UTC constant in the converters, so ToLong
        /// yields the same milliseconds that BIMModelDateConverter writes.
        /// </summary>
        private static long dt_1970 = new DateTime(1970, 1, 1).Ticks;

        public static long ToLong(this DateTime dt)
        {
            return (dt.Ticks - dt_1970) / 10000;
        }

        /// <summary>
        /// The first BIMPropertyAttribute found decides; a property without one exists only at the
        /// Full level.
        /// </summary>
        private static bool ExistProperty(IBIMModelLevel obj, PropertyInfo property)
        {
            object[] attributes = property.GetCustomAttributes(typeof(BIMPropertyAttribute), true);
            if (attributes != null && attributes.Length > 0)
            {
                foreach (object attr in attributes)
                {
                    BIMPropertyAttribute levelAttribute = attr as BIMPropertyAttribute;
                    if (levelAttribute != null)
                    {
                        // True when the mask has the bit of the model's level set, e.g. Short
                        // (mask 2) in ShortUpper (3).
                        return ((int)levelAttribute.level & (1 << (int)obj.Level)) != 0;
                    }
                }
            }
            
            return obj.Level == BIMModelLevel.Full;
        }

        /// <summary>
        /// A null model has no properties. A model class whose attribute has hasLevel false answers
        /// for all of its properties at once; with hasLevel true, or with no model attribute, the
        /// property's own mask decides.
        /// </summary>
        public static bool Exist(this IBIMModelLevel obj, PropertyInfo property)
        {
            if (obj == null)
            {
                return false;
            }

            // Check Model
            object[] attributes = obj.GetType().GetCustomAttributes(typeof(BIMModelAttribute), true);
            if (attributes != null && attributes.Length > 0)
            {
                foreach (object attr in attributes)
                {
                    BIMModelAttribute levelAttribute = attr as BIMModelAttribute;
                    if (levelAttribute != null)
                    {
                        if (levelAttribute.hasLevel)
                        {
                            break;
                        }

                        return obj.Level == BIMModelLevel.Full;
                    }
                }
            }

            return ExistProperty(obj, property);
        }

        /// <summary>
        /// Unlike the PropertyInfo overload, this one returns false for a model class without
        /// BIMModelAttribute, and also for a name that matches no public property; names are
        /// compared exactly and case-sensitively.
        /// </summary>
        public static bool Exist(this IBIMModelLevel obj, string propertyName)
        {
            if (obj == null)
            {
                return false;
            }

            // Check Model
            object[] attributes = obj.GetType().GetCustomAttributes(typeof(BIMModelAttribute), true);
            if (attributes != null && attributes.Length > 0)
            {
                foreach (object attr in attributes)
                {
                    BIMModelAttribute levelAttribute = attr as BIMModelAttribute;
                    if (levelAttribute != null)
                    {
                        if (levelAttribute.hasLevel)
                        {
                            break;
                        }

                        return obj.Level == BIMModelLevel.Full;
                    }
                }

                PropertyInfo[] properties = obj.GetType().GetProperties();
                foreach(PropertyInfo property in properties)
                {
                    if (property.Name == propertyName)
                    {
                        return ExistProperty(obj, property);
                    }
                }
            }

            return false;
        }
    }

    /// <summary>
    /// OptOut: every public property is serialized under its own name unless it is marked
    /// JsonIgnore.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class NOSFileToken : INOSToken
    {
        public string Object { get; set; }

        public string token { get; set; }

        public string resId { get; set; }

        public string versionId { get; set; }

        public string rename { get; set; }

        public string resName { get; set; }

        public string directUpload { get; set; }

        /// <summary>
        /// 文件 md5
        /// </summary>
        public string md5 { get; set; }
    }

    [JsonObject(MemberSerialization.OptOut)]
    public class NOSLogToken : INOSToken
    {
        public string Object { get; set; }

        public string bucketName { get; set; }

        public string token { get; set; }
    }

    [JsonObject(MemberSerialization.OptOut)]
    public class NOSLog
    {
        /// <summary>
		/// 上传文件的路径
		/// </summary>
		public string trueName { get; set; }

        /// <summary>
        /// app 版本
        /// </summary>
        public string appVersion { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        public string fileName { get; set; }

		/// <summary>
		/// crashTs, modifyTs and createTs are sent as milliseconds since the epoch through
		/// BIMModelDateConverter.
		/// </summary>
		[JsonConverter(typeof(BIMModelDateConverter))]
        public DateTime crashTs { get; set; }

        /// <summary>
        /// 终端操作系统
        /// </summary>
        public string operateSystem { get; set; }

        /// <summary>
        /// netServer 接口下载的url，不用此属性
        /// </summary>
        public string downloadUrl { get; set; }

        /// <summary>
        /// 云 bucket
        /// </summary>
        public string nosBucket { get; set; }
        
        public string id { get; set; }

        /// <summary>
        /// 云存储地址
        /// </summary>
        public string nosName { get; set; }

        public string userId { get; set; }

        [JsonConverter(typeof(BIMModelDateConverter))]
        public DateTime modifyTs { get; set; }

        [JsonConverter(typeof(BIMModelDateConverter))]
        public DateTime createTs { get; set; }
    }
}
