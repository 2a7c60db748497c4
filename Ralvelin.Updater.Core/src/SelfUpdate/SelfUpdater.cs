using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Model;
using RalveLin.Releases.Signing;
using Ralvelin.Updater.Core.Logging;
using Ralvelin.Updater.Core.Model;
using Ralvelin.Updater.Core.Net;

namespace Ralvelin.Updater.Core.SelfUpdate
{
    /// <summary>Carries the reason a self-update was refused, so the caller can say it and carry on with
    /// the older copy.</summary>
    public sealed class SelfUpdateException : Exception
    {
        public SelfUpdateException(string message) : base(message) { }
    }

    /// <summary>What <c>latest.json</c> offers, once checked: the parsed, downloadable artifact and the
    /// address to fetch it from.</summary>
    public sealed class SelfUpdateOffer
    {
        public UpdaterLatest Latest { get; set; }
        public Uri DownloadUri { get; set; }

        /// <summary>True when <c>latest.json</c> carried a signature the release key checked. When it did
        /// not, the running and the new exe both have to carry an Authenticode signature; this flag
        /// records which of the two the offer relied on.</summary>
        public bool ReleaseKeySigned { get; set; }

        /// <summary>
        /// Throws when Latest is null, so an offer has to be built with Latest set.
        /// </summary>
        public string Version { get { return Latest.Version; } }
    }

    /// <summary>An update waiting for the next start: the <c>.exe</c> is already staged, and the pending
    /// update file records what it is. The current process does not carry it out itself (it is running,
    /// and Windows keeps the old copy open); <see cref="SelfUpdateSwap"/> does that at the next start.</summary>
    public sealed class PendingSelfUpdate
    {
        public string Version { get; set; }
        public string Sha256 { get; set; }
        /// <summary>The staged file, relative to the update folder. A name, never a path.</summary>
        public string File { get; set; }
        public string StagedAtUtc { get; set; }

        public static PendingSelfUpdate Load(UpdaterPaths p)
        {
            try
            {
                if (!System.IO.File.Exists(p.PendingUpdateFile)) { return null; }
                var j = Json.Json.ParseObject(System.IO.File.ReadAllText(p.PendingUpdateFile, System.Text.Encoding.UTF8));
                var r = new PendingSelfUpdate { Version = j.Str("version"), Sha256 = j.Str("sha256"), File = j.Str("file"), StagedAtUtc = j.Str("stagedAtUtc") };
                // A file name carrying a directory part is rejected, so FullPath always stays
                // inside the update folder.
                if (r.Version == null || r.Sha256 == null || r.File == null || r.File != Path.GetFileName(r.File)) { return null; }
                return r;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The staged exe's full path, resolved against the update folder.</summary>
        public string FullPath(UpdaterPaths p) { return Path.Combine(p.UpdateDir, File); }

        public void Save(UpdaterPaths p)
        {
            Directory.CreateDirectory(p.UpdateDir);
            // Written to a temporary file and then swapped in, so a crash mid-write leaves the old
            // pending file whole.
            var tmp = p.PendingUpdateFile + ".tmp";
            System.IO.File.WriteAllText(tmp, Json.Json.Write(new Json.JsonObject { ["version"] = Version, ["sha256"] = Sha256, ["file"] = File, ["stagedAtUtc"] = StagedAtUtc }, pretty: true), new System.Text.UTF8Encoding(false));
            // File.Replace needs the target to exist, hence the Move on the first save.
            if (System.IO.File.Exists(p.PendingUpdateFile)) { System.IO.File.Replace(tmp, p.PendingUpdateFile, null); }
            else { System.IO.File.Move(tmp, p.PendingUpdateFile); }
        }
    }

    /// <summary>Versions as the updater reads them: <c>0.2.1</c>, optionally with a pre-release tail
    /// (<c>0.2.1-rc.1</c>).</summary>
    public static class AppVersions
    {
        static readonly Regex Pattern = new Regex(@"^v?(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?(?:-([0-9A-Za-z.-]+))?$", RegexOptions.CultureInvariant);

        /// <summary>Parses <c>0.2.1</c> or <c>0.2.1-rc.1</c>. The pre-release is kept apart so 0.2.1 sorts
        /// after 0.2.1-rc.1.</summary>
        public static bool TryParse(string s, out Version v, out string pre)
        {
            v = null; pre = null;
            var m = Pattern.Match(s ?? "");
            if (!m.Success) { return false; }
            // A bare "0.2.1" becomes "0.2.1.0": both ends need a Revision, or [Version]"0.2.1" < [Version]"0.2.1.0".
            v = new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0);
            pre = m.Groups[5].Success ? m.Groups[5].Value : null;
            return true;
        }

        /// <summary>-1, 0 or 1. A string that does not parse sorts below one that does (a bad manifest
        /// field never "updates" you somewhere); two that do not parse are equal.</summary>
        public static int Compare(string a, string b)
        {
            Version va, vb; string pa, pb;
            bool oa = TryParse(a, out va, out pa), ob = TryParse(b, out vb, out pb);
            // oa.CompareTo(ob) gives 1 when only a parses, -1 when only b parses, 0 when neither
            // does.
            if (!oa || !ob) { return oa.CompareTo(ob); }
            int c = va.CompareTo(vb);
            if (c != 0) { return c; }
            if (pa == null && pb == null) { return 0; }
            if (pa == null) { return 1; }   // 0.2.1 is newer than 0.2.1-rc.1
            if (pb == null) { return -1; }
            // Pre-releases compare part by part, numbers by value, so "rc.10" sorts after "rc.2".
            string[] xa = pa.Split('.'), xb = pb.Split('.');
            for (int i = 0; i < Math.Min(xa.Length, xb.Length); i++)
            {
                int na, nb;
                int d = int.TryParse(xa[i], out na) && int.TryParse(xb[i], out nb) ? na.CompareTo(nb) : string.CompareOrdinal(xa[i], xb[i]);
                if (d != 0) { return Math.Sign(d); }
            }
            return xa.Length.CompareTo(xb.Length);
        }
    }

