using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoreLibrary
{
    public static class CommonTools
    {
        /// <summary>
        /// A version number as text, one digit a part: 107 gives "1.0.7".
        /// </summary>
        public static string StrVersion(int version)
        {
            return string.Join(".", version.ToString().ToCharArray());
        }

        /// <summary>
        /// Parses a server's JSON answer. An answer that is not a JSON object, or that carries an
        /// "error", throws with the server's own message.
        /// </summary>
        public static JObject CheckJson(string answer)
        {
            JObject json;
            try
            {
                json = JObject.Parse(answer);
            }
            catch (JsonReaderException)
            {
                throw new InvalidOperationException(answer);
            }

            if (json["error"] != null)
            {
                throw new InvalidOperationException(json["error"].ToString());
            }

            return json;
        }

        /// <summary>
        /// XOR with the key, then Base64, so the result stands on one ini line.
        /// </summary>
        public static string EncryptStringXor(string text, string key)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(Xor(text, key)));
        }

        public static string DecryptStringXor(string text, string key)
        {
            return Xor(Encoding.UTF8.GetString(Convert.FromBase64String(text)), key);
        }

        private static string Xor(string text, string key)
        {
            return new string(text.Select((c, i) => (char)(c ^ key[i % key.Length])).ToArray());
        }
    }
}
