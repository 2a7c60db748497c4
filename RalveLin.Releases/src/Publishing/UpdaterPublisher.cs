using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Model;
using RalveLin.Releases.Signing;

namespace RalveLin.Releases.Publishing
{
    /// <summary>
    /// What <see cref="UpdaterPublisher.Publish"/> produced.
    /// </summary>
    public sealed class UpdaterPublishResult
    {
        public UpdaterLatest Latest { get; set; }
        public string ExeFile { get; set; }
        public string Sha256File { get; set; }
        public string LatestFile { get; set; }

        /// <summary>null when nothing signed latest.json.</summary>
        public string SignatureFile { get; set; }

        public AuthenticodeInfo Authenticode { get; set; }

        /// <summary>true when the very same bytes were already published, so the
        /// exe was left as it was unless the publish was forced.</summary>
        public bool AlreadyPublished { get; set; }
    }

    /// <summary>
    /// Puts one updater build on the website: the exe under
    /// <c>files/updater/</c> plus the <c>latest.json</c> (and
    /// <c>latest-&lt;channel&gt;.json</c>) the updater checks.
    ///
    /// The version comes from the exe's embedded File/Product Version, so what
    /// the updater advertises matches what it ships. Every written
    /// file goes through <see cref="AtomicFile"/>, and when signers are
    /// configured <c>latest.json</c> is only overwritten together with its
    /// <c>.sig</c>.
    /// </summary>
    public static class UpdaterPublisher
    {
        private static readonly Regex VersionPattern = new Regex(
            @"^\d+\.\d+\.\d+(?:\.\d+)?(?:-[0-9A-Za-z.-]+)?$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The assembly simple name the exe is built with.
        /// </summary>
        public const string ExeBaseName = "LotRMPUpdater";

        public static string LatestFileName(string channel)
        {
            // A null, empty or "stable" channel maps to the unsuffixed file, so "stable" never
            // gets a latest-stable.json. For example, "beta" gives "latest-beta.json".
            return string.IsNullOrEmpty(channel) || channel == "stable"
                ? "latest.json"
                : "latest-" + channel + ".json";
        }

        public static string ExeFileName(string version)
        {
            // The version is part of the name, so every version gets its own exe file. For
            // example, "1.4.0" gives "LotRMPUpdater-1.4.0.exe".
            return ExeBaseName + "-" + version + ".exe";
        }

        /// <summary>
        /// The exe's embedded version, normalised to something
        /// <see cref="VersionPattern"/> accepts. Marketing-style
        /// <c>1.2.3+metadata</c> is cut at the '+'; <c>1.2.3.0</c> is
        /// turned into <c>1.2.3</c>.
        /// </summary>
        public static string VersionOf(string exePath)
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
            string v = info.ProductVersion;
            if (!string.IsNullOrEmpty(v))
            {
                int plus = v.IndexOf('+');
                // Only a '+' after at least one character cuts the string. A leading '+' leaves it
                // as is, and the pattern check below then rejects it.
                if (plus > 0)
                {
                    v = v.Substring(0, plus);
                }
            }
            // A ProductVersion that is missing, or still unlike the pattern after the cut, falls
            // back to FileVersion. FileVersion itself is not checked here; Publish checks it
            // against VersionPattern.
            if (string.IsNullOrEmpty(v) || !VersionPattern.IsMatch(v))
            {
                v = info.FileVersion;
            }
            if (string.IsNullOrEmpty(v))
            {
                throw new InvalidOperationException(exePath + " has no version resource; pass --version");
            }
            var parts = v.Split('.');
            if (parts.Length == 4 && parts[3] == "0")
            {
                v = string.Join(".", parts.Take(3).ToArray());
            }
            return v;
        }