    /// <summary>
    /// Keeping the updater itself current: it checks <c>latest.json</c>, downloads, checks the SHA-256
    /// against the manifest, stages the new exe next to its own so the running process is untouched, and
    /// lets the next start carry it out, with a one-rung rollback. The swap itself is
    /// <see cref="SelfUpdateSwap"/>.
    /// </summary>
    public sealed class SelfUpdater
    {
        readonly ServerEndpoints _ep;
        readonly HttpFetcher _fetch;
        readonly UpdaterPaths _paths;
        readonly List<TrustedKey> _keys;
        readonly IAuthenticodeInspector _auth;
        readonly IUpdaterLog _log;

        /// <param name="currentExe">The running file, compared with the candidate's signer. Null
        /// when it is not a file (tests).</param>
        public SelfUpdater(ServerEndpoints ep, HttpFetcher fetch, UpdaterPaths paths, IEnumerable<string> trustedKeysPem, IAuthenticodeInspector auth, IUpdaterLog log, string currentVersion, string currentExe)
        {
            _ep = ep;
            _fetch = fetch;
            _paths = paths;
            _keys = (trustedKeysPem ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => TrustedKey.FromPem(k)).ToList();
            _auth = auth ?? new WindowsAuthenticodeInspector();
            _log = log;
            CurrentVersion = currentVersion;
            CurrentExe = currentExe;
        }

        public string CurrentVersion { get; }
        public string CurrentExe { get; }

        /// <summary><c>latest.json</c>, or <c>latest-&lt;channel&gt;.json</c> for another channel.</summary>
        public static string LatestFileName(string channel)
        {
            // A null, empty or "stable" channel all map to the plain latest.json; "beta" gives
            // latest-beta.json.
            return string.IsNullOrEmpty(channel) || channel == "stable" ? "latest.json" : "latest-" + channel + ".json";
        }

        /// <summary>The update waiting for the next start, or null when there is none, it is not newer
        /// than what is running, or its staged file is gone.</summary>
        public PendingSelfUpdate Pending
        {
            get
            {
                var pr = PendingSelfUpdate.Load(_paths);
                // A pending entry no newer than the running version, or whose staged file is gone,
                // is treated as absent.
                if (pr == null || AppVersions.Compare(pr.Version, CurrentVersion) <= 0 || !File.Exists(pr.FullPath(_paths))) { return null; }
                return pr;
            }
        }

