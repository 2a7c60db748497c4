using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Json;
using RalveLin.Releases.Model;
using RalveLin.Releases.Signing;

namespace RalveLin.Releases.Publishing;

/// What UpdaterInstaller.Apply/ApplyLinux did.
public sealed class UpdaterApplyResult
{
    public string LatestFile { get; set; }
    public string Version { get; set; }
    public string PreviousVersion { get; set; }
    public bool AlreadyLive { get; set; }
    public string SignedBy { get; set; }
}

/// <summary>
/// Installs a SIGNED updater release into server/files/updater/ - the other half of
/// publish-updater (which writes the team-key-signed pair): latest.json + its detached
/// signature + the versioned EXE (+ .sha256) side by side, URL /files/updater/&lt;name&gt;. Nothing
/// is copied unless latest.json verifies with a trusted key, so a stock client never sees an
/// unsigned updater.
/// Per channel: pass the channel's latest.json and its own versioned exe will be installed
/// next to the signed pair. Old versioned exes stay in the folder.
/// A DOWNGRADE (see CompareVersions) or the same version with other bytes is refused without force.
/// </summary>
public static class UpdaterInstaller
{
    /// <summary>
    /// This allows latest.json or latest-&lt;channel&gt;.json, where the channel starts with a
    /// lowercase letter and has at most 32 characters; anything else is never installed.
    /// </summary>
    static readonly Regex LatestName = new Regex(@"^latest(-[a-z][a-z0-9-]{0,31})?\.json$", RegexOptions.CultureInvariant);

    /// Every signed latest manifest in an updater source folder: latest.json (stable) plus
    /// latest-&lt;channel&gt;.json for the other channels.
    /// Nothing inside is trusted by being here - Apply verifies each one.
    public static IEnumerable<string> LatestFiles(string srcDir)
    {
        if (!Directory.Exists(srcDir)) return Array.Empty<string>();
        return Directory.GetFiles(srcDir, "latest*.json")
            .Where(f => LatestName.IsMatch(Path.GetFileName(f)))
            .OrderBy(f => f, StringComparer.Ordinal);
    }

    /// The Linux updater's latest.json in an updater source folder (its linux/ subfolder),
    /// or null when there is none.
    public static string LinuxLatestFile(string srcUpdaterDir)
    {
        var path = Path.Combine(srcUpdaterDir, "linux", UpdaterPublisher.LatestFileName("stable"));
        return File.Exists(path) ? path : null;
    }

    /// Installs a signed latest.json / latest-&lt;channel&gt;.json with its versioned installer exe.
    public static UpdaterApplyResult Apply(string srcLatestFile, string updaterDir,
                                           IList<TrustedKey> trusted, bool force = false)
    {
        var srcName = Path.GetFileName(srcLatestFile);
        if (!LatestName.IsMatch(srcName))
            throw new ArgumentException(srcName + " is not latest.json / latest-<channel>.json");
        return Install(srcLatestFile, updaterDir, trusted, force,
            UpdaterPublisher.ExeFileName,
            latest =>
            {
                // Accept only this server's own place for the exe: the relative path, or an
                // https URL on any host that ends in it.
                var own = "/files/updater/" + UpdaterPublisher.ExeFileName(latest.Version);
                // An https URL is accepted only if its first slash after the scheme starts the own
                // path, so the host part has no path segments before /files/updater/.
                return latest.Url == own
                    || (latest.Url.StartsWith("https://", StringComparison.Ordinal)
                        && latest.Url.EndsWith(own, StringComparison.Ordinal)
                        && latest.Url.IndexOf('/', 8) == latest.Url.Length - own.Length)
                    ? null : own;
            },
            null);
    }

