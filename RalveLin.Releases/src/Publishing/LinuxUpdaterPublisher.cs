/*
 * Publishes the Linux updater archive in checked steps: it settles the version from the request or
 * the file name, checks the base URL, the archive size and any .sha256 written beside it, then
 * inspects the tar.gz before anything is written. Only after that does it copy the archive into
 * the linux/ folder, refresh its .sha256 and write latest.json, signed when signers are given. The
 * request carries the inputs, and the result reports the written paths, the archive contents and
 * whether the same bytes were already published. The archive, the .sha256 and any .sig are written
 * before latest.json.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Model;
using RalveLin.Releases.Signing;

namespace RalveLin.Releases.Publishing
{
    public sealed class LinuxUpdaterPublishRequest
    {
        /// <summary>The .tar.gz to publish.</summary>
        public string ArchivePath { get; set; }

        /// <summary>The updater folder; the archive is copied to its
        /// linux/ subfolder.</summary>
        public string UpdaterDir { get; set; }

        /// <summary>Read from the file name when left out.</summary>
        public string Version { get; set; }

        /// <summary>https://host (or null).</summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// When null, DateTime.UtcNow is used for ReleasedAt.
        /// </summary>
        public DateTime? NowUtc { get; set; }

        /// <summary>Republish a version whose bytes have changed.</summary>
        public bool Force { get; set; }

        /// <summary>
        /// With none, no .sig is written, and an old linux/latest.json.sig is deleted.
        /// </summary>
        public System.Collections.Generic.List<ReleaseSigner> Signers { get; private set; }

        public LinuxUpdaterPublishRequest()
        {
            Signers = new System.Collections.Generic.List<ReleaseSigner>();
        }
    }

    public sealed class LinuxUpdaterPublishResult
    {
        public UpdaterLatest Latest { get; set; }

        /// <summary>linux/ralvelin-updater-<version>-linux-x64.tar.gz</summary>
        public string ArchiveFile { get; set; }

        /// <summary>
        /// The .sha256 written beside the published archive; it is rewritten on every run.
        /// </summary>
        public string Sha256File { get; set; }

        /// <summary>linux/latest.json</summary>
        public string LatestFile { get; set; }

        /// <summary>The .sig, null when no signer was given.</summary>
        public string SignatureFile { get; set; }

        public LinuxArchiveInfo Archive { get; set; }

        /// <summary>
        /// True when ArchiveFile already held these exact bytes; with Force it is still rewritten.
        /// </summary>
        public bool AlreadyPublished { get; set; }
    }

    /// <summary>
    /// Publishes the Linux standalone updater under linux/: the archive
    /// version-named, with its .sha256 beside it, and latest.json as
    /// canonical JSON plus a detached .sig when signers are given.
    /// </summary>
    public static class LinuxUpdaterPublisher
    {
        public static LinuxUpdaterPublishResult Publish(LinuxUpdaterPublishRequest req)
        {
            if (req.ArchivePath == null || !File.Exists(req.ArchivePath))
            {
                throw new FileNotFoundException("Linux updater archive not found", req.ArchivePath);
            }
            if (string.IsNullOrEmpty(req.UpdaterDir))
            {
                throw new ArgumentException("UpdaterDir is required");
            }
            string fromName = LinuxUpdaterArchive.VersionOfFileName(Path.GetFileName(req.ArchivePath));
            // An explicit Version wins over the file name, but a name that carries a different
            // version is rejected below.
            string version = req.Version ?? fromName;
            if (version == null)
            {
                throw new ArgumentException(Path.GetFileName(req.ArchivePath)
                    + " is not named ralvelin-updater-<version>-linux-x64.tar.gz; pass --version");
            }
            if (!LinuxUpdaterArchive.IsVersion(version))
            {
                throw new ArgumentException("version '" + version + "' is not like 1.2.3");
            }
            // A file named ralvelin-updater-1.2.3-linux-x64.tar.gz with Version "1.2.4" is
            // refused; a file whose name does not match the pattern takes any valid Version.
            if (fromName != null && fromName != version)
            {
                throw new ArgumentException(
                    "--version " + version + " but the archive is named for " + fromName);
            }
            string url = LinuxUpdaterArchive.UrlPath(version);
            if (!string.IsNullOrEmpty(req.BaseUrl))
            {
                if (!req.BaseUrl.StartsWith("https://", StringComparison.Ordinal))
                {
                    throw new ArgumentException("--base-url must be https://");
                }
                url = req.BaseUrl.TrimEnd('/') + url;
                if (!LinuxUpdaterArchive.IsOwnUrl(url, version))
                {
                    throw new ArgumentException("--base-url must be https://<host> only (no path): " + req.BaseUrl);
                }
            }

            // The size on disk is checked before ReadAllBytes, so an oversized file is never
            // loaded into memory; Inspect checks the length again only after the read.
            if (new FileInfo(req.ArchivePath).Length > LinuxUpdaterArchive.MaxArchiveBytes)
            {
                throw new InvalidDataException(
                    Path.GetFileName(req.ArchivePath) + " is larger than "
                    + (LinuxUpdaterArchive.MaxArchiveBytes / 1048576) + " MB: not the Linux updater");
            }
            byte[] bytes = File.ReadAllBytes(req.ArchivePath);
            // This one hash is used for the beside-file check, the comparison with an already
            // published copy, the new .sha256 and latest.json.
            string sha = Sha256Util.Of(bytes);
            string sha256File = req.ArchivePath + ".sha256";
            if (File.Exists(sha256File))
            {
                // A .sha256 beside the archive must match it; a copy that
                // no longer does is not what was built.
                (string Sha256, string FileName) alongside;
                try
                {
                    alongside = Sha256SumFile.Parse(File.ReadAllText(sha256File));
                }
                catch (FormatException e)
                {
                    throw new InvalidDataException(Path.GetFileName(sha256File) + ": " + e.Message);
                }
                if (alongside.Sha256 != sha)
                {
                    throw new InvalidDataException(
                        Path.GetFileName(req.ArchivePath) + " does not match the " + Path.GetFileName(sha256File)
                        + " written by the build (damaged copy?)");
                }
            }
            // Inspect throws on any archive that is not the expected one, and up to here nothing
            // has been created or written.
            LinuxArchiveInfo archive = LinuxUpdaterArchive.Inspect(bytes, version);

            string linux = Path.Combine(req.UpdaterDir, LinuxUpdaterArchive.Folder);
            Directory.CreateDirectory(linux);
            string name = LinuxUpdaterArchive.FileName(version);
            var result = new LinuxUpdaterPublishResult
            {
                ArchiveFile = Path.Combine(linux, name),
                Sha256File = Path.Combine(linux, name) + ".sha256",
                LatestFile = Path.Combine(linux, UpdaterPublisher.LatestFileName("stable")),
                Archive = archive,
            };
            // The same version file already exists: identical bytes only mark it as published,
            // while different bytes stop the run unless Force is set.
            if (File.Exists(result.ArchiveFile))
            {
                if (Sha256Util.OfFile(result.ArchiveFile) == sha)
                {
                    result.AlreadyPublished = true;
                }
                else if (!req.Force)
                {
                    throw new InvalidOperationException(
                        Path.GetFileName(linux) + "/" + name + " is already published with different bytes; bump the version (or --force)");
                }
            }
            // The archive is written when it is new or different (with Force), and also when it is
            // identical and Force is set.
            if (!result.AlreadyPublished || req.Force)
            {
                AtomicFile.Write(result.ArchiveFile, bytes);
            }
            AtomicFile.Write(result.Sha256File, Encoding.ASCII.GetBytes(Sha256SumFile.Format(sha, name)));

            var latest = new UpdaterLatest
            {
                Version = version,
                Url = url,
                Sha256 = sha,
                Size = bytes.Length,
                ReleasedAt = ReleasePublisher.Utc(req.NowUtc ?? DateTime.UtcNow)
                    .ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Signed = false,
            };
            // The values are validated before latest.json or its signature is touched, so an
            // invalid manifest leaves the old one in place.
            ValidationResult check = latest.Validate();
            if (!check.IsValid)
            {
                throw new InvalidOperationException("linux/latest.json would be invalid: " + string.Join("; ", check.Errors));
            }
            // These canonical bytes are both signed and written, so the .sig covers exactly the
            // file's content.
            byte[] canonical = latest.ToJson().ToCanonicalBytes();
            if (req.Signers.Count > 0)
            {
                string signatureFile = result.LatestFile + ".sig";
                AtomicFile.Write(signatureFile, ManifestSignature.Create(canonical, req.Signers));
                result.SignatureFile = signatureFile;
            }
            else if (File.Exists(result.LatestFile + ".sig"))
            {
                File.Delete(result.LatestFile + ".sig");
            }
            // latest.json is written last, after the archive and its .sha256 it points to.
            AtomicFile.Write(result.LatestFile, canonical);
            result.Latest = latest;
            return result;
        }
    }
}
