using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace EvvoNia.Shelly.Core
{
    /// <summary>
    /// Kinds of Shelly components. The numeric order is the display order of a device's components.
    /// </summary>
    public enum ComponentKind
    {
        Switch,
        Light,
        Rgb,
        Rgbw,
        Cover,
        Input,
        Temperature,
        Humidity
    }

    /// <summary>
    /// Small JSON reader/writer over plain data: objects are <c>Dictionary&lt;string, object&gt;</c>,
    /// arrays <c>List&lt;object&gt;</c>, every number a double, plus strings, bools and null.
    /// </summary>
    public static class MiniJson
    {
        /// <summary>Parses JSON text into plain data; throws on malformed text.</summary>
        public static object Parse(string json)
        {
            using (JsonDocument doc = JsonDocument.Parse(json ?? string.Empty))
                return ToPlain(doc.RootElement);
        }

        private static object ToPlain(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
                    // A repeated key keeps its last value.
                    foreach (JsonProperty p in e.EnumerateObject()) o[p.Name] = ToPlain(p.Value);
                    return o;
                case JsonValueKind.Array:
                    List<object> a = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray()) a.Add(ToPlain(item));
                    return a;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }

        /// <summary>Writes plain data (dictionaries, lists, strings, numbers, bools, null) as JSON text.</summary>
        public static string Serialize(object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
                    Write(writer, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static void Write(Utf8JsonWriter w, object value)
        {
            if (value == null) w.WriteNullValue();
            else if (value is string) w.WriteStringValue((string)value);
            else if (value is bool) w.WriteBooleanValue((bool)value);
            else if (value is IDictionary<string, object>)
            {
                w.WriteStartObject();
                foreach (KeyValuePair<string, object> kv in (IDictionary<string, object>)value)
                {
                    w.WritePropertyName(kv.Key);
                    Write(w, kv.Value);
                }
                w.WriteEndObject();
            }
            else if (value is IEnumerable)
            {
                w.WriteStartArray();
                foreach (object item in (IEnumerable)value) Write(w, item);
                w.WriteEndArray();
            }
            else w.WriteNumberValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Typed reads of a parsed JSON object: the value when it has that JSON type, else null.</summary>
    public static class JsonExtensions
    {
        public static string Str(this Dictionary<string, object> o, string key)
        {
            return Get(o, key) as string;
        }

        public static double? Num(this Dictionary<string, object> o, string key)
        {
            object v = Get(o, key);
            return v is double ? (double)v : (double?)null;
        }

        public static bool? Bool(this Dictionary<string, object> o, string key)
        {
            object v = Get(o, key);
            return v is bool ? (bool)v : (bool?)null;
        }

        public static List<object> Arr(this Dictionary<string, object> o, string key)
        {
            return Get(o, key) as List<object>;
        }

        public static Dictionary<string, object> Obj(this Dictionary<string, object> o, string key)
        {
            return Get(o, key) as Dictionary<string, object>;
        }

        private static object Get(Dictionary<string, object> o, string key)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) ? v : null;
        }
    }
}
