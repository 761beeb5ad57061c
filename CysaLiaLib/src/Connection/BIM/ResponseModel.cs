/*
 * Parses the server's JSON envelope, which holds an application code, messages and a millisecond
 * timestamp, and wraps a failed envelope in BIMException. The plain ResponseModel reads only the
 * envelope, while ResponseModel<T> hides result with a typed property so that one more parse
 * yields the payload.
 */
using Newtonsoft.Json;
using RestSharp;
using System;

namespace CysaLiaLib.Connection.BIM
{
    [JsonObject(MemberSerialization.OptOut)]
    public class ResponseModel : IResponseModel
    {
        /// <summary>
        /// Unknown JSON members are skipped, so the plain envelope parses any reply whatever the
        /// shape of its result.
        /// </summary>
        protected static JsonSerializerSettings serializerSettings = new JsonSerializerSettings()
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
        };

        public BIMResponseCode code { get; set; }

        public string error { get; set; }

        public string msg { get; set; }

        public string debugMsg { get; set; }

        [JsonConverter(typeof(BIMModelDateConverter))]
        public DateTime ts { get; set; }

        /// <summary>
        /// Never filled by deserialization; a ResponseModel&lt;T&gt; read through a base reference
        /// shows this property, not the typed one.
        /// </summary>
        [JsonIgnore]
        public object result { get; set; }

        /// <summary>
        /// Null or empty text throws ArgumentException before any parsing.
        /// </summary>
        public static ResponseModel Create(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                throw new ArgumentException();
            }

            return JsonConvert.DeserializeObject<ResponseModel>(jsonString, serializerSettings);
        }
    }

    [JsonObject(MemberSerialization.OptOut)]
    public class ResponseModel<BIMModel> : ResponseModel
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        new public BIMModel result { get; set; }

        new public static ResponseModel<BIMModel> Create(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                throw new ArgumentException();
            }

            return JsonConvert.DeserializeObject<ResponseModel<BIMModel>>(jsonString, serializerSettings);
        }
    }

    public class BIMException : Exception
    {
        public IResponseModel response { get; protected set; }

        public bool duplicateException
        {
            get
            {
                return (response.code == BIMResponseCode.FILE_FOLDER_NAME_DUPLICATE_ERROR0
                    || response.code == BIMResponseCode.FILE_FOLDER_NAME_DUPLICATE_ERROR1);
            }
        }

        public bool antispamException
        {
            get
            {
                return (response.code == BIMResponseCode.ANTISPAM_FILE_ERROR
                    || response.code == BIMResponseCode.ANTISPAM_FILE_UPLOAD_ERROR
                    || response.code == BIMResponseCode.ANTISPAM_TEXT_INPUT_ERROR);
            }
        }

        public BIMResponseCode ResponseCode { get; protected set; }

        /// <summary>
        /// The exception message is the envelope's msg; response and ResponseCode keep the model
        /// and its code for callers, e.g. duplicateException is true for either folder-name
        /// duplicate code.
        /// </summary>
        public BIMException(IResponseModel model) : base(model.msg)
        {
            response = model;
            ResponseCode = model.code;
        }
    }
}
