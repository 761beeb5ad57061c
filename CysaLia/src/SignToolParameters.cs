/*
 * Turns a set of session values (tokens, user details, root path, parent process id, server) into
 * a DES-encrypted, Base64-encoded JSON string and reads one back. ToString serializes the whole
 * object with Json.NET and passes the text to Des. GetParameters runs Undes and then deserializes
 * the result. Both directions build their transform from the same Key and IV, so a string only
 * round-trips between code sharing those values.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CysaLia
{
    class SignToolParameters
    {
        /// <summary>
        /// Key and IV become bytes through ASCII, and DES needs exactly 8 bytes for each, so each
        /// string must stay 8 ASCII characters.
        /// </summary>
        [PasswordPropertyText]
        static string Key => "KEY_HERE";
        [PasswordPropertyText]
        static string IV => "IV__HERE";
        public string CurrentToken { get; set; }
        public string RefreshToken { get; set; }
        public string UserId { get; set; }
        public string TrueName { get; set; }
        public string UserTel { get; set; }
        public string RootPath { get; set; }
        public int ParentProcessId { get; set; }
        public string Server { get; set; }
        public override string ToString()
        {
            JsonSerializer serializer = new JsonSerializer();
            using (StringWriter strw = new StringWriter())
            {
                using (JsonWriter writer = new JsonTextWriter(strw))
                {
                    serializer.Serialize(writer, this);
                }
                return Des(strw.GetStringBuilder().ToString());
            }
        }

        static string Des(string str)
        {
            ICryptoTransform dtt = new DESCryptoServiceProvider()
            {
                Key = ASCIIEncoding.ASCII.GetBytes(Key),
                IV = ASCIIEncoding.ASCII.GetBytes(IV)
            }.CreateEncryptor();

            var vs = Encoding.UTF8.GetBytes(str);
            // The default PKCS7 padding fills the UTF-8 bytes up to a multiple of 8: for example,
            // 20 bytes become 24, and Base64 turns those into 32 characters.
            return Convert.ToBase64String(dtt.TransformFinalBlock(vs, 0, vs.Length));

        }
        static string Undes(string str)
        {
            ICryptoTransform dtt = new DESCryptoServiceProvider()
            {
                Key = ASCIIEncoding.ASCII.GetBytes(Key),
                IV = ASCIIEncoding.ASCII.GetBytes(IV)
            }.CreateDecryptor();
            // Text that is not valid Base64 throws FormatException here, and a mismatched key or
            // altered text usually fails the padding check with CryptographicException.
            var vs = Convert.FromBase64String(str);
            return Encoding.UTF8.GetString(dtt.TransformFinalBlock(vs, 0, vs.Length));
        }
        public static SignToolParameters GetParameters(string str)
        {
            var pstr = Undes(str);
            JsonSerializer serializer = new JsonSerializer();
            using (TextReader reader = new StringReader(pstr))
            {
                using (JsonTextReader jsonReader = new JsonTextReader(reader))
                {
                    // Properties absent from the JSON stay at their defaults: null for strings, 0
                    // for ParentProcessId.
                    return (SignToolParameters)serializer.Deserialize(jsonReader, typeof(SignToolParameters));
                }
            }
        }
    }
}