        /// <summary>Checks <c>latest.json</c>: null when there is nothing newer (including when that
        /// version was skipped). <c>latest.json</c> itself has to carry the RalveLin release key when the
        /// build knows it; without that, the new exe has to carry an Authenticode signature from the same
        /// signer as the running copy.</summary>
        public async Task<SelfUpdateOffer> CheckAsync(string channel, string skippedVersion, CancellationToken ct)
        {
            // A channel manifest that is not there falls back to latest.json.
            var name = LatestFileName(channel);
            var uri = new Uri(_ep.Base, "files/updater/" + name);
            var bytes = await _fetch.GetBytesAsync(uri, ct, allowNotFound: true, maxBytes: 64 * 1024).ConfigureAwait(false);
            // The fallback fetches a separate endpoint, and the signature below is then read next
            // to whichever file was used.
            if (bytes == null && name != "latest.json") { uri = _ep.UpdaterLatest; bytes = await _fetch.GetBytesAsync(uri, ct, allowNotFound: true, maxBytes: 64 * 1024).ConfigureAwait(false); }
            if (bytes == null) { _log?.Write(LogLevel.Detail, "No updater release published yet (latest.json not found)."); return null; }

            var sig = await _fetch.GetBytesAsync(new Uri(uri.ToString() + ".sig"), ct, allowNotFound: true, maxBytes: 64 * 1024).ConfigureAwait(false);
            // No key compiled in: do not refuse.
            if (sig == null && _keys.Count > 0) { throw new SelfUpdateException("The updater release file (latest.json) is not signed with the RalveLin team key. Ignored."); }
            bool releaseKeySigned = false;
            if (sig != null)
            {
                if (_keys.Count == 0) { _log?.Write(LogLevel.Detail, "latest.json is signed, but this build has no release key to check it."); }
                else
                {
                    SignatureCheck check;
                    try { check = ManifestSignature.Verify(bytes, sig, _keys); }
                    catch (Exception ex) when (ex is FormatException || ex is System.Security.Cryptography.CryptographicException || ex is InvalidDataException || ex is ManifestFormatException) { check = new SignatureCheck { Valid = false, Message = ex.Message }; }
                    if (!check.Valid) { throw new SelfUpdateException("The updater release file (latest.json) has a signature that does not match the RalveLin team key (" + check.Message + "). Ignored."); }
                    releaseKeySigned = true;
                }
            }

            UpdaterLatest latest;
            try { latest = UpdaterLatest.Parse(bytes); }
            catch (Exception ex) when (ex is FormatException || ex is ManifestFormatException || ex is RalveLin.Releases.Json.JsonParseException)
            { throw new SelfUpdateException("latest.json is not valid: " + ex.Message); }
            var v = latest.Validate();
            if (!v.IsValid) { throw new SelfUpdateException("latest.json is not valid: " + string.Join("; ", v.Errors)); }

            // Checked before the skip test: an up-to-date copy logs "up to date" even when a
            // skipped version is set.
            if (AppVersions.Compare(latest.Version, CurrentVersion) <= 0)
            { _log?.Write(LogLevel.Detail, "The updater is up to date (" + CurrentVersion + ")."); return null; }
            // Every version up to and including the skipped one is passed over; only a strictly
            // newer release is offered again.
            if (!string.IsNullOrEmpty(skippedVersion) && AppVersions.Compare(latest.Version, skippedVersion) <= 0)
            { _log?.Write(LogLevel.Detail, "Updater " + latest.Version + " skipped (you rolled back from it)."); return null; }

            var file = ResolveUrl(latest.Url);
            _log?.Write(LogLevel.Info, "A new version of this updater is available: " + latest.Version + " (you have " + CurrentVersion + ").");
            return new SelfUpdateOffer { Latest = latest, DownloadUri = file, ReleaseKeySigned = releaseKeySigned };
        }

        /// <summary>The exe's address: an absolute one has to point at the same server, and the file name
        /// has to look like one of ours, which is the guard against a manifest pointing this program at
        /// somebody else's file.</summary>
        public Uri ResolveUrl(string url)
        {
            Uri uri;
            // A root-relative path is resolved against the server base, so it cannot leave that
            // host.
            if (url.StartsWith("/", StringComparison.Ordinal)) { uri = new Uri(_ep.Base, url.TrimStart('/')); }
            else if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, _ep.Base.Host, StringComparison.OrdinalIgnoreCase))
            { throw new SelfUpdateException("latest.json points outside the RalveLin server (" + url + "); refused."); }
            // The last path segment is unescaped before matching, so an encoded name is judged by
            // its decoded form.
            var name = Uri.UnescapeDataString(uri.Segments.Last());
            if (!ExeName.IsMatch(name)) { throw new SelfUpdateException("latest.json points at an unexpected file name (" + name + "); refused."); }
            return uri;
        }

