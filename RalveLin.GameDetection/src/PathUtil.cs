using System;
using System.Collections.Generic;
using System.Text;

namespace RalveLin.GameDetection
{
    /// <summary>
    /// Windows path normalization. Pure string work - no System.IO, so it never touches a (possibly cloud) folder.
    /// </summary>
    public static class PathUtil
    {
        /// <summary>Extended-length prefix. Needed to reach paths beyond 260 characters.</summary>
        public const string ExtendedPrefix = @"\\?\";

        /// <summary>Extended-length prefix for network shares: <c>\\server\share</c> becomes <c>\\?\UNC\server\share</c>.</summary>
        public const string ExtendedUncPrefix = @"\\?\UNC\";

        /// <summary>
        /// Normalizes a path while preserving as much of the original spelling as possible:
        /// forward slashes become backslashes, a leading extended prefix is removed, empty segments and trailing slashes are dropped,
        /// <c>.</c> and <c>..</c> segments are resolved purely lexically, and a bare drive is always <c>X:\</c>.
        /// Relative inputs stay relative. Returns null when nothing remains.
        /// </summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) { return null; }
            // Trims twice so padding inside quotes goes too: "  \"C:\\Games\"  " becomes C:\Games.
            string p = path.Trim().Trim('"').Trim(); // registry values sometimes carry quotes and padding
            if (p.Length == 0) { return null; }
            p = p.Replace('/', '\\');

            bool unc = false;
            // Checked before the plain extended prefix, because \\?\UNC\ also starts with \\?\ and
            // would otherwise keep "UNC" as a segment.
            if (p.StartsWith(ExtendedUncPrefix, StringComparison.OrdinalIgnoreCase))
            {
                p = p.Substring(ExtendedUncPrefix.Length);
                unc = true;
            }
            else if (p.StartsWith(ExtendedPrefix, StringComparison.Ordinal) || p.StartsWith(@"\\.\", StringComparison.Ordinal))
            {
                // Both \\?\ and \\.\ are four characters long.
                p = p.Substring(4);
            }
            else if (p.StartsWith(@"\\", StringComparison.Ordinal))
            {
                // A plain \\server\share path; the flag keeps the server and share as a floor for
                // "..".
                p = p.Substring(2);
                unc = true;
            }

            string[] parts = p.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            var stack = new List<string>(parts.Length);
            foreach (string token in parts)
            {
                if (token == ".") { continue; }
                if (token == "..")
                {
                    // Example: C:\a\..\.. gives C:\, and \\srv\share\.. stays \\srv\share. A relative
                    // path has no root to stop at, so a ".." past its start stays: a\..\..\b gives ..\b.
                    bool relative = !unc && (stack.Count == 0 || !IsDriveToken(stack[0]));
                    if (relative && (stack.Count == 0 || stack[stack.Count - 1] == "..")) { stack.Add(".."); continue; }
                    int floor = unc ? 2 : relative ? 0 : 1; // never climb above the share (\\server\share) or the root
                    if (stack.Count > floor) { stack.RemoveAt(stack.Count - 1); }
                    continue;
                }
                stack.Add(token);
            }

            // Input such as "\\" or "." leaves nothing, so callers get null rather than an empty
            // string.
            if (stack.Count == 0) { return null; }
            if (unc) { return "\\\\" + string.Join(@"\", stack); }
            // A bare drive gets its root slash, so "c:" and "c:\" both become C:\, never the
            // drive-relative "C:".
            if (stack.Count == 1 && IsDriveToken(stack[0])) { return char.ToUpperInvariant(stack[0][0]) + @":\"; }
            if (IsDriveToken(stack[0])) { stack[0] = char.ToUpperInvariant(stack[0][0]) + ":"; }
            return string.Join(@"\", stack);
        }

        /// <summary>A case-insensitive identity key, for deduplication.</summary>
        public static string Key(string path)
        {
            string n = Normalize(path);
            // Null or empty input gives an empty key, so two unusable paths compare equal in
            // PathEquals.
            return n == null ? string.Empty : n.ToUpperInvariant();
        }

        public static bool PathEquals(string a, string b)
        {
            return Key(a) == Key(b);
        }

        /// <summary>Combines two or more segments and normalizes the result.</summary>
        public static string Combine(string first, params string[] more)
        {
            var sb = new StringBuilder(first ?? string.Empty);
            foreach (string m in more)
            {
                if (string.IsNullOrEmpty(m)) { continue; }
                // Adds a separator only when the text so far lacks one; Normalize then folds any
                // doubled slashes.
                if (sb.Length > 0 && sb[sb.Length - 1] != '\\' && sb[sb.Length - 1] != '/') { sb.Append('\\'); }
                sb.Append(m.TrimStart('\\', '/'));
            }
            return Normalize(sb.ToString());
        }

        /// <summary>The parent folder, or null at a drive root / share root.</summary>
        public static string GetParent(string path)
        {
            string n = Normalize(path);
            if (n == null) { return null; }
            if (n.Length == 3 && n[1] == ':' && n[2] == '\\') { return null; } // C:\ has no parent

            int slash = n.LastIndexOf('\\');
            if (slash < 0) { return null; }
            // A share root has at most two segments after the leading \\, and has no parent.
            if (n.StartsWith(@"\\", StringComparison.Ordinal) && n.Substring(2).Split('\\').Length <= 2) { return null; } // \\server\share
            string parent = n.Substring(0, slash);
            // The parent of C:\Games is "C:", which is turned back into C:\.
            if (parent.Length == 2 && parent[1] == ':') { parent += @"\"; }
            return parent;
        }

        /// <summary>The final segment (file or folder name), or null when there is none.</summary>
        public static string GetFileName(string path)
        {
            string n = Normalize(path);
            if (n == null) { return null; }
            int slash = n.LastIndexOf('\\');
            return slash < 0 ? n : n.Substring(slash + 1);
        }

        /// <summary>True when <paramref name="path"/> equals <paramref name="ancestor"/> or lives inside it.</summary>
        public static bool IsUnder(string path, string ancestor)
        {
            string p = Key(path);
            string a = Key(ancestor);
            if (p.Length == 0 || a.Length == 0) { return false; }
            if (p == a) { return true; }
            // The trailing separator stops C:\Game from counting as an ancestor of C:\Games.
            if (!a.EndsWith(@"\", StringComparison.Ordinal)) { a += @"\"; }
            return p.StartsWith(a, StringComparison.Ordinal);
        }

        /// <summary>True when any segment of the path exactly matches <paramref name="segment"/> (case-insensitively).</summary>
        public static bool ContainsSegment(string path, string segment)
        {
            string n = Normalize(path);
            if (n == null) { return false; }
            foreach (string s in n.Split('\\'))
            {
                if (string.Equals(s, segment, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        /// <summary>Adds the extended-length prefix to drive and UNC paths (max_path protection); relative paths stay as they are.</summary>
        public static string ToExtended(string path)
        {
            string n = Normalize(path);
            if (n == null) { return path; }
            if (n.Length >= 2 && n[1] == ':')
            {
                // A bare "C:" is given its slash first, so the result is \\?\C:\ and not \\?\C:.
                return ExtendedPrefix + (n.Length == 2 ? n + @"\" : n);
            }
            if (n.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return ExtendedUncPrefix + n.Substring(2);
            }
            // Relative paths get no prefix, because extended paths cannot be relative.
            return n;
        }

        private static bool IsDriveToken(string s)
        {
            return s.Length == 2 && s[1] == ':' && char.IsLetter(s[0]);
        }
    }
}
