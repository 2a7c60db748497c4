using System;
using System.Collections.Generic;
using System.IO;
using RalveLin.Releases.Json;

namespace RalveLin.Releases.Publishing
{
    /// <summary>The optional per-release health sidecars, `security.json` (CI scan
    /// results) and `defender.json` (Microsoft Defender file reports), read from
    /// the release directory.
    /// </summary>
    public static class SecuritySidecar
    {
        public const string FileName = "security.json";
        public const string DefenderFileName = "defender.json";

        /// <summary>
        /// Returns null when the file is missing, unreadable, invalid JSON or not an object. Only
        /// unreadable or invalid files add a warning. A file holding a non-object value gives null
        /// with no warning.
        /// </summary>
        public static JsonObject Load(string releaseDir, List<string> warnings = null, string fileName = FileName)
        {
            string path = Path.Combine(releaseDir, fileName);
            if (!File.Exists(path)) return null;
            try
            {
                return JsonParser.Parse(File.ReadAllBytes(path)) as JsonObject;
            }
            catch (Exception e) when (e is IOException || e is FormatException)
            {
                warnings?.Add(fileName + " unreadable: " + e.Message);
                return null;
            }
        }
    }
}
