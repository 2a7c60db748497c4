using System;
using System.Text.RegularExpressions;
using RalveLin.Releases.Json;

namespace RalveLin.Releases.Model
{
    /// <summary>
    /// <c>files/updater/latest.json</c> (and <c>latest-&lt;channel&gt;.json</c>):
    /// what the updater asks for on every check. The hash and size are those
    /// of the exe itself rather than of an archive.
    ///
    /// A parseable version, an https or site-relative URL and a 64-hex SHA256
    /// are required; a missing releasedAt is only a warning.
    /// </summary>
    public sealed class UpdaterLatest
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string ReleasedAt { get; set; }

        /// <summary>
        /// <c>true</c> when the exe is Authenticode-signed and the signature
        /// verifies — signed in <i>this</i> build, so an unsigned build clears
        /// it rather than inheriting an old claim.
        /// </summary>
        public bool Signed { get; set; }

        public JsonObject ToJson()
        {
            return new JsonObject
            {
                ["version"] = Version,
                ["url"] = Url,
                ["sha256"] = Sha256,
                ["size"] = Size,
                ["releasedAt"] = ReleasedAt,
                ["signed"] = Signed,
            };
        }

        public static UpdaterLatest FromJson(JsonNode node)
        {
            // Missing fields come back as null, or -1 for size and false for signed, so that
            // Validate reports them instead of FromJson throwing.
            var o = node as JsonObject ?? throw new ManifestFormatException("latest.json: not an object");
            return new UpdaterLatest
            {
                Version = o["version"]?.AsString(),
                Url = o["url"]?.AsString(),
                Sha256 = o["sha256"]?.AsString(),
                Size = o["size"]?.AsLong() ?? -1,
                ReleasedAt = o["releasedAt"]?.AsString(),
                Signed = o["signed"]?.AsBool() ?? false,
            };
        }

        public static UpdaterLatest Parse(byte[] utf8)
        {
            return FromJson(JsonParser.Parse(utf8));
        }

        /// <summary>
        /// This repeats the pattern in UpdaterPublisher; if one changes, the other has to change
        /// with it, or Publish will throw on its own output.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(
            @"^\d+\.\d+\.\d+(?:\.\d+)?(?:-[0-9A-Za-z.-]+)?$",
            RegexOptions.CultureInvariant);

        public ValidationResult Validate()
        {
            var result = new ValidationResult();
            if (Version == null || !VersionPattern.IsMatch(Version))
            {
                result.Errors.Add("version '" + Version + "' is not like 1.2.3");
            }
            if (Url == null || (!Url.StartsWith("/", StringComparison.Ordinal) &&
                                !Url.StartsWith("https://", StringComparison.Ordinal)))
            {
                result.Errors.Add("url must be site-relative (/files/updater/...) or https");
            }
            if (Sha256 == null || !ManifestValidator.Sha256Pattern.IsMatch(Sha256))
            {
                result.Errors.Add("sha256 must be 64 lowercase hex characters");
            }
            // A size of zero fails here, as does the -1 that FromJson uses for a missing size.
            if (Size <= 0)
            {
                result.Errors.Add("size must be positive");
            }
            if (string.IsNullOrEmpty(ReleasedAt))
            {
                result.Warnings.Add("releasedAt is empty");
            }
            return result;
        }
    }
}
