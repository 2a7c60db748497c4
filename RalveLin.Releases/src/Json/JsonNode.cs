using System;
using System.Collections;
using System.Collections.Generic;

namespace RalveLin.Releases.Json
{
    /// <summary>
    /// A JSON value. Release ids, chunk-index names and signatures are computed over the
    /// canonical form (<see cref="ToCanonicalBytes"/>), so that form must never change.
    /// </summary>
    public abstract class JsonNode
    {
        /// <summary>True only for JSON null.</summary>
        public bool IsNull => this is JsonNull;

        /// <summary>The string, or null unless this is a string (never converts).</summary>
        public string AsString() => (this as JsonString)?.Value;

        /// <summary>The integer, or null unless this is an integer.</summary>
        public long? AsLong() => (this as JsonInteger)?.Value;

        public bool? AsBool() => (this as JsonBool)?.Value;

        public JsonObject AsObject() => this as JsonObject;

        public JsonArray AsArray() => this as JsonArray;

        /// <summary>Sorted keys, no whitespace, UTF-8 without BOM.</summary>
        public byte[] ToCanonicalBytes() => JsonWriter.Utf8.GetBytes(ToCanonicalString());

        public string ToCanonicalString() => JsonWriter.Write(this, -1);

        public static implicit operator JsonNode(string value) => value == null ? (JsonNode)JsonNull.Instance : new JsonString(value);

        public static implicit operator JsonNode(long value) => new JsonInteger(value);

        public static implicit operator JsonNode(bool value) => new JsonBool(value);
    }

    /// <summary>An object: keys are ordinal and case-sensitive; a missing key reads as C# null.</summary>
    public class JsonObject : JsonNode, IEnumerable<KeyValuePair<string, JsonNode>>
    {
        // Nothing is ever removed, so enumeration keeps insertion order (the pretty form's key order).
        internal readonly Dictionary<string, JsonNode> Items = new Dictionary<string, JsonNode>(StringComparer.Ordinal);

        public JsonNode this[string key]
        {
            get { JsonNode value; return Items.TryGetValue(key, out value) ? value : null; }
            // A C# null is stored as JSON null: null values are written, never dropped.
            set { Items[key] = value ?? JsonNull.Instance; }
        }

        public bool ContainsKey(string key) => Items.ContainsKey(key);

        public IEnumerator<KeyValuePair<string, JsonNode>> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An array; a C# null element is stored as JSON null.</summary>
    public class JsonArray : JsonNode, IEnumerable<JsonNode>
    {
        private readonly List<JsonNode> _items = new List<JsonNode>();

        public JsonArray() { }

        public JsonArray(IEnumerable<JsonNode> items)
        {
            foreach (var item in items) Add(item);
        }

        public int Count => _items.Count;

        public JsonNode this[int index] => _items[index];

        public void Add(JsonNode item) => _items.Add(item ?? JsonNull.Instance);

        public IEnumerator<JsonNode> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class JsonString : JsonNode
    {
        public JsonString(string value) { Value = value ?? throw new ArgumentNullException(nameof(value)); }

        internal string Value { get; }
    }

    public class JsonNull : JsonNode
    {
        public static readonly JsonNull Instance = new JsonNull();

        private JsonNull() { }
    }

    /// <summary>Integers only: the release format writes no fractions.</summary>
    internal sealed class JsonInteger : JsonNode
    {
        public JsonInteger(long value) { Value = value; }

        public long Value { get; }
    }

    internal sealed class JsonBool : JsonNode
    {
        public JsonBool(bool value) { Value = value; }

        public bool Value { get; }
    }
}
