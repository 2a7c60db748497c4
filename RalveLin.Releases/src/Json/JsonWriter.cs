using System.Globalization;
using System.Linq;
using System.Text;

namespace RalveLin.Releases.Json
{
    /// <summary>
    /// Writes the canonical form (keys sorted ordinally, no whitespace, integers as plain
    /// decimals, strings escaped only where JSON requires) and the pretty form for people.
    /// </summary>
    public static class JsonWriter
    {
        /// <summary>UTF-8 without BOM; throws rather than writing a lone surrogate as U+FFFD.</summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>Two-space indent, "key": value, keys in insertion order, LF, a trailing newline.</summary>
        public static byte[] ToPrettyBytes(JsonNode value) => Utf8.GetBytes(Write(value, 0) + "\n");

        /// <summary>A negative indent writes the canonical form.</summary>
        internal static string Write(JsonNode value, int indent)
        {
            var sb = new StringBuilder();
            Write(sb, value, indent);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, JsonNode v, int indent)
        {
            switch (v)
            {
                case JsonString s: WriteString(sb, s.Value); break;
                case JsonInteger n: sb.Append(n.Value.ToString(CultureInfo.InvariantCulture)); break;
                case JsonBool b: sb.Append(b.Value ? "true" : "false"); break;
                case JsonObject o:
                    // Canonical: ordinal key order, whatever order the keys were set in.
                    var entries = indent < 0 ? o.Items.OrderBy(kv => kv.Key, System.StringComparer.Ordinal).ToList() : o.Items.ToList();
                    sb.Append('{');
                    for (int i = 0; i < entries.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        NewLine(sb, indent, 1);
                        WriteString(sb, entries[i].Key);
                        sb.Append(indent < 0 ? ":" : ": ");
                        Write(sb, entries[i].Value, indent < 0 ? indent : indent + 1);
                    }
                    if (entries.Count > 0) NewLine(sb, indent, 0);
                    sb.Append('}');
                    break;
                case JsonArray a:
                    sb.Append('[');
                    for (int i = 0; i < a.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        NewLine(sb, indent, 1);
                        Write(sb, a[i], indent < 0 ? indent : indent + 1);
                    }
                    if (a.Count > 0) NewLine(sb, indent, 0);
                    sb.Append(']');
                    break;
                default: sb.Append("null"); break;
            }
        }

        /// <summary>Pretty form only: a line break and the indent of the container plus <paramref name="deeper"/>.</summary>
        private static void NewLine(StringBuilder sb, int indent, int deeper)
        {
            if (indent >= 0) sb.Append('\n').Append(' ', (indent + deeper) * 2);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        // Every other character, '/' and non-ASCII included, is written raw.
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
