// Replacement for MiniJSON (Calvin Rien's MiniJSON.Json): JSON text to and from plain objects.
// Deserialize gives Dictionary<string,object>, List<object>, long (integers), double (other numbers),
// bool, string or null; it answers null for text that is not JSON, as MiniJSON does.
// Serialize writes IDictionary, IList/arrays (any IEnumerable), strings, chars, bools, every integer and
// float type (invariant culture, round-trippable), enums as numbers and null; other objects as their
// ToString() text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MiniJSON
{
    public static class Json
    {
        static readonly JsonDocumentOptions Options = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
            MaxDepth = 512,
        };

        public static object Deserialize(string json)
        {
            if (json == null)
            {
                return null;
            }
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json, Options))
                {
                    return ToObject(doc.RootElement);
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        static object ToObject(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (JsonProperty p in e.EnumerateObject())
                    {
                        dict[p.Name] = ToObject(p.Value);
                    }
                    return dict;
                case JsonValueKind.Array:
                    var list = new List<object>(e.GetArrayLength());
                    foreach (JsonElement item in e.EnumerateArray())
                    {
                        list.Add(ToObject(item));
                    }
                    return list;
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Number:
                    if (e.TryGetInt64(out long l))
                    {
                        return l;
                    }
                    return e.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        public static string Serialize(object obj)
        {
            var sb = new StringBuilder();
            SerializeValue(obj, sb);
            return sb.ToString();
        }

        static void SerializeValue(object value, StringBuilder sb)
        {
            switch (value)
            {
                case null:
                    sb.Append("null");
                    break;
                case string s:
                    SerializeString(s, sb);
                    break;
                case bool b:
                    sb.Append(b ? "true" : "false");
                    break;
                case char c:
                    SerializeString(c.ToString(), sb);
                    break;
                // Enums go out as their underlying number here, while MiniJSON has no enum case
                // and writes an enum's name as a string.
                case Enum en:
                    sb.Append(Convert.ToString(Convert.ChangeType(en, Enum.GetUnderlyingType(en.GetType()), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
                    break;
                case float f:
                    SerializeDouble(f, f.ToString("R", CultureInfo.InvariantCulture), sb);
                    break;
                case double d:
                    SerializeDouble(d, d.ToString("R", CultureInfo.InvariantCulture), sb);
                    break;
                // A decimal is written with its exact digits here, while MiniJSON converts it to a
                // double first.
                case decimal m:
                    sb.Append(m.ToString(CultureInfo.InvariantCulture));
                    break;
                case sbyte or byte or short or ushort or int or uint or long or ulong:
                    sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
                case IDictionary dict:
                    SerializeObject(dict, sb);
                    break;
                // Any IEnumerable becomes an array here, a HashSet too, where MiniJSON takes only
                // IList and writes other enumerables as their ToString() text.
                case IEnumerable list:
                    SerializeArray(list, sb);
                    break;
                default:
                    SerializeString(value.ToString(), sb);
                    break;
            }
        }

        /// <summary>
        /// NaN and infinities become null here, while MiniJSON appends their "R" text, such as NaN,
        /// as it is.
        /// </summary>
        static void SerializeDouble(double d, string text, StringBuilder sb)
        {
            // JSON has no NaN or infinities.
            sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : text);
        }

        static void SerializeObject(IDictionary dict, StringBuilder sb)
        {
            bool first = true;
            sb.Append('{');
            foreach (DictionaryEntry entry in dict)
            {
                if (!first)
                {
                    sb.Append(',');
                }
                SerializeString(entry.Key.ToString(), sb);
                sb.Append(':');
                SerializeValue(entry.Value, sb);
                first = false;
            }
            sb.Append('}');
        }

        static void SerializeArray(IEnumerable list, StringBuilder sb)
        {
            bool first = true;
            sb.Append('[');
            foreach (object item in list)
            {
                if (!first)
                {
                    sb.Append(',');
                }
                SerializeValue(item, sb);
                first = false;
            }
            sb.Append(']');
        }

        static void SerializeString(string s, StringBuilder sb)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c >= 32 && c <= 126)
                        {
                            sb.Append(c);
                        }
                        else
                        {
                            sb.Append("\\u");
                            sb.Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
