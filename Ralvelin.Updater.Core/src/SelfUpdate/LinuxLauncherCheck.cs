using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalveLin.Releases.Model;
using RalveLin.Releases.Publishing;
using RalveLin.Releases.Signing;
using Ralvelin.Updater.Core.Logging;
using Ralvelin.Updater.Core.Net;

namespace Ralvelin.Updater.Core.SelfUpdate
{
    /// <summary>
    /// Tells someone who runs the Linux launcher that a newer ralvelin-updater is on the server. It never
    /// installs anything: the notice points the reader at the installer page.
    /// </summary>
    public sealed class LinuxLauncherCheck
    {
        public const string LatestPath = "files/updater/linux/latest.json";
        public const string InstallPagePath = "install/";
        /// <summary>
        /// Caps both the release file and its signature download; anything larger is not read in
        /// full.
        /// </summary>
        const int MaxBytes = 64 * 1024;

        readonly ServerEndpoints _ep;
        readonly HttpFetcher _fetch;
        readonly List<TrustedKey> _keys;
        readonly IUpdaterLog _log;

        public LinuxLauncherCheck(ServerEndpoints ep, HttpFetcher fetch, IEnumerable<string> trustedKeysPem, IUpdaterLog log, string currentVersion)
        {
            _ep = ep;
            _fetch = fetch;
            // Blank entries are dropped, so an empty or all-blank key list leaves the count at
            // zero and signatures are not required by Evaluate.
            _keys = (trustedKeysPem ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => TrustedKey.FromPem(k)).ToList();
            _log = log;
            CurrentVersion = currentVersion;
        }

        public string CurrentVersion { get; }

        public Uri LatestUri { get { return new Uri(_ep.Base, LatestPath); } }
        public Uri DownloadPage { get { return new Uri(_ep.Base, InstallPagePath); } }

        /// <summary>Null on every error and "not published": the check gives up quietly.
        /// Only an offer comes back, never a download.</summary>
        public async Task<LinuxLauncherNotice> CheckAsync(CancellationToken ct)
        {
            try
            {
                // With allowNotFound a missing file comes back as null rather than an exception, which
                // is the "not published" case below.
                var bytes = await _fetch.GetBytesAsync(LatestUri, ct, allowNotFound: true, maxBytes: MaxBytes).ConfigureAwait(false);
                if (bytes == null)
                {
                    _log?.Write(LogLevel.Detail, "No Linux updater release published yet (linux/latest.json not found).");
                    return null;
                }
                // The signature sits next to the release file under the same name plus ".sig"; a
                // missing one comes back as null and Evaluate decides what that means.
                var sig = await _fetch.GetBytesAsync(new Uri(LatestUri.ToString() + ".sig"), ct, allowNotFound: true, maxBytes: MaxBytes).ConfigureAwait(false);

                UpdaterLatest latest;
                var refused = Evaluate(bytes, sig, out latest);
                if (refused != null)
                {
                    // Not silent: a refused manifest is logged, at the debug level only.
                    _log?.Write(LogLevel.Detail, "linux/latest.json ignored: " + refused);
                    return null;
                }
                // A version that does not parse sorts below a parsable CurrentVersion, so a bad
                // manifest version yields no notice.
                if (AppVersions.Compare(latest.Version, CurrentVersion) <= 0)
                {
                    _log?.Write(LogLevel.Detail, "ralvelin-updater is up to date (" + CurrentVersion + ").");
                    return null;
                }

                _log?.Write(LogLevel.Info, "A new ralvelin-updater is available: " + latest.Version + " (you have " + CurrentVersion + "), on " + DownloadPage + ".");
                return new LinuxLauncherNotice
                {
                    Version = latest.Version,
                    CurrentVersion = CurrentVersion,
                    DownloadPage = DownloadPage.ToString(),
                    Size = latest.Size,
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                _log?.Write(LogLevel.Detail, "Could not check for a newer ralvelin-updater: " + ex.Message);
                return null;
            }
        }

        /// <summary>The conditions a release file has to meet: it has to carry the release key, parse,
        /// point at a Linux updater archive on this server. Returns the reason it was refused, or null.
        /// The signature is checked before anything of the file is believed.</summary>
        public string Evaluate(byte[] bytes, byte[] sig, out UpdaterLatest latest)
        {
            latest = null;
            // With keys present a missing signature refuses; with no keys at all both signature
            // branches are passed over.
            if (sig == null && _keys.Count > 0)
            {
                return "not signed with the RalveLin team key";
            }
            if (sig != null && _keys.Count > 0)
            {
                SignatureCheck check;
                // A malformed signature surfaces as one of these exceptions and is turned into an
                // ordinary refusal rather than escaping.
                try { check = ManifestSignature.Verify(bytes, sig, _keys); }
                catch (Exception ex) when (ex is FormatException || ex is System.Security.Cryptography.CryptographicException || ex is InvalidDataException) { check = new SignatureCheck { Valid = false, Message = ex.Message }; }
                if (!check.Valid) { return "its signature does not match the RalveLin team key (" + check.Message + ")"; }
            }

            UpdaterLatest l;
            try { l = UpdaterLatest.Parse(bytes); }
            catch (FormatException ex) { return "not valid (" + ex.Message + ")"; }
            var v = l.Validate();
            if (!v.IsValid) { return "not valid (" + string.Join("; ", v.Errors) + ")"; }
            // Checked before the host test, so only a URL shaped like an own archive for this
            // version reaches it.
            if (!LinuxUpdaterArchive.IsOwnUrl(l.Url, l.Version)) { return "it does not point at a ralvelin-updater archive on this server (" + l.Url + ")"; }
            // Only absolute https URLs are compared by host; a URL that IsOwnUrl accepts in
            // another form passes without this check.
            if (l.Url.StartsWith("https://", StringComparison.Ordinal) && !string.Equals(new Uri(l.Url).Host, _ep.Base.Host, StringComparison.OrdinalIgnoreCase))
            {
                return "it points at another server (" + l.Url + ")";
            }
            latest = l;
            return null;
        }
    }
}
