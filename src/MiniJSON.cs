using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace FBC.MiniJSON
{
    /// <summary>
    /// JSON through Newtonsoft.Json: objects read as Dictionary&lt;string, object&gt;, arrays as
    /// List&lt;object&gt;, and other values as plain .NET values.
    /// </summary>
    public static class Json
    {
        public static object Deserialize(string json)
        {
            // Date-like strings stay strings, as the JSON text has them.
            return ToPlain(JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }));
        }

        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        static object ToPlain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return ((JObject)token).Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
                case JTokenType.Array:
                    return token.Select(ToPlain).ToList();
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