    /// Installs the Linux updater's signed latest.json and its archive. The Linux updater
    /// has no channels: only latest.json is accepted, and the archive is inspected before
    /// it goes live.
    public static UpdaterApplyResult ApplyLinux(string srcLatestFile, string linuxDir,
                                                IList<TrustedKey> trusted,
                                                bool force = false)
    {
        var srcName = Path.GetFileName(srcLatestFile);
        // Linux has no release channels: refuse any other latest-*.json.
        if (srcName != UpdaterPublisher.LatestFileName("stable"))
            throw new ArgumentException(srcName + " is not latest.json (the Linux updater has no channels)");
        return Install(srcLatestFile, linuxDir, trusted, force,
            LinuxUpdaterArchive.FileName,
            latest =>
            {
                // Only the URL this server hands out for that version is accepted.
                return LinuxUpdaterArchive.IsOwnUrl(latest.Url, latest.Version)
                    ? null : LinuxUpdaterArchive.UrlPath(latest.Version);
            },
            (bytes, latest) =>
            {
                LinuxUpdaterArchive.Inspect(bytes, latest.Version);
            });
    }

    /// The shared signed-updater install: verify up front, hash-check the sibling payload
    /// against the signed manifest, refuse an older-than-live latest (no downgrade, no
    /// replace-by-bytes without force), then write the versioned payload, its hash file,
    /// the detached signature and latest.json. <paramref name="payloadName"/> is the
    /// versioned file the server side serves, <paramref name="urlProblem"/> the expected URL
    /// when the manifest's one is wrong, <paramref name="payloadCheck"/> an extra inspection
    /// of the bytes before they go live.
    static UpdaterApplyResult Install(string srcLatestFile, string updaterDir,
                                      IList<TrustedKey> trusted, bool force,
                                      Func<string, string> payloadName, Func<UpdaterLatest, string> urlProblem,
                                      Action<byte[], UpdaterLatest> payloadCheck)
    {
        var srcName = Path.GetFileName(srcLatestFile);
        // Every check below runs before the first write, so a refused release leaves updaterDir
        // untouched.
        if (trusted == null || trusted.Count == 0) throw new InvalidOperationException("no trusted public key to check latest.json with");
        var srcDir = Path.GetDirectoryName(Path.GetFullPath(srcLatestFile));
        var latestBytes = File.ReadAllBytes(srcLatestFile);
        var sigPath = srcLatestFile + ".sig";
        if (!File.Exists(sigPath))
            throw new InvalidOperationException(srcName + " has no " + srcName + ".sig: an unsigned updater release is never installed");
        var check = ManifestSignature.Verify(latestBytes, File.ReadAllBytes(sigPath), trusted);
        if (!check.Valid)
            throw new InvalidOperationException(srcName + ": the signature does not verify with the server's public key (" + check.Message + ")");
        var latest = UpdaterLatest.Parse(latestBytes);
        var valid = latest.Validate();
        if (!valid.IsValid) throw new InvalidDataException(srcName + " is invalid: " + string.Join("; ", valid.Errors));
        var wrong = urlProblem(latest);
        if (wrong != null) throw new InvalidDataException(srcName + ": url " + latest.Url + " is not this server's " + wrong);
        var payloadFile = payloadName(latest.Version);
        var payloadSrc = Path.Combine(srcDir, payloadFile);
        if (!File.Exists(payloadSrc)) throw new FileNotFoundException(payloadFile + " is not next to " + srcName, payloadSrc);
        var payloadBytes = File.ReadAllBytes(payloadSrc);
        // The signature covers the SHA-256 of this exact file: never put a payload on the
        // server that the signed manifest does not describe.
        if (payloadBytes.LongLength != latest.Size || Sha256Util.Of(payloadBytes) != latest.Sha256)
            throw new InvalidDataException(payloadFile + " does not match the signed " + srcName + " (size or SHA-256)");
        if (payloadCheck != null)
        {
            // Only InvalidDataException is reworded with the file name; any other exception from
            // the inspection passes through unchanged.
            try { payloadCheck(payloadBytes, latest); }
            catch (InvalidDataException e) { throw new InvalidDataException(payloadFile + ": " + e.Message); }
        }

        var result = new UpdaterApplyResult { LatestFile = Path.Combine(updaterDir, srcName), Version = latest.Version, SignedBy = check.Message };
        if (File.Exists(result.LatestFile))
        {
            // The live file already carries these exact verified bytes: there is nothing to
            // do, and no downgrade to hold back.
            var liveBytes = File.ReadAllBytes(result.LatestFile);
            // This short-circuit needs both identical bytes and a live signature that still
            // verifies; otherwise the downgrade checks below run as usual.
            if (liveBytes.SequenceEqual(latestBytes) && File.Exists(result.LatestFile + ".sig")
                && ManifestSignature.Verify(liveBytes, File.ReadAllBytes(result.LatestFile + ".sig"), trusted).Valid)
            {
                result.AlreadyLive = true;
                result.PreviousVersion = latest.Version;
                return result;
            }
            UpdaterLatest live = null;
            try { live = UpdaterLatest.Parse(liveBytes); }
            catch (Exception e) when (e is FormatException || e is ManifestFormatException) { /* the old file is not parseable: replace it */ }
            result.PreviousVersion = live == null ? null : live.Version;
            // A live file that cannot be parsed counts as older, so it is replaced without force.
            var vsLive = live == null ? 1 : CompareVersions(latest.Version, live.Version);
            if (vsLive < 0 && !force)
                throw new InvalidOperationException("updater " + latest.Version + " is older than the live " + live.Version + ": refused (no downgrade without --force)");
            if (vsLive == 0 && live.Sha256 != latest.Sha256 && !force)
                throw new InvalidOperationException("updater " + latest.Version + " is already live with OTHER bytes: bump the version (or --force)");
        }
        // The versioned payload for a version: the same name means the same bytes. The path
        // is computed, never taken from latest.json (traversal guard by construction).
        var payloadDst = Path.Combine(updaterDir, payloadFile);
        // This refusal is skipped with force, and then the write below overwrites the differing
        // payload.
        if (File.Exists(payloadDst) && Sha256Util.OfFile(payloadDst, null) != latest.Sha256 && !force)
            throw new InvalidOperationException(payloadFile + " is already on the server with other bytes: bump the version (or --force)");

        Directory.CreateDirectory(updaterDir);
        if (!File.Exists(payloadDst) || Sha256Util.OfFile(payloadDst, null) != latest.Sha256)
            AtomicFile.Write(payloadDst, payloadBytes);
        // The .sha256 file and the signature are rewritten every time, so they match the installed
        // latest.json even after a forced overwrite.
        AtomicFile.Write(payloadDst + ".sha256", System.Text.Encoding.ASCII.GetBytes(
            Sha256SumFile.Format(latest.Sha256, payloadFile)));
        AtomicFile.Write(result.LatestFile + ".sig", File.ReadAllBytes(sigPath));
        // latest.json goes live LAST, only after everything it points at exists: it is the
        // file that turns the new version on.
        AtomicFile.Write(result.LatestFile, latestBytes);
        return result;
    }