        /// <summary>Downloads, checks and stages: reports the download size as it arrives, writes nothing
        /// into the install. The next start carries the staged file out.</summary>
        public async Task<PendingSelfUpdate> DownloadAsync(SelfUpdateOffer offer, IProgress<long> progress, CancellationToken ct)
        {
            // A repeated check staged the same thing already: keep it, do not pull it a second time.
            var pr = Pending;
            // Both version and SHA-256 have to match; a republished build under the same version
            // is downloaded again.
            if (pr != null && pr.Version == offer.Version && pr.Sha256 == offer.Latest.Sha256) { return pr; }

            Directory.CreateDirectory(_paths.UpdateDir);
            var fileName = Uri.UnescapeDataString(offer.DownloadUri.Segments.Last());
            var part = Path.Combine(_paths.UpdateDir, fileName + ".part");
            var final = Path.Combine(_paths.UpdateDir, fileName);

            long done = 0;
            // progress receives the running total, not each chunk; chunks of 100 and 50 report 100
            // and then 150.
            await _fetch.DownloadResumableAsync(offer.DownloadUri, part, offer.Latest.Size, n => { done += n; progress?.Report(done); }, ct).ConfigureAwait(false);
            var sha = Sha256Util.OfFile(part);
            // The hash is checked on the .part file, so a mismatching download never takes the
            // final name.
            if (sha != offer.Latest.Sha256)
            {
                TryDelete(part);
                throw new SelfUpdateException("The downloaded updater does not match latest.json (SHA-256 " + sha + ", expected " + offer.Latest.Sha256 + "). It was deleted.");
            }
            // An earlier file with the same name is removed because File.Move fails when the
            // target exists.
            TryDelete(final);
            File.Move(part, final);

            // A missing running exe counts as unsigned, so without a release-key signature the
            // candidate is always refused.
            var runningInfo = CurrentExe != null && File.Exists(CurrentExe) ? _auth.Inspect(CurrentExe) : AuthenticodeInfo.Unsigned("running exe not found");
            var candidateInfo = _auth.Inspect(final);
            string refusal = AuthenticodeInfo.CheckSameSigner(runningInfo, candidateInfo);
            // latest.json claims a signature; the exe does not carry one: refuse.
            if (refusal == null && offer.Latest.Signed && !candidateInfo.Valid) { refusal = "latest.json says the new updater is signed, but it is not (" + candidateInfo.Status + ")"; }
            // No release key signature was checked and either exe lacks a valid Authenticode signature:
            // refuse, fail closed.
            else if (refusal == null && !offer.ReleaseKeySigned && (!runningInfo.Valid || !candidateInfo.Valid))
            { refusal = "neither latest.json (release key) nor the exe (Authenticode) carries a signature this updater can check"; }
            if (refusal != null)
            {
                TryDelete(final);
                throw new SelfUpdateException("The new updater was refused: " + refusal + ". It was deleted; this version keeps working.");
            }

            // Saved only after every check passes, so the pending update file never names an
            // unchecked exe.
            var pending = new PendingSelfUpdate { Version = offer.Version, Sha256 = sha, File = fileName, StagedAtUtc = DateTime.UtcNow.ToString("o") };
            pending.Save(_paths);

            // Leftovers from earlier attempts: only the one named in the pending update file is kept.
            foreach (var f in Directory.GetFiles(_paths.UpdateDir, "LotRMPUpdater-*.exe").Where(f => !string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase)))
            { TryDelete(f); }

            _log?.Write(LogLevel.Info, "Updater " + offer.Version + " downloaded and checked (SHA-256" + (offer.ReleaseKeySigned ? ", release-key signature" : "") + (candidateInfo.Valid ? ", Authenticode " + candidateInfo.Subject : "") + "). It replaces this one at the next start.");
            return pending;
        }

        static void TryDelete(string f)
        { try { if (File.Exists(f)) { File.Delete(f); } } catch (Exception) { } }

        static readonly Regex ExeName = new Regex(@"^LotRMPUpdater-[0-9A-Za-z.\-]+\.exe$", RegexOptions.CultureInvariant);
    }
}
