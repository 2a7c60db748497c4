using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using RalveLin.Releases.Chunking;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Json;
using RalveLin.Releases.Model;
using RalveLin.Releases.Signing;

namespace RalveLin.Releases.Publishing
{
    /// <summary>Everything needed to publish (or plan) one release.</summary>
    public sealed class PublishRequest
    {
        public string ReleasesRoot { get; set; }
        public List<ModuleSource> Modules { get; set; } = new List<ModuleSource>();
        public string Channel { get; set; } = "stable";
        public string GameMinVersion { get; set; }
        public string GameMaxVersion { get; set; }
        public SortedDictionary<string, string> Notes { get; set; } = new SortedDictionary<string, string>(StringComparer.Ordinal);
        public string BaseUrl { get; set; }
        public string PublishedBy { get; set; } = "ralvelin-publish";
        public int Threads { get; set; } = Math.Min(Environment.ProcessorCount, 8);
        /// <summary>
        /// The keys that sign the release. Empty only for a pending publish
        /// (Pending = true), which is signed later.
        /// </summary>
        public List<ReleaseSigner> Signers { get; set; } = new List<ReleaseSigner>();
        public List<TrustedKey> TrustedKeys { get; set; } = new List<TrustedKey>();
        /// <summary>Publish unsigned and do not move the channel.</summary>
        public bool Pending { get; set; }
        public bool UpdateChannel { get; set; } = true;
        public bool VerifyAfterPublish { get; set; } = true;
        /// <summary>Pin the release time (reproducible tests); null = now, UTC.</summary>
        public DateTime? NowUtc { get; set; }
        public IProgress<ProcessProgress> Progress { get; set; }
        public IProgress<string> Log { get; set; }
    }

    public sealed class PlanResult
    {
        public ReleaseManifest Manifest { get; set; }
        public ReleaseDiff Diff { get; set; }
        /// <summary>Result of verifying the signature on the channel's current release.</summary>
        public SignatureCheck CurrentSignature { get; set; }
        public List<string> Warnings { get; } = new List<string>();
        public long BytesHashed { get; set; }
        public int FilesHashed { get; set; }
        public TimeSpan HashElapsed { get; set; }
    }

    public sealed class PublishResult
    {
        public string ReleaseId { get; set; }
        public string ReleaseDir { get; set; }
        public PlanResult Plan { get; set; }
        public long WrittenObjects { get; set; }
        public long WrittenBytes { get; set; }
        public long LinkedObjects { get; set; }
        public long LinkedBytes { get; set; }
        public long CopiedObjects { get; set; }
        public ReleaseVerification Verification { get; set; }
        public bool ChannelUpdated { get; set; }
        public bool Pending { get; set; }
        public TimeSpan Elapsed { get; set; }
    }

    /// <summary>
    /// Take a module folder, produce (and optionally write) a release.
    ///
    /// Plan-first philosophy: Plan is dry-run, Publish writes into a staging
    /// directory and moves it into place, and a failed verification
    /// leaves the channel exactly where it was.
    /// </summary>
    public static class ReleasePublisher
    {
        /// <summary>Dry run: compute what would be published, touch nothing.</summary>
        public static PlanResult Plan(PublishRequest req, bool exact)
        {
            return Build(req, exact ? ProcessMode.PlanExact : ProcessMode.PlanFast, null, out _);
        }

