using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ralvelin.Updater.Core.Game
{
    /// <summary>
    /// Compatibility between the detected game version and a release's stated range. The version
    /// strings look like "v1.3.4 (...)"; we compare the leading dotted number only.
    /// </summary>
    public static class GameVersions
    {
        /// <summary>Leading dotted number of a version string, or null if it has none.</summary>
        public static int[] Parse(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            var m = Regex.Match(v, @"(\d+(?:\.\d+)*)");
            if (!m.Success) return null;
            // Segments that fail int parsing, for example by overflowing Int32, count as 0. So
            // "v99999999999.2" parses to {0, 2}.
            return m.Groups[1].Value.Split('.')
                .Select(x => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0)
                .ToArray();
        }

        /// <summary>
        /// Only the bound's length is compared, and missing version parts count as 0. A version
        /// {1,3,4} against bound {1,3} gives 0, which is equal. Both arrays must be non-null.
        /// </summary>
        public static int CompareToBound(int[] version, int[] bound)
        {
            for (var i = 0; i < bound.Length; i++)
            {
                var a = i < version.Length ? version[i] : 0;
                if (a != bound[i]) return a.CompareTo(bound[i]);
            }
            return 0;
        }

        /// <summary>Null when compatible (or when either side is unreadable: never block what we cannot verify).</summary>
        public static string Check(string gameVersion, string min, string max)
        {
            var gv = Parse(gameVersion);
            // An unreadable game version never blocks, and the same goes for a null or unreadable
            // min or max.
            if (gv == null) return null;
            var vmin = Parse(min);
            var vmax = Parse(max);
            // Example: game "v1.2.9" against min "1.3" fails at the second part (2 < 3), so it is
            // too old.
            if (vmin != null && CompareToBound(gv, vmin) < 0)
                return "Your game is " + gameVersion + ", this release needs " + min + " or newer. Update Bannerlord in your store first.";
            // Because the comparison stops at the bound's length, max "1.3" accepts "1.3.7", but
            // max "1.3.0" rejects it.
            if (vmax != null && CompareToBound(gv, vmax) > 0)
                return "Your game is " + gameVersion + ", this release was made for " + max
                     + " at most. The mod may not load until the team publishes an update (or switch the game to the older branch in your store).";
            return null;
        }
    }
}
