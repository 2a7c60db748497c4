using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using R = RalveLin.Releases.Json;

namespace Ralvelin.Updater.Core.Json
{
    /// <summary>
    /// The updater's untyped JSON (state, journals, news, HTTP bodies) over the release format's
    /// strict parser and writers, so there is one JSON reader in the product.
    /// </summary>
    public static class Json
    {
        /// <summary>Throws FormatException on malformed text or when the root is not an object.</summary>
        public static JsonObject ParseObject(string text)
        {
            if (text == null) throw new FormatException("JSON: no text");
            return FromNode(R.JsonParser.Parse(Encoding.UTF8.GetBytes(text))) as JsonObject
                ?? throw new FormatException("JSON: the root is not an object");
        }

        /// <summary>Compact (sorted keys) unless <paramref name="pretty"/>; <paramref name="forSigning"/> always gives the canonical form.</summary>
        public static string Write(JsonObject value, bool pretty = false, bool forSigning = false)
        {
            var node = ToNode(value);
            return pretty && !forSigning ? Encoding.UTF8.GetString(R.JsonWriter.ToPrettyBytes(node)) : node.ToCanonicalString();
        }

        private static object FromNode(R.JsonNode node)
        {
            if (node.AsObject() is R.JsonObject o)
            {
                var result = new JsonObject();
                foreach (var kv in o) result[kv.Key] = FromNode(kv.Value);
                return result;
            }
            if (node.AsArray() is R.JsonArray a) return a.Select(FromNode).ToList();
            if (node.AsString() is string s) return s;
            if (node.AsLong() is long n) return n;
            if (node.AsBool() is bool b) return b;
            return null;
        }

        private static R.JsonNode ToNode(object value)
        {
            switch (value)
            {
                case null: return R.JsonNull.Instance;
                case string s: return s;
                case long n: return n;
                case int n: return n;
                case bool b: return b;
                case JsonObject o:
                    var obj = new R.JsonObject();
                    foreach (var kv in o) obj[kv.Key] = ToNode(kv.Value);
                    return obj;
                case IEnumerable<object> list: return new R.JsonArray(list.Select(ToNode));
                default: throw new ArgumentException("JSON: cannot write a " + value.GetType().Name);
            }
        }
    }

    /// <summary>A JSON object: string, long, bool, JsonObject, List&lt;object&gt; or null values by case-sensitive key.</summary>
    public class JsonObject : Dictionary<string, object>
    {
        public JsonObject() : base(StringComparer.Ordinal) { }

        /// <summary>The string, or null when the value is missing or not a string.</summary>
        public string Str(string key) => TryGetValue(key, out var v) ? v as string : null;

        public long Long(string key, long def = 0) => TryGetValue(key, out var v) && v is long n ? n : def;

        public bool Bool(string key, bool def = false) => TryGetValue(key, out var v) && v is bool b ? b : def;

        public JsonObject Obj(string key) => TryGetValue(key, out var v) ? v as JsonObject : null;

        /// <summary>The object elements of an array; empty, never null, when the key is missing.</summary>
        public IEnumerable<JsonObject> Objs(string key)
            => (TryGetValue(key, out var v) ? v as List<object> : null)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
    }
}