        public static PublishResult Publish(PublishRequest req)
        {
            bool pending = req.Pending;
            // Signed and pending publishes are mutually exclusive: a normal publish needs at least
            // one key, a pending one must have none.
            if (!pending && (req.Signers == null || req.Signers.Count == 0))
                throw new InvalidOperationException("publish needs at least one signing key (or --pending: the team signs it on a PC)");
            if (pending && req.Signers != null && req.Signers.Count > 0)
                throw new InvalidOperationException("--pending publishes WITHOUT a key: do not give one");
            var sw = Stopwatch.StartNew();
            Directory.CreateDirectory(req.ReleasesRoot);
            // The staging folder sits under the releases root so the final Directory.Move is a
            // rename on the same volume rather than a copy.
            string staging = Path.Combine(req.ReleasesRoot,
                ".staging-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(staging);
            try
            {
                PlanResult plan = Build(req, ProcessMode.Publish, staging, out ObjectStore store);
                ReleaseManifest m = plan.Manifest;
                byte[] manifestBytes = ManifestCodec.ToCanonicalBytes(m);
                File.WriteAllBytes(Path.Combine(staging, ReleaseFolder.ManifestFile), manifestBytes);
                // A pending release carries no signature; it is signed later
                // on a machine that holds the key. An unsigned folder on the
                // share cannot be trusted, which is the point for a draft.
                if (!pending)
                {
                    byte[] sig = ManifestSignature.Create(manifestBytes, req.Signers);
                    // The fresh signature is verified against the signers' own public keys before
                    // it is written, so a bad key or signer fails before anything is moved into
                    // place.
                    var self = ManifestSignature.Verify(manifestBytes, sig,
                        req.Signers.Select(s => new TrustedKey(s.Spki)));
                    if (!self.Valid) throw new InvalidOperationException("self-check of the new signature failed: " + self.Message);
                    File.WriteAllBytes(Path.Combine(staging, ReleaseFolder.SignatureFile), sig);
                }
                string releasesRoot = req.ReleasesRoot;
                string finalDir = Path.Combine(releasesRoot, m.ReleaseId);
                // Release ids are content- and time-derived; an existing folder means the same
                // modules were published in the same second, and it is never overwritten.
                if (Directory.Exists(finalDir))
                    throw new IOException("release folder " + finalDir + " already exists");
                Directory.Move(staging, finalDir);
                // Cleared after the move so the finally block does not delete the now-final
                // release.
                staging = null;
                var pub = new PublishResult
                {
                    ReleaseId = m.ReleaseId, ReleaseDir = finalDir, Plan = plan,
                    WrittenObjects = store.WrittenObjects, WrittenBytes = store.WrittenBytes,
                    LinkedObjects = store.LinkedObjects, LinkedBytes = store.LinkedBytes,
                    CopiedObjects = store.CopiedObjects
                };
                if (req.VerifyAfterPublish)
                {
                    req.Log?.Report("verifying " + m.ReleaseId + " (decode + hash every object)...");
                    // Verification trusts only the signers' keys here, not req.TrustedKeys; for a
                    // pending release the last argument lets it pass without a signature.
                    List<TrustedKey> keys = (req.Signers ?? Enumerable.Empty<ReleaseSigner>()).Select(s => new TrustedKey(s.Spki)).ToList();
                    pub.Verification = ReleaseVerifier.Verify(finalDir, keys,
                        req.Threads, null, !pending);
                    if (!pub.Verification.Ok)
                    {
                        // A release that fails its own check gets a name that
                        // says so, and the channel does not move.
                        string failedDir = Path.Combine(releasesRoot, ".failed-" + m.ReleaseId);
                        // Renaming to ".failed-" keeps the folder for inspection while removing it
                        // from the release-id name that SetChannel looks for.
                        Directory.Move(finalDir, failedDir);
                        throw new InvalidDataException("the new release failed verification and was moved to " + failedDir + ": " +
                            string.Join("; ", pub.Verification.Errors.Take(5)));
                    }
                }
                if (pending)
                {
                    // Unsigned and unlisted: no channel points at it until it
                    // is reviewed and signed. Not a channel move, not an index
                    // rewrite.
                    PendingMarker.Write(releasesRoot, new PendingMarker
                    {
                        ReleaseId = m.ReleaseId, Channel = m.Channel,
                        PublishedAt = m.PublishedAt, PublishedBy = m.PublishedBy
                    });
                    pub.Pending = true;
                }
                else if (req.UpdateChannel)
                {
                    // The channel moves only after the folder is in place and, when enabled,
                    // verified, so a failure above leaves channels.json untouched.
                    SetChannel(releasesRoot, m.Channel, m.ReleaseId);
                    pub.ChannelUpdated = true;
                }
                pub.Elapsed = sw.Elapsed;
                return pub;
            }
            finally
            {
                if (staging != null && Directory.Exists(staging))
                {
                    // Cleanup failures are swallowed so they do not mask the exception that left
                    // the staging folder behind.
                    try { Directory.Delete(staging, true); } catch (IOException) { /* leave it */ }
                }
            }
        }

        /// <summary>A pinned NowUtc in UTC: a local time is converted, one of unspecified kind is taken as UTC.</summary>
        internal static DateTime Utc(DateTime t)
        {
            return (t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t).ToUniversalTime();
        }

        /// <summary>
        /// The shared build step: hash the modules in the given mode, assemble
        /// and validate the manifest, diff against the current release.
        /// </summary>
        static PlanResult Build(PublishRequest req, ProcessMode mode, string staging, out ObjectStore store)
        {
            if (req.Modules.Count == 0) throw new InvalidOperationException("no module folder given");
            if (!ManifestValidator.ChannelPattern.IsMatch(req.Channel ?? string.Empty))
                throw new ArgumentException("bad channel name '" + req.Channel + "'");
            var plan = new PlanResult();
            ReleaseFolder current = null;
            Dictionary<string, ObjectRef> oldObjects = null;
            string oldId = ChannelIndex.Load(Path.Combine(req.ReleasesRoot, ReleaseFolder.ChannelsFile)).Get(req.Channel);
            // The current release's signature is checked against the known
            // keys; a failed check is reported as a warning.
            if (oldId != null)
            {
                current = ReleaseFolder.Open(Path.Combine(req.ReleasesRoot, oldId));
                // Both the configured trusted keys and the current signers count, so re-signing
                // with the same key validates the previous release.
                List<TrustedKey> trusted = req.TrustedKeys.Concat((req.Signers ?? Enumerable.Empty<ReleaseSigner>()).Select(s => new TrustedKey(s.Spki))).ToList();
                // An empty key list and a missing signature are reported as invalid but only
                // produce a warning; the plan still proceeds.
                plan.CurrentSignature = trusted.Count == 0 ? new SignatureCheck { Valid = false, Message = "not checked (no key given)" } :
                    (current.SignatureBytes != null
                        ? ManifestSignature.Verify(current.ManifestBytes, current.SignatureBytes, trusted)
                        : new SignatureCheck { Valid = false, Message = "missing" });
                if (!plan.CurrentSignature.Valid)
                    plan.Warnings.Add("current release " + oldId + " signature: " + plan.CurrentSignature.Message);
                // The previous release's objects feed the diff; this reads every chunk index of
                // that release.
                oldObjects = current.CollectObjects();
            }
            store = new ObjectStore(req.ReleasesRoot, staging);
            var newObjects = new Dictionary<string, ObjectRef>(StringComparer.Ordinal);
            var modules = new List<ManifestModule>();
            var sw = Stopwatch.StartNew();
            foreach (ModuleSource src in req.Modules)
            {
                req.Log?.Report("reading " + src.Folder + " (" + src.Role + ")");
                ProcessedModule pm = ModuleProcessor.Process(src, store, mode, req.Threads, req.Progress, default(CancellationToken));
                // Warnings about excluded files are dropped as routine; the rest are prefixed with
                // the module folder.
                plan.Warnings.AddRange(pm.Warnings.Where(w => !w.StartsWith("excluded:", StringComparison.Ordinal))
                    .Select(w => pm.Module.Folder + ": " + w));
                plan.BytesHashed += pm.BytesHashed;
                plan.FilesHashed += pm.Module.Files.Count;
                // Keep the workshop item of the module in the current release
                // when the folder does not give one.
                ManifestModule prev = current?.Manifest.FindModule(pm.Module.Id);
                if (pm.Module.WorkshopItem == null && prev != null) pm.Module.WorkshopItem = prev.WorkshopItem;
                modules.Add(pm.Module);
                // Later modules overwrite earlier entries for the same hash, which is harmless
                // since the key is the content hash.
                foreach (KeyValuePair<string, ObjectRef> kv in pm.Objects) newObjects[kv.Key] = kv.Value;
            }
            plan.HashElapsed = sw.Elapsed;

            // NowUtc is converted to UTC in case a local time is pinned; both the timestamp and
            // the id derive from this single value.
            DateTime now = Utc(req.NowUtc ?? DateTime.UtcNow);
            var manifest = new ReleaseManifest
            {
                Channel = req.Channel,
                PublishedAt = now.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                PublishedBy = req.PublishedBy,
                Game = new GameRange
                {
                    MinVersion = req.GameMinVersion ?? current?.Manifest.Game?.MinVersion,
                    MaxVersion = req.GameMaxVersion ?? current?.Manifest.Game?.MaxVersion
                },
                Notes = req.Notes ?? new SortedDictionary<string, string>(StringComparer.Ordinal),
                Modules = modules,
                Endpoints = req.BaseUrl != null
                    ? new ReleaseEndpoints { Base = req.BaseUrl.TrimEnd('/') }
                    : current?.Manifest.Endpoints
            };
            // The id is content-derived: timestamp plus the hash of the modules
            // array. The same modules published in the same second get the same id.
            string modulesFingerprint = Sha256Util.Of(
                new JsonArray(ManifestCodec.ToJson(manifest)["modules"].AsArray()).ToCanonicalBytes()).Substring(0, 8);
            manifest.ReleaseId = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + modulesFingerprint;

            // A plain dry run skips validation; PlanExact and Publish modes throw on an invalid
            // manifest before anything is written.
            if (mode != ProcessMode.PlanFast)
            {
                ValidationResult v = ManifestValidator.Validate(manifest);
                plan.Warnings.AddRange(v.Warnings);
                if (!v.IsValid)
                    throw new InvalidDataException("the manifest would be invalid:" + Environment.NewLine + string.Join(Environment.NewLine, v.Errors));
            }
            plan.Manifest = manifest;
            plan.Diff = ReleaseDiff.Compute(current?.Manifest, oldObjects, manifest, newObjects);
            return plan;
        }

        /// <summary>
        /// Point a channel at a release: a whole-file atomic replace of the
        /// channel index.
        /// </summary>
        public static void SetChannel(string releasesRoot, string channel, string releaseId)
        {
            // Both names are pattern-checked before being used as path segments and as keys in
            // channels.json.
            if (!ManifestValidator.ChannelPattern.IsMatch(channel) || !ManifestValidator.ReleaseIdPattern.IsMatch(releaseId))
                throw new ArgumentException("bad channel or release id");
            if (!File.Exists(Path.Combine(releasesRoot, releaseId, ReleaseFolder.ManifestFile)))
                throw new FileNotFoundException("release " + releaseId + " does not exist in " + releasesRoot);
            string path = Path.Combine(releasesRoot, ReleaseFolder.ChannelsFile);
            // Load-modify-write: two publishers setting channels at once can lose one update,
            // since only the file replace itself is atomic.
            ChannelIndex idx = ChannelIndex.Load(path);
            idx.Channels[channel] = releaseId;
            AtomicFile.Write(path, idx.ToBytes());
        }
    }

    /// <summary>
    /// Whole-file replace on network storage: write a unique temp file in the
    /// same directory, flush, then File.Replace over the old file (or
    /// File.Move when there is none), retrying a few times on IOException.
    /// Readers see either the old file or the new one, never a half.
    /// </summary>
    public static class AtomicFile
    {
        public static void Write(string path, byte[] bytes)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            // The temp file is in the same directory so File.Replace and File.Move stay on one
            // volume; the random suffix keeps concurrent writers apart.
            string temp = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) forces the data to disk before the temp file replaces the live one.
                fs.Flush(true);
            }
            // Up to five IOExceptions are retried with 100, 200, 300, 400, 500 ms waits; the sixth
            // propagates and leaves the temp file behind.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (File.Exists(path)) File.Replace(temp, path, null, true);
                    else File.Move(temp, path);
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(100 * (attempt + 1));
                }
            }
        }
    }
}
