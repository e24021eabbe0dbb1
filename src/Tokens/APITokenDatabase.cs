/*
 * Holds API tokens in memory and loads or saves them as indented camelCase JSON, from a file or a
 * stream. FromFile remembers the path so that Save() can write back to it. NewToken adds a token
 * that is not saved until Save is called, and VerifyToken accepts a code only if it exists, has
 * not expired and is not locked.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Belveza.Security.Tokens
{
    public class APITokenDatabase
    {
        public List<APIToken> Tokens { get; set; } = new List<APIToken>();

        /// <summary>
        /// Not serialised; FromFile sets it and Save() uses it as the default target.
        /// </summary>
        [JsonIgnore]
        public string FileName { get; set; }

        private static JsonSerializerSettings getJsonSettings()
        {
            // Dates are written as fourteen digits, from year down to second, with no time zone
            // information.
            var jsonSerializerSettings = new JsonSerializerSettings
            {
                DateFormatString = "yyyyMMddHHmmss",
                Formatting = Formatting.Indented,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            return jsonSerializerSettings;
        }

        public static APITokenDatabase FromFile(string fileName)
        {
            var json = File.ReadAllText(fileName, Encoding.UTF8);
            var database = JsonConvert.DeserializeObject<APITokenDatabase>(json, getJsonSettings());
            database.FileName = fileName;
            return database;
        }


        public static APITokenDatabase FromStream(Stream stm)
        {
            // FromStream leaves FileName null, so a later Save() with no argument throws.
            // Disposing the reader also closes stm.
            using (var reader = new StreamReader(stm, Encoding.UTF8))
            {
                var json = reader.ReadToEnd();
                return JsonConvert.DeserializeObject<APITokenDatabase>(json, getJsonSettings());
            }
        }


        public APIToken GetToken(string tokenCode)
        {
            // SingleOrDefault returns null for an unknown code and throws
            // InvalidOperationException if two tokens share the same code.
            return Tokens.SingleOrDefault(i => i.Token == tokenCode);
        }

        public APIToken NewToken(DateTime? validUntil = null, string userName = null)
        {
            // A GUID with its dashes removed gives a 32-character hexadecimal code.
            var tokenCode = Guid.NewGuid().ToString().Replace("-", "");
            var token = new APIToken
            {
                Token = tokenCode,
                ValidUntil = validUntil,
                UserName = userName
            };
            Tokens.Add(token);
            return token;
        }

        public bool VerifyToken(string tokenCode)
        {
            var token = Tokens.SingleOrDefault(i => i.Token == tokenCode);
            var result = false;
            if (token != null)
            {
                // A null ValidUntil never expires. Otherwise it is compared with local
                // DateTime.Now, so a time equal to now already counts as expired.
                if (token.ValidUntil == null || token.ValidUntil.Value > DateTime.Now)
                {
                    if (!token.Locked) result = true;
                }
            }
            return result;

        }

        /// <exception cref="ArgumentNullException"></exception>
        public void Save(string fileName = null)
        {
            if (String.IsNullOrEmpty(fileName)) fileName = FileName;
            if (String.IsNullOrEmpty(fileName)) throw new ArgumentNullException("fileName parameter and FileName member are empty");
            var json = ToJson();
            File.WriteAllText(fileName, json, Encoding.UTF8);
        }

        /// <summary>
        /// Writes UTF-8 bytes without a byte-order mark at the stream's current position, and
        /// neither flushes nor closes the stream; the file overload writes with a mark.
        /// </summary>
        public void Save(Stream stm)
        {
            var json = ToJson();
            var bytes = Encoding.UTF8.GetBytes(json);
            stm.Write(bytes, 0, bytes.Length);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, getJsonSettings());
        }




    }
}