    /// Compares dotted numeric versions; a version without a -tag sorts after the same
    /// version with one, and tags compare ordinally.
    public static int CompareVersions(string a, string b)
    {
        // Each part is parsed with long.Parse, so a non-numeric part throws. Missing parts count
        // as 0, so 1.2 equals 1.2.0, and 1.10 is newer than 1.9.
        string tag;
        var x = SplitVersion(a, out tag); var y = SplitVersion(b, out var tag2);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var xi = i < x.Length ? long.Parse(x[i], System.Globalization.CultureInfo.InvariantCulture) : 0;
            var yi = i < y.Length ? long.Parse(y[i], System.Globalization.CultureInfo.InvariantCulture) : 0;
            if (xi != yi) return xi.CompareTo(yi);
        }
        if (tag == null && tag2 == null) return 0;
        // A release without a tag sorts after the same version with one, so 2.0 is newer than
        // 2.0-beta.
        if (tag == null) return 1;
        if (tag2 == null) return -1;
        return string.CompareOrdinal(tag, tag2);
    }

    internal static string[] SplitVersion(string v, out string tag)
    {
        // The split is at the first dash only, so in 1.0-rc-2 the tag is rc-2.
        var dash = v.IndexOf('-');
        tag = dash < 0 ? null : v.Substring(dash + 1);
        return (dash < 0 ? v : v.Substring(0, dash)).Split('.');
    }
}
