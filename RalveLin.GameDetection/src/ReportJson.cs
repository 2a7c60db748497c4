using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RalveLin.GameDetection
{
    /// <summary>
    /// Deterministic JSON for the report, written by hand (no serializer framework) so the field set and the key order are
    /// kept in one place.
    /// </summary>
    public static class ReportJson
    {
        /// <summary>
        /// Distinct names to mask for THIS machine: the account name, the profile folder's name and the profile folder's
        /// 8.3 short form.
        /// </summary>
        internal static List<string> UserNamesToMask()
        {
            var names = new List<string>();
            // Names shorter than two characters are skipped, so a one-letter account cannot mask
            // many unrelated segments.
            void Add(string n) { if (!string.IsNullOrEmpty(n) && n.Length >= 2 && !names.Contains(n, StringComparer.OrdinalIgnoreCase)) { names.Add(n); } }
            Add(Environment.UserName);
            // Profile lookup failures are swallowed; the account name added above is still masked.
            try
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(profile))
                {
                    Add(System.IO.Path.GetFileName(profile.TrimEnd('\\')));
                    string shortForm = ShortPath(profile);
                    if (shortForm != null) { Add(System.IO.Path.GetFileName(shortForm.TrimEnd('\\'))); }
                }
            }
            catch (Exception) { }
            return names;
        }

        /// <summary>GetShortPathName; null when the volume has no short names or the path does not resolve.</summary>
        private static string ShortPath(string path)
        {
            try
            {
                var sb = new StringBuilder(520);
                uint n = Windows.NativeMethods.GetShortPathNameW(path, sb, (uint)sb.Capacity);
                // A return of 0 means failure, and a value at or above the capacity is the needed
                // buffer size, not a written string.
                return n == 0 || n >= sb.Capacity ? null : sb.ToString();
            }
            catch (Exception) { return null; }
        }

        /// <summary>Replaces each of the given names as a whole path segment, then masks a short-form profile segment.
        /// A bare substring replace is wrong (a user named "Bob" must not touch a folder "Bobby").</summary>
        internal static string MaskAll(string s, IEnumerable<string> names)
        {
            if (s == null) { return null; }
            // Each name is masked in turn, and the short-form pattern runs last to catch an 8.3
            // profile segment none of the names matched.
            foreach (string name in names) { s = Mask(s, name); }
            return MaskShortProfile(s);
        }

        /// <summary>Masks the account segment of a short-form profile path (<c>C:\Users\ABCDEF~1</c>), so the first
        /// characters of the account name do not leak. The short segment never contains a backslash and carries the
        /// <c>~n</c> mark, so the boundary can be exact.</summary>
        internal static string MaskShortProfile(string s)
        {
            if (s == null) { return null; }
            return System.Text.RegularExpressions.Regex.Replace(s,
                @"(?i)([\\/]Users[\\/])[^\\/\s""~]{1,6}~\d{1,3}(?=[\\/""\s]|$)", "$1<user>");
        }

        /// <summary>Replaces any <c>\UserName[\...]</c> with <c>\&lt;user&gt;</c> / <c>\&lt;user&gt;...</c> case-insensitively,
        /// so a share link or a log tail no longer carries the Windows account name.</summary>
        internal static string Mask(string s, string userName)
        {
            if (s == null || string.IsNullOrEmpty(userName)) { return s; }
            string needle = @"\" + userName;
            int from = 0;
            var sb = new StringBuilder();
            while (true)
            {
                int p = s.IndexOf(needle, from, StringComparison.OrdinalIgnoreCase);
                // No further match: the rest of the string is copied unchanged.
                if (p < 0) { sb.Append(s, from, s.Length - from); return sb.ToString(); }
                int end = p + needle.Length;
                // Only mask when the segment really ends there (path end, a backslash, a quote or a space) - never
                // rewrite a longer name such as a folder called <UserNameX>.
                bool atSegmentEnd = end == s.Length || s[end] == '\\' || s[end] == '"' || s[end] == ' ';
                sb.Append(s, from, p - from);
                // A non-boundary match is copied as-is and the search moves past it, so \BobX
                // stays while a later \Bob in the same string is still masked.
                sb.Append(atSegmentEnd ? @"\<user>" : s.Substring(p, needle.Length));
                from = end;
            }
        }

        /// <summary>JSON text for the report. When <paramref name="maskUserName"/> is set, the Windows account name is
        /// replaced in paths and messages - set it for any report that leaves the machine.</summary>
        public static string Serialize(DetectionReport r, bool maskUserName = false, string toolVersion = null)
        {
            // The names are looked up once per report, not once per field.
            List<string> names = maskUserName ? UserNamesToMask() : new List<string>();
            string M(string s) => maskUserName ? MaskAll(s, names) : s;

            // Dictionary enumeration follows insertion order here because nothing is removed,
            // which keeps the JSON keys in the written order.
            var doc = new Dictionary<string, object>
            {
                ["tool"] = "ralvelin-detect",
                ["toolVersion"] = toolVersion,
                ["generatedUtc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["found"] = r.Found,
                ["summary"] = M(r.Summary),
                ["durationMs"] = (long)r.Duration.TotalMilliseconds,
                ["sourcesRun"] = r.SourcesRun.Select(s => (object)s.ToString()).ToList(),
                ["installations"] = r.Installations.Select(i => (object)new Dictionary<string, object>
                {
                    // Only free-text and path fields go through M (the write-check detail can name the
                    // probe file's path); enum names and the version are written unmasked.
                    ["store"] = i.Store.ToString(), ["storeEvidence"] = M(i.StoreEvidence),
                    ["gameVersion"] = i.GameVersion, ["gameVersionSource"] = M(i.GameVersionSource),
                    ["rootPath"] = M(i.RootPath), ["canonicalRootPath"] = M(i.CanonicalRootPath), ["modulesPath"] = M(i.ModulesPath),
                    ["executablePath"] = M(i.ExecutablePath), ["binFolder"] = i.BinFolderName,
                    ["isWritable"] = i.IsWritable, ["writeCheck"] = i.WriteCheckMode.ToString(), ["writeCheckDetail"] = M(i.WriteCheckDetail),
                    ["isProtectedLocation"] = i.IsProtectedLocation, ["primarySource"] = i.PrimarySource.ToString(),
                    ["foundBy"] = i.Discoveries.Select(d => (object)new Dictionary<string, object>
                    { ["source"] = d.Source.ToString(), ["storeHint"] = d.StoreHint.ToString(), ["path"] = M(d.Path), ["detail"] = M(d.Detail) }).ToList(),
                    ["warnings"] = i.Warnings.Select(w => (object)M(w)).ToList(),
                }).ToList(),
                ["rejected"] = r.Rejected.Select(x => (object)new Dictionary<string, object>
                { ["source"] = x.Source.ToString(), ["path"] = M(x.Path), ["reason"] = x.Reason.ToString(), ["message"] = M(x.Message), ["detail"] = M(x.Detail) }).ToList(),
                ["hints"] = r.Hints.Select(h => (object)M(h)).ToList(),
                ["sourceErrors"] = r.SourceErrors.Select(e => (object)new Dictionary<string, object>
                { ["source"] = e.Source.ToString(), ["message"] = M(e.Message) }).ToList(),
            };
            var sb = new StringBuilder();
            Write(sb, doc, 0);
            // A trailing newline ends the file.
            sb.Append('\n');
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object v, int indent)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case string s: WriteString(sb, s); break;
                // Numbers are written with the invariant culture so a locale never adds a decimal
                // comma or group separator.
                case long n: sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
                case int n: sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
                // Only Dictionary<string, object> and List<object> are written as objects and
                // arrays; any other collection falls through to a string.
                case Dictionary<string, object> d:
                    if (d.Count == 0) { sb.Append("{}"); break; }
                    sb.Append("{\n");
                    int i = 0;
                    foreach (var kv in d)
                    {
                        sb.Append(' ', (indent + 1) * 2);
                        WriteString(sb, kv.Key);
                        sb.Append(": ");
                        Write(sb, kv.Value, indent + 1);
                        // The comma goes before the newline on every entry except the last, since
                        // JSON has no trailing commas.
                        if (++i < d.Count) { sb.Append(','); }
                        sb.Append('\n');
                    }
                    sb.Append(' ', indent * 2).Append('}');
                    break;
                case List<object> l:
                    if (l.Count == 0) { sb.Append("[]"); break; }
                    sb.Append("[\n");
                    for (int k = 0; k < l.Count; k++)
                    {
                        sb.Append(' ', (indent + 1) * 2);
                        Write(sb, l[k], indent + 1);
                        if (k < l.Count - 1) { sb.Append(','); }
                        sb.Append('\n');
                    }
                    sb.Append(' ', indent * 2).Append(']');
                    break;
                default:
                    // Anything else, including double values, becomes a JSON string through its
                    // invariant-culture text.
                    WriteString(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
                    break;
            }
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
                        if (c < 0x20) { sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); }
                        else { sb.Append(c); }
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
