/*
 * Keeps one promotion request as pending.json directly under a releases root. Write turns the
 * properties into canonical JSON bytes through ToJson and hands them to AtomicFile. Read and Parse
 * load the record back and reject it when the release id or channel fails the validator patterns.
 * Clear deletes the file only while it still names the given release id, so a marker that a later
 * push has replaced stays in place.
 */
using System.IO;
using RalveLin.Releases.Json;
using RalveLin.Releases.Model;

namespace RalveLin.Releases.Publishing
{
    /// <summary>The releases-root pending marker: the release id to promote, who
    /// pushed it, and when (schema 1).</summary>
    public sealed class PendingMarker
    {
        public const string FileName = "pending.json";

        public string ReleaseId { get; set; }
        public string Channel { get; set; }
        public string PublishedAt { get; set; }
        public string PublishedBy { get; set; }

        public JsonObject ToJson()
        {
            return new JsonObject
            {
                ["schema"] = 1,
                ["releaseId"] = ReleaseId,
                ["channel"] = Channel,
                ["publishedAt"] = PublishedAt,
                ["publishedBy"] = PublishedBy,
            };
        }

        public static PendingMarker Parse(byte[] utf8)
        {
            // A top level that parses but is not an object, such as an array, is rejected here
            // instead of being read field by field.
            var o = JsonParser.Parse(utf8) as JsonObject ?? throw new ManifestFormatException("pending.json: not an object");
            var m = new PendingMarker
            {
                ReleaseId = o["releaseId"]?.AsString(),
                Channel = o["channel"]?.AsString(),
                PublishedAt = o["publishedAt"]?.AsString(),
                PublishedBy = o["publishedBy"]?.AsString(),
            };
            // A null release id fails the same way as a malformed one. PublishedAt and PublishedBy
            // are not checked at all.
            if (m.ReleaseId == null || !ManifestValidator.ReleaseIdPattern.IsMatch(m.ReleaseId))
                throw new ManifestFormatException("pending.json: bad releaseId '" + m.ReleaseId + "'");
            if (m.Channel == null || !ManifestValidator.ChannelPattern.IsMatch(m.Channel))
                throw new ManifestFormatException("pending.json: bad channel '" + m.Channel + "'");
            return m;
        }

        public static string PathIn(string releasesRoot)
        {
            return Path.Combine(releasesRoot, FileName);
        }

        public static PendingMarker Read(string releasesRoot)
        {
            string p = PathIn(releasesRoot);
            // An absent file returns null, meaning nothing is pending. A file that is present but
            // malformed throws from Parse instead.
            return File.Exists(p) ? Parse(File.ReadAllBytes(p)) : null;
        }

        public static void Write(string releasesRoot, PendingMarker m)
        {
            AtomicFile.Write(PathIn(releasesRoot), m.ToJson().ToCanonicalBytes());
        }

        public static bool Clear(string releasesRoot, string releaseId)
        {
            var m = Read(releasesRoot);
            // The comparison is ordinal, so an id that differs only in letter case counts as
            // another release and the marker is kept.
            if (m == null || !string.Equals(m.ReleaseId, releaseId, System.StringComparison.Ordinal))
                return false;
            File.Delete(PathIn(releasesRoot));
            return true;
        }
    }
}
