using System;
using System.Globalization;
using System.Text;

namespace RalveLin.Releases.Json
{
    /// <summary>Malformed JSON, including bytes that are not valid UTF-8.</summary>
    public class JsonParseException : FormatException
    {
        public JsonParseException(string message) : base(message) { }
    }

    /// <summary>
    /// Strict JSON from UTF-8 bytes: integers only, no duplicate keys, nothing after the value.
    /// Parsing canonical bytes and writing them canonically again gives the same bytes.
    /// </summary>
    public static class JsonParser
    {
        public static JsonNode Parse(byte[] utf8)
        {
            string text;
            // The strict decoder's DecoderFallbackException is an ArgumentException, which the
            // callers (catching FormatException) would let through.
            try { text = JsonWriter.Utf8.GetString(utf8); }
            catch (DecoderFallbackException) { throw new JsonParseException("JSON: invalid UTF-8"); }
            // The strict decoder does not strip a byte order mark, so a leading BOM decodes to
            // U+FEFF and fails below as an unexpected character.
            int pos = 0;
            var value = ReadValue(text, ref pos);
            SkipSpace(text, ref pos);
            // Whitespace after the value is allowed; anything else, such as a second value, is
            // rejected.
            if (pos != text.Length) throw Fail("unexpected content after the value", pos);
            return value;
        }

        private static JsonNode ReadValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            // Empty or all-whitespace input ends up here.
            if (pos >= s.Length) throw Fail("unexpected end", pos);
            char c = s[pos];
            if (c == '{') return ReadObject(s, ref pos);
            if (c == '[') return ReadArray(s, ref pos);
            if (c == '"') return new JsonString(ReadString(s, ref pos));
            // A leading '+' falls through to the unexpected-character error.
            if (c == '-' || (c >= '0' && c <= '9')) return ReadInteger(s, ref pos);
            if (Word(s, ref pos, "true")) return true;
            if (Word(s, ref pos, "false")) return false;
            if (Word(s, ref pos, "null")) return JsonNull.Instance;
            throw Fail("unexpected character '" + c + "'", pos);
        }

        private static JsonObject ReadObject(string s, ref int pos)
        {
            var obj = new JsonObject();
            pos++;
            SkipSpace(s, ref pos);
            if (pos < s.Length && s[pos] == '}') { pos++; return obj; }
            while (true)
            {
                SkipSpace(s, ref pos);
                if (pos >= s.Length || s[pos] != '"') throw Fail("expected a key", pos);
                string key = ReadString(s, ref pos);
                // A duplicate key would let two readers see two different documents under one signature.
                if (obj.ContainsKey(key)) throw Fail("duplicate key \"" + key + "\"", pos);
                SkipSpace(s, ref pos);
                Expect(s, ref pos, ':');
                obj[key] = ReadValue(s, ref pos);
                SkipSpace(s, ref pos);
                // After a comma the loop demands another key, so a trailing comma such as {"a":1,}
                // fails.
                if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                Expect(s, ref pos, '}');
                return obj;
            }
        }

        private static JsonArray ReadArray(string s, ref int pos)
        {
            var array = new JsonArray();
            pos++;
            SkipSpace(s, ref pos);
            if (pos < s.Length && s[pos] == ']') { pos++; return array; }
            while (true)
            {
                // A trailing comma in an array reaches ReadValue with ']' and fails there.
                array.Add(ReadValue(s, ref pos));
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                Expect(s, ref pos, ']');
                return array;
            }
        }

        private static string ReadString(string s, ref int pos)
        {
            var sb = new StringBuilder();
            pos++;
            while (true)
            {
                if (pos >= s.Length) throw Fail("unterminated string", pos);
                char c = s[pos++];
                if (c == '"') return sb.ToString();
                // Raw characters below 0x20 must be escaped; DEL and non-ASCII characters are
                // accepted raw.
                if (c < 0x20) throw Fail("control character in a string", pos - 1);
                if (c != '\\') { sb.Append(c); continue; }
                if (pos >= s.Length) throw Fail("unterminated escape", pos);
                char e = s[pos++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (pos + 4 > s.Length || !int.TryParse(s.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw Fail("bad \\u escape", pos);
                        sb.Append((char)code);
                        pos += 4;
                        break;
                    default: throw Fail("bad escape \\" + e, pos - 1);
                }
            }
        }

        private static JsonNode ReadInteger(string s, ref int pos)
        {
            // "-0" passes, "-" and "012" fail as malformed, and "1.5" and "1e3" fail as not
            // integers.
            int start = pos;
            if (s[pos] == '-') pos++;
            int digits = pos;
            while (pos < s.Length && s[pos] >= '0' && s[pos] <= '9') pos++;
            // JSON allows no leading zero; the release format writes no fractions or exponents.
            if (pos == digits || (s[digits] == '0' && pos - digits > 1)) throw Fail("malformed number", start);
            if (pos < s.Length && (s[pos] == '.' || s[pos] == 'e' || s[pos] == 'E')) throw Fail("only integers are supported", start);
            long value;
            // The range is that of long: -9223372036854775808 parses, 9223372036854775808 fails.
            if (!long.TryParse(s.Substring(start, pos - start), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
                throw Fail("integer out of range", start);
            return value;
        }

        private static bool Word(string s, ref int pos, string word)
        {
            // When less text remains than the word's length (for example "tru" at the end), the
            // comparison is unequal rather than reading past the end. Characters after the word
            // are left to the caller, which then rejects "truex".
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }

        private static void Expect(string s, ref int pos, char c)
        {
            if (pos >= s.Length || s[pos] != c) throw Fail("expected '" + c + "'", pos);
            pos++;
        }

        /// <summary>
        /// Only the four JSON whitespace characters are skipped; a no-break space or a BOM is not.
        /// </summary>
        private static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && (s[pos] == ' ' || s[pos] == '\t' || s[pos] == '\n' || s[pos] == '\r')) pos++;
        }

        /// <summary>
        /// The position is a UTF-16 index into the decoded text, not a byte offset into the input.
        /// </summary>
        private static JsonParseException Fail(string what, int pos) => new JsonParseException("JSON: " + what + " at character " + pos);
    }
}
