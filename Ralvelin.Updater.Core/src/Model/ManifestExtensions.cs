using System;
using System.Globalization;
using System.Linq;
using RalveLin.Releases.Model;

namespace Ralvelin.Updater.Core.Model
{
    /// <summary>Helpers over the shared model's manifest shape — the names the updater
    /// talks about (display name, role), derived once here.</summary>
    public static class ManifestExtensions
    {
        /// <summary>Name, falling back to Id for display.</summary>
        public static string DisplayName(this ManifestModule m) =>
            string.IsNullOrEmpty(m.Name) ? m.Id : m.Name;

        /// <summary>
        /// Ordinal and case-sensitive, so a role of "Core" is not the core.
        /// </summary>
        public static bool IsCore(this ManifestModule m) =>
            string.Equals(m.Role, ModuleRoles.Core, StringComparison.Ordinal);

        /// <summary>Notes are keyed by language; the requested one (English by default),
        /// then the first entry whatever it is — a note in another
        /// language beats no note.</summary>
        public static string NotesText(this ReleaseManifest m, string lang = "en")
        {
            if (m.Notes == null || m.Notes.Count == 0) return null;
            // Without the requested language, the note is whichever comes first in the
            // dictionary's enumeration.
            return m.Notes.TryGetValue(lang, out string text) ? text : m.Notes.Values.First();
        }

        public static string GameMin(this ReleaseManifest m) => m.Game?.MinVersion;
        public static string GameMax(this ReleaseManifest m) => m.Game?.MaxVersion;

        /// <summary>
        /// Only the exact form with a literal Z and no fractional seconds parses; anything else,
        /// null included, gives null, not an error.
        /// </summary>
        public static DateTime? PublishedUtc(this ReleaseManifest m) =>
            DateTime.TryParseExact(m.PublishedAt, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
                ? (DateTime?)t : null;
    }
}
