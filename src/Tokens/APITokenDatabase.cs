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

        [JsonIgnore]
        public string FileName { get; set; }

        private static JsonSerializerSettings getJsonSettings()
        {
            var jsonSerializerOptions = new JsonSerializerSettings
            {
                DateFormatString = "yyyyMMddHHmmss",
                Formatting = Formatting.Indented,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            return jsonSerializerOptions;
        }

        public static APITokenDatabase FromFile(string fileName)
        {
            var json = File.ReadAllText(fileName, Encoding.UTF8);
            var o = JsonConvert.DeserializeObject<APITokenDatabase>(json, getJsonSettings());
            o.FileName = fileName;
            return o;
        }


        public static APITokenDatabase FromStream(Stream stm)
        {
            using (var reader = new StreamReader(stm, Encoding.UTF8))
            {
                var json = reader.ReadToEnd();
                var o = JsonConvert.DeserializeObject<APITokenDatabase>(json, getJsonSettings());
                return o;
            }
        }


        public APIToken GetToken(string tokenCode)
        {
            return Tokens.SingleOrDefault(i => i.Token == tokenCode);
        }

        public APIToken NewToken(DateTime? validUntil = null, string userName = null)
        {
            var token = Guid.NewGuid().ToString().Replace("-", "");
            var i = new APIToken
            {
                Token = token,
                ValidUntil = validUntil,
                UserName = userName
            };
            Tokens.Add(i);
            return i;
        }

        public bool VerifyToken(string tokenCode)
        {
            var txt = Tokens.SingleOrDefault(i => i.Token == tokenCode);
            var result = false;
            if (txt != null)
            {
                if (txt.ValidUntil == null || txt.ValidUntil.Value > DateTime.Now)
                {
                    if (!txt.Locked) result = true;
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