        public static UpdaterPublishResult Publish(UpdaterPublishRequest req)
        {
            if (req.ExePath == null || !File.Exists(req.ExePath))
            {
                throw new FileNotFoundException("updater exe not found", req.ExePath);
            }
            if (string.IsNullOrEmpty(req.UpdaterDir))
            {
                throw new ArgumentException("UpdaterDir is required");
            }
            // A null channel means stable. The pattern allows 1 to 32 characters, starting with a
            // lowercase letter, so the channel cannot add path separators to the latest file name.
            string channel = req.Channel ?? "stable";
            if (!Regex.IsMatch(channel, @"^[a-z][a-z0-9-]{0,31}$"))
            {
                throw new ArgumentException("channel must be lowercase letters, digits or '-'");
            }
            // An explicit req.Version takes priority over the exe resource. Either way it must
            // match VersionPattern, because it becomes part of a file name and the URL.
            string version = req.Version ?? VersionOf(req.ExePath);
            if (!VersionPattern.IsMatch(version))
            {
                throw new ArgumentException("version '" + version + "' is not like 1.2.3");
            }

            Directory.CreateDirectory(req.UpdaterDir);
            string exeFile = ExeFileName(version);
            string dst = Path.Combine(req.UpdaterDir, exeFile);
            // The bytes are read once, so the hash, the size and the written exe all describe the
            // same content even if the source file changes later.
            byte[] exeBytes = File.ReadAllBytes(req.ExePath);
            string sha = Sha256Util.Of(exeBytes);

            var result = new UpdaterPublishResult
            {
                ExeFile = dst,
                Sha256File = dst + ".sha256",
                LatestFile = Path.Combine(req.UpdaterDir, LatestFileName(channel)),
            };

            // Inspect before anything is written, so an exe that carries an
            // invalid signature aborts the publish cleanly — nothing is left on
            // the site.
            AuthenticodeInfo auth;
            try
            {
                // Any failure to inspect the signature, other than running out of memory, counts
                // as unsigned. Such a build is still published, with Signed set to false.
                auth = Authenticode.Inspect(req.ExePath);
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                auth = AuthenticodeInfo.Unsigned("could not check: " + e.Message);
            }
            // Only a present but invalid signature aborts the publish. An unsigned build is
            // allowed.
            if (auth.Signed && !auth.Valid)
            {
                throw new InvalidOperationException(
                    "the exe carries an INVALID Authenticode signature (" + auth.Status + "); refusing to publish it");
            }
            result.Authenticode = auth;

            if (File.Exists(dst))
            {
                // If identical bytes are already at dst, the publish is a no-op for the exe. If
                // the bytes differ, a reused version number is refused unless Force is set.
                if (Sha256Util.OfFile(dst) == sha)
                {
                    result.AlreadyPublished = true;
                }
                else if (!req.Force)
                {
                    throw new InvalidOperationException(
                        exeFile + " is already published with different bytes; bump the version (or --force)");
                }
            }

            // exe first, then the .sha256 that pairs with it, then latest.json:
            // a client that races the upload finds the new exe under an old
            // latest.json rather than a new latest.json whose download 404s
            if (!result.AlreadyPublished || req.Force)
            {
                AtomicFile.Write(dst, exeBytes);
            }
            // The .sha256 file is rewritten even when the exe was left untouched; its content
            // depends only on the hash and the file name.
            AtomicFile.Write(result.Sha256File,
                Encoding.ASCII.GetBytes(Sha256SumFile.Format(sha, exeFile)));

            string url = "/files/updater/" + exeFile;
            if (!string.IsNullOrEmpty(req.BaseUrl))
            {
                // This is checked only after the exe and .sha256 are written, so a bad base URL
                // leaves those two files behind but never touches latest.json.
                if (!req.BaseUrl.StartsWith("https://", StringComparison.Ordinal))
                {
                    throw new ArgumentException("--base-url must be https://");
                }
                url = req.BaseUrl.TrimEnd('/') + url;
            }

            var latest = new UpdaterLatest
            {
                Version = version,
                Url = url,
                Sha256 = sha,
                Size = exeBytes.LongLength,
                ReleasedAt = ReleasePublisher.Utc(req.NowUtc ?? DateTime.UtcNow).ToString(
                    "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Signed = auth.Valid,
            };
            var verdict = latest.Validate();
            if (!verdict.IsValid)
            {
                throw new InvalidOperationException("latest.json would be invalid: " + string.Join("; ", verdict.Errors));
            }
            // The signature is created over these exact canonical bytes, so the .sig and
            // latest.json have to be written from the same array.
            byte[] latestBytes = latest.ToJson().ToCanonicalBytes();

            if (req.Signers.Count > 0)
            {
                result.SignatureFile = result.LatestFile + ".sig";
                // The .sig is written before latest.json, so a new manifest never shows up without
                // its signature.
                AtomicFile.Write(result.SignatureFile, ManifestSignature.Create(latestBytes, req.Signers));
            }
            else if (File.Exists(result.LatestFile + ".sig"))
            {
                // the manifest changed and will not be signed this time
                File.Delete(result.LatestFile + ".sig");
            }
            AtomicFile.Write(result.LatestFile, latestBytes);

            result.Latest = latest;
            return result;
        }
    }
}
