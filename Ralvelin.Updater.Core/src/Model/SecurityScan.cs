using System.Collections.Generic;
using Ralvelin.Updater.Core.Json;

namespace Ralvelin.Updater.Core.Model
{
    /// <summary>
    /// One scan result for a release artefact: a VirusTotal or Hybrid Analysis entry
    /// with the verdict the server reports.
    /// </summary>
    public sealed class SecurityScan
    {
        /// <summary><c>VirusTotal</c> or <c>Hybrid Analysis</c>.</summary>
        public string Kind { get; set; }
        public string Sha256 { get; set; }
        /// <summary>The scan's own page, as the server ships it.</summary>
        public string Url { get; set; }
        /// <summary><c>N/M engines flagged it</c> or a Hybrid Analysis value.</summary>
        public string Verdict { get; set; }
        public string ScannedAt { get; set; }
        public long Detections { get; set; }
        public long Engines { get; set; }

        /// <summary>
        /// Reads the security object: the entries under <c>virustotal</c> and
        /// <c>hybridAnalysis</c>. A missing object gives an empty list.
        /// </summary>
        public static List<SecurityScan> Parse(JsonObject sec)
        {
            var scans = new List<SecurityScan>();
            // A null object gives an empty list rather than null, so callers can iterate without a
            // check.
            if (sec == null) return scans;
            foreach (var vt in sec.Objs("virustotal"))
                scans.Add(new SecurityScan
                {
                    Kind = "VirusTotal",
                    Sha256 = vt.Str("sha256"),
                    Url = vt.Str("url"),
                    Detections = vt.Long("detections"),
                    Engines = vt.Long("engines"),
                    Verdict = vt.Long("detections") == 0
                        ? $"clean ({vt.Long("engines")} engines)"
                        : $"{vt.Long("detections")}/{vt.Long("engines")} engines flagged it",
                    ScannedAt = vt.Str("scannedAt"),
                });
            // Hybrid Analysis entries carry no counts, so Detections and Engines stay at 0 for
            // them.
            foreach (var ha in sec.Objs("hybridAnalysis"))
                scans.Add(new SecurityScan
                {
                    Kind = "Hybrid Analysis",
                    Sha256 = ha.Str("sha256"),
                    Url = ha.Str("url"),
                    Verdict = ha.Str("verdict"),
                });
            return scans;
        }
    }
}
