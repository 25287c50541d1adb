/*
 * Reads a JSON property into a case-insensitive string-keyed dictionary, accepting a normal
 * object, an array or null, and writes the dictionary back as a JSON object; GetVersionsResponse
 * uses it for VersionGroups.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SessionManager
{
    /// Dictionary vagy üres tömb -> Dictionary. Ha tömböt kapunk (pl. []), Dictionary-t adunk vissza.
    public class DictOrEmptyArrayConverter<TValue> : JsonConverter<Dictionary<string, TValue>>
    {
        public override Dictionary<string, TValue> ReadJson(
            JsonReader reader, Type objectType, Dictionary<string, TValue> existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            // Any array, not only an empty one, yields an empty dictionary; its items are read and
            // discarded.
            if (reader.TokenType == JsonToken.StartArray)
            {
                // pl. []
                JArray.Load(reader); // fogyasztás
                return new Dictionary<string, TValue>(StringComparer.OrdinalIgnoreCase);
            }

            if (reader.TokenType == JsonToken.Null)
            {
                return new Dictionary<string, TValue>(StringComparer.OrdinalIgnoreCase);
            }

            // normál objektum
            var obj = JObject.Load(reader);
            var dict = new Dictionary<string, TValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in obj.Properties())
            {
                // Keys that differ only in case collide here, and the later one wins.
                dict[prop.Name] = prop.Value.ToObject<TValue>(serializer);
            }
            return dict;
        }

        public override void WriteJson(JsonWriter writer, Dictionary<string, TValue> value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            if (value != null)
            {
                foreach (var kv in value)
                {
                    writer.WritePropertyName(kv.Key);
                    serializer.Serialize(writer, kv.Value);
                }
            }
            writer.WriteEndObject();
        }
    }
}
