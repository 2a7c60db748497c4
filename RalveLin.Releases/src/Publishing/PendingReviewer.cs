/*
 * Checks a pending release before it is signed, and separately attaches a signature to a finished
 * release. Review parses and re-encodes the pending manifest, validates it, and compares its id,
 * channel, endpoints and publish time with the live release, whose signature it checks first. Each
 * module is then either proven unchanged by byte-equal canonical JSON or hashed file by file
 * against a local folder copy, and every finding goes into one PendingReview. Attach verifies a
 * signature and writes it, then verifies the whole release and puts the old signature back if that
 * fails. After that it moves the channel only to a newer release, or when forced, and clears the
 * pending marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Install;
using RalveLin.Releases.Json;
using RalveLin.Releases.Model;
using RalveLin.Releases.Signing;

namespace RalveLin.Releases.Publishing;

/// The report the reviewer prints before it touches anything: manifest + endpoints, per
/// module what changed and whether the local copy matches, and every blocking problem.
public sealed class PendingReview
{
    /// <summary>
    /// Stays null when the pending bytes cannot be parsed.
    /// </summary>
    public ReleaseManifest Manifest { get; set; }
    /// <summary>
    /// Set only when a live manifest was given and its signature verified.
    /// </summary>
    public string LiveReleaseId { get; set; }
    public List<ModuleReview> Modules { get; } = new List<ModuleReview>();
    public List<string> Errors { get; } = new List<string>();
    public List<string> Warnings { get; } = new List<string>();

    /// <summary>
    /// An empty module list makes the review fail even with no errors, which is the case after a
    /// parse failure. Warnings never affect the verdict.
    /// </summary>
    public bool Ok
    {
        get { return Errors.Count == 0 && Modules.Count > 0 && Modules.All(m => m.Status == "unchanged" || m.Status == "verified"); }
    }

    /// <summary>
    /// A null Notes map serializes as an empty object, while a null Manifest gives null in ToJson
    /// instead.
    /// </summary>
    static JsonObject NotesJson(ReleaseManifest m)
    {
        var o = new JsonObject();
        foreach (var kv in m.Notes ?? new SortedDictionary<string, string>()) o[kv.Key] = kv.Value;
        return o;
    }

    /// <summary>
    /// With Manifest null, every manifest-derived field is written as null, so a failed parse still
    /// produces a complete report shape.
    /// </summary>
    public JsonObject ToJson()
    {
        return new JsonObject
        {
            ["ok"] = Ok,
            ["releaseId"] = Manifest?.ReleaseId,
            ["channel"] = Manifest?.Channel,
            ["publishedAt"] = Manifest?.PublishedAt,
            ["publishedBy"] = Manifest?.PublishedBy,
            ["liveReleaseId"] = LiveReleaseId,
            ["base"] = Manifest?.Endpoints?.Base,
            ["notes"] = Manifest == null ? null : NotesJson(Manifest),
            ["modules"] = new JsonArray(Modules.Select(m =>
            {
                // Only module problems are capped at 50; the errors and warnings arrays are
                // written in full.
                return new JsonObject
                {
                    ["id"] = m.Id,
                    ["folder"] = m.Folder,
                    ["version"] = m.Version,
                    ["liveVersion"] = m.LiveVersion,
                    ["status"] = m.Status,
                    ["localFolder"] = m.LocalFolder,
                    ["files"] = m.Files,
                    ["size"] = m.Size,
                    ["changedFromLive"] = m.ChangedFromLive,
                    ["extraLocalFiles"] = m.ExtraLocalFiles,
                    ["problems"] = new JsonArray(m.Problems.Take(50).Select(p => (JsonNode)p)), // Cap against a pathological list.
                };
            })),
            ["errors"] = new JsonArray(Errors.Select(e => (JsonNode)e)),
            ["warnings"] = new JsonArray(Warnings.Select(e => (JsonNode)e)),
        };
    }
}

/// Reviews a pending release before the maintainer signs it, WITHOUT a server and WITHOUT
/// signing: the manifest and its endpoints against the live release, and every changed
/// module against a local copy of its folder, file by file (the hash proof the maintainer
/// relies on before running the signing tool).
public static class PendingReviewer
{
    /// req.ManifestBytes/CurrentManifestBytes are the file contents; ManifestBytes must be
    /// canonical (a pending release the server produced always is). The live release the
    /// verdict compares against is verified first - a corrupted server is reported, not trusted.
    public static PendingReview Review(PendingReviewRequest req)
    {
        // Findings are collected rather than thrown so that one run reports every problem. Only an
        // unreadable manifest ends the review early.
        var review = new PendingReview();
        ReleaseManifest manifest;
        // Only format-type exceptions are turned into a report error; any other exception
        // propagates to the caller.
        try { manifest = ManifestCodec.Parse(req.ManifestBytes); }
        catch (Exception e) when (e is FormatException || e is ManifestFormatException || e is InvalidDataException)
        {
            review.Errors.Add("the pending manifest cannot be read: " + e.Message);
            // Returning here leaves Manifest null and Modules empty, so Ok is false.
            return review;
        }
        review.Manifest = manifest;

        // The parsed manifest is re-encoded and must reproduce the input byte for byte. Any byte
        // the codec would not write itself fails this check.
        if (!ManifestCodec.ToCanonicalBytes(manifest).SequenceEqual(req.ManifestBytes))
            review.Errors.Add("the pending manifest is not in canonical form: refused (the tool always writes it canonical; someone edited it)");

        var valid = ManifestValidator.Validate(manifest);
        review.Errors.AddRange(valid.Errors.Select(e => "manifest: " + e));
        review.Warnings.AddRange(valid.Warnings.Select(e => "manifest: " + e));

        // A null ExpectedReleaseId skips the id check. The channel is always compared, and two
        // nulls count as equal.
        if (req.ExpectedReleaseId != null && !string.Equals(manifest.ReleaseId, req.ExpectedReleaseId, StringComparison.Ordinal))
            review.Errors.Add("the manifest's releaseId " + manifest.ReleaseId + " is not the pending one " + req.ExpectedReleaseId);
        if (!string.Equals(manifest.Channel, req.ExpectedChannel, StringComparison.Ordinal))
            review.Errors.Add("the release is for channel '" + manifest.Channel + "', not '" + req.ExpectedChannel + "'");
        if (manifest.Extra != null && manifest.Extra.Any())
            review.Errors.Add("the manifest carries unknown top-level fields (" + string.Join(", ", manifest.Extra.Select(kv => kv.Key)) + "): refused");

        // --- the live release of the same channel, if any ---
        ReleaseManifest liveManifest = null;
        // This stays null when there is no live release or its signature fails. Every module then
        // falls through to local hashing, because no module can be proven unchanged.
        Dictionary<string, byte[]> liveModuleBytes = null;
        if (req.CurrentManifestBytes != null)
        {
            // A missing signature file is treated exactly like a signature that does not verify.
            var sigOk = req.CurrentSignatureBytes != null
                ? ManifestSignature.Verify(req.CurrentManifestBytes, req.CurrentSignatureBytes, req.Trusted)
                : new SignatureCheck { Valid = false, Message = "no signature" };
            if (!sigOk.Valid)
                review.Errors.Add("the LIVE release does not verify with the team key (" + sigOk.Message + "): something is wrong on the server; nothing is signed");
            else
            {
                // The live bytes are parsed only after their signature verifies against the
                // trusted keys.
                liveManifest = ManifestCodec.Parse(req.CurrentManifestBytes);
                review.LiveReleaseId = liveManifest.ReleaseId;
                liveModuleBytes = ModuleBytes(liveManifest);
                // Timestamps are compared as ordinal strings, with null read as empty. Equal
                // strings give 0 and so count as "not newer".
                if (string.CompareOrdinal(manifest.PublishedAt ?? string.Empty, liveManifest.PublishedAt ?? string.Empty) <= 0)
                    review.Errors.Add("the pending release (" + manifest.PublishedAt + ") is not newer than the live one " + liveManifest.ReleaseId + " (" + liveManifest.PublishedAt + ")");
            }
        }

        // --- endpoints: the download, queue and support endpoints must ride along unchanged ---
        var liveEp = liveManifest?.Endpoints ?? new ReleaseEndpoints();
        // liveEp falls back to an empty endpoints object so the comparisons below need no null
        // checks. They still only run when a live manifest exists.
        var ep = manifest.Endpoints;
        if (ep == null)
        {
            if (liveManifest?.Endpoints != null)
                review.Errors.Add("the pending release drops the endpoints of the live one");
        }
        else
        {
            if (liveManifest != null && (ep.Files != liveEp.Files || ep.Queue != liveEp.Queue || ep.Support != liveEp.Support))
                review.Errors.Add("the pending release changes the download/queue/support endpoints (" + ep.Files + ", " + ep.Queue + ", " + ep.Support + "): refused");
            // Trailing slashes are trimmed from the requested base. Without one, the live base is
            // used, and with neither, the base is not checked at all.
            var expectedBase = req.ExpectedBaseUrl?.TrimEnd('/') ?? liveManifest?.Endpoints?.Base;
            if (expectedBase != null && !string.Equals(ep.Base, expectedBase, StringComparison.Ordinal))
                review.Errors.Add("the pending release points players at " + (ep.Base ?? "(nothing)") + ", expected " + expectedBase);
        }

        // --- per-module review ---
        var pendingModules = ModuleBytes(manifest);
        // Every module gets a ModuleReview with a status. The three paths end in "unchanged",
        // "failed" or "verified".
        foreach (var mod in manifest.Modules)
        {
            var mr = new ModuleReview { Id = mod.Id, Folder = mod.Folder, Version = mod.Version, Files = mod.Files.Count, Size = mod.TotalSize };
            review.Modules.Add(mr);
            var liveMod = liveManifest?.FindModule(mod.Id);
            mr.LiveVersion = liveMod?.Version;

            // When the canonical JSON of the module entry is byte-identical in the live and
            // pending manifests, the signed live copy already vouches for it, so no local folder
            // is needed.
            if (liveModuleBytes != null && liveModuleBytes.TryGetValue(mod.Id, out var lb)
                && pendingModules.TryGetValue(mod.Id, out var pb) && lb.SequenceEqual(pb))
            {
                mr.Status = "unchanged";
                continue;
            }
            if (liveMod != null)
            {
                // Counts pending files that are new or whose hash differs, plus live files that
                // were dropped. Example: live {a,b,c} and pending {a,b'} gives 1 (b') + 1 (c) = 2.
                mr.ChangedFromLive = mod.Files.Count(f => liveMod.FindFile(f.Path)?.Sha256 != f.Sha256)
                                     + liveMod.Files.Count(f => mod.FindFile(f.Path) == null);
                // Changes to the Workshop item and role only raise warnings, not errors.
                if (!string.Equals(liveMod.WorkshopItem, mod.WorkshopItem, StringComparison.Ordinal))
                    review.Warnings.Add(mod.Folder + ": Workshop item " + (liveMod.WorkshopItem ?? "-") + " -> " + (mod.WorkshopItem ?? "-"));
                if (!string.Equals(liveMod.Role, mod.Role, StringComparison.Ordinal))
                    review.Warnings.Add(mod.Folder + ": role " + liveMod.Role + " -> " + mod.Role);
            }
            // An empty candidate list fails the module outright; nothing is borrowed from other
            // folders.
            var candidates = FindLocal(req, mod.Folder);
            if (candidates.Count == 0)
            {
                mr.Status = "failed";
                mr.Problems.Add("no local copy of the module folder '" + mod.Folder + "' to check it against (give its folder: --module " + mod.Folder + "=<dir> or --modules-root <dir>)");
                continue;
            }
            // Candidates are tried in order and the first full match wins. Otherwise the copy with
            // the fewest problems is kept, and on a tie the earlier one stays.
            InstallCheck best = null;
            foreach (var dir in candidates)
            {
                req.Log?.Report("checking " + mod.Folder + " " + mod.Version + " against " + dir + " (" + mod.Files.Count + " files, " + (mod.TotalSize / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB)...");
                // Full mode hashes every file. A thread count of 0 or less is raised to 1.
                var ic = InstalledModuleVerifier.Verify(dir, mod, InstallCheckMode.Full, Math.Max(1, req.Threads), null, default, null);
                // This counts bytes hashed across every candidate tried, not only the chosen one.
                mr.BytesHashed += ic.BytesHashed;
                if (best == null || ic.Problems.Count() < best.Problems.Count()) best = ic;
                if (ic.Ok) break;
            }
            // best cannot be null here because the candidate list was non-empty.
            mr.LocalFolder = best.ModuleFolder;
            mr.ExtraLocalFiles = best.Extra.Count;
            foreach (var p in best.Problems)
                mr.Problems.Add(p.State + ": " + p.Path + (p.Error != null ? " (" + p.Error + ")" : string.Empty));
            // Inserted at index 0 so the summary survives the 50-problem cap in ToJson.
            if (!best.Ok && candidates.Count > 1)
                mr.Problems.Insert(0, "none of the " + candidates.Count + " local copies matches (" + string.Join(", ", candidates) + "); closest: " + best.ModuleFolder);
            mr.Status = best.Ok ? "verified" : "failed";
            // Extra local files only produce a warning when the module verified; on failure they
            // are just counted.
            if (best.Ok && best.Extra.Count > 0)
                review.Warnings.Add(mod.Folder + ": " + best.Extra.Count + " file(s) in the local copy are not in the release (not shipped to players): " + string.Join(", ", best.Extra.Take(5)) + (best.Extra.Count > 5 ? ", ..." : string.Empty));
        }
        // Modules that are live but missing from the pending release produce a warning, not an
        // error.
        if (liveManifest != null)
            foreach (var removed in liveManifest.Modules.Where(x => manifest.FindModule(x.Id) == null))
                review.Warnings.Add("module " + removed.Id + " (" + removed.Folder + ") is no longer in the release");
        return review;
    }

    /// Where one module of the pending release lives: an explicit folder (--module override)
    /// wins, else the top-level folders of the roots that carry that exact folder name and a
    /// SubModule.xml. Missing parts are NEVER invented from copies in another folder.
    static List<string> FindLocal(PendingReviewRequest req, string folder)
    {
        // An explicit folder for this module name replaces the root search entirely. If that
        // directory does not exist, the result is empty rather than falling back to the roots.
        var result = new List<string>();
        if (req.ModuleFolders.TryGetValue(folder, out var explicitDir))
        {
            if (Directory.Exists(explicitDir)) result.Add(Path.GetFullPath(explicitDir));
            return result;
        }
        // Roots are searched in the given order. A candidate needs SubModule.xml, and full paths
        // are de-duplicated case-insensitively, so the same folder reached via two roots is hashed
        // once.
        foreach (var root in req.ModuleRoots)
        {
            var c = Path.Combine(root, folder);
            if (File.Exists(Path.Combine(c, "SubModule.xml")) && !result.Contains(Path.GetFullPath(c), StringComparer.OrdinalIgnoreCase))
                result.Add(Path.GetFullPath(c));
        }
        return result;
    }

    /// <summary>
    /// Maps each module id to the canonical bytes of its own manifest entry, which is what the
    /// unchanged check compares. Entries without an id are skipped, and a repeated id keeps the
    /// last entry.
    /// </summary>
    static Dictionary<string, byte[]> ModuleBytes(ReleaseManifest m)
    {
        var d = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var item in ManifestCodec.ToJson(m)["modules"].AsArray())
        {
            var id = item.AsObject()?["id"]?.AsString();
            if (id != null) d[id] = item.ToCanonicalBytes();
        }
        return d;
    }
}

/// <summary>What ReleaseSignatureAttacher did to one finished release.</summary>
public sealed class AttachResult
{
    public string ReleaseId { get; set; }
    public string Channel { get; set; }
    public bool AlreadySigned { get; set; }
    public bool ChannelUpdated { get; set; }
    public string PreviousChannelRelease { get; set; }
    /// <summary>
    /// Holds the message returned by the signature check.
    /// </summary>
    public string SignedBy { get; set; }
    public ReleaseVerification Verification { get; set; }
    public List<string> Warnings { get; } = new List<string>();
}

/// <summary>
/// Attaches a detached signature to a finished release on disk: it verifies the signature
/// with a trusted key, keeps the bytes as releases/&lt;id&gt;/manifest.json.sig, verifies the
/// whole release (restoring the previous signature if that fails), moves the channel there
/// unless the release is older than the live one (or force is set), and clears the pending
/// marker. Re-running it on a signed release only re-applies the channel and the marker.
/// </summary>
public static class ReleaseSignatureAttacher
{
    /// <summary>
    /// The order matters: the signature is checked before anything is written, the release is
    /// verified before the channel moves, and the pending marker is cleared last.
    /// </summary>
    public static AttachResult Attach(string releasesRoot, string releaseId, byte[] sigBytes,
                                      IList<TrustedKey> trusted, int threads = 4,
                                      bool force = false, IProgress<string> log = null)
    {
        // The id must match the release-id pattern before it is combined into a path under
        // releasesRoot.
        if (!ManifestValidator.ReleaseIdPattern.IsMatch(releaseId ?? string.Empty))
            throw new ArgumentException("bad release id '" + releaseId + "'");
        if (trusted == null || trusted.Count == 0)
            throw new InvalidOperationException("no trusted public key to check the signature with");
        var dir = Path.Combine(releasesRoot, releaseId);
        var folder = ReleaseFolder.Open(dir);
        // Verification runs on the manifest bytes already on disk, so a signature made over any
        // other bytes is refused before any file changes.
        var check = ManifestSignature.Verify(folder.ManifestBytes, sigBytes, trusted);
        if (!check.Valid)
            throw new InvalidOperationException("the signature for " + releaseId + " does not verify with the server's public key (" + check.Message + "): not installed");

        var result = new AttachResult { ReleaseId = releaseId, Channel = folder.Manifest.Channel, SignedBy = check.Message };
        var sigFile = Path.Combine(dir, "manifest.json.sig");
        var existing = folder.SignatureBytes;
        // A byte-identical existing signature is not rewritten, so a failed verification below
        // then has nothing to restore.
        result.AlreadySigned = existing != null && existing.SequenceEqual(sigBytes);
        if (!result.AlreadySigned)
            AtomicFile.Write(sigFile, sigBytes);

        log?.Report("verifying " + releaseId + " (signature + every object decoded and hashed)...");
        // This checks the whole release (signature plus every object), not just the manifest
        // signature above.
        result.Verification = ReleaseVerifier.Verify(dir, trusted, threads, null, true);
        if (!result.Verification.Ok)
        {
            // Keep a broken release unpublished: restore the previous signature bytes (if any).
            if (!result.AlreadySigned)
            {
                // Puts the earlier signature bytes back, or deletes the file when there were none,
                // so a release that fails verification is left with no newly written signature.
                if (existing != null) AtomicFile.Write(sigFile, existing);
                else File.Delete(sigFile);
            }
            throw new InvalidDataException("release " + releaseId + " failed verification, signature not kept: " + string.Join("; ", result.Verification.Errors.Take(5)));
        }

        var channelsPath = Path.Combine(releasesRoot, "channels.json");
        var live = ChannelIndex.Load(channelsPath).Get(folder.Manifest.Channel);
        result.PreviousChannelRelease = live;
        // When the channel already points at this release, nothing moves. That is what makes a
        // re-run on a signed release harmless.
        if (!string.Equals(live, releaseId, StringComparison.Ordinal))
        {
            // A live release whose manifest is missing gives a null timestamp, which is read as
            // empty. Any non-empty pending timestamp then counts as newer.
            var livePub = live != null && File.Exists(Path.Combine(releasesRoot, live, "manifest.json"))
                ? ReleaseFolder.Open(Path.Combine(releasesRoot, live)).Manifest.PublishedAt : null;
            // The channel moves when there is no live release, when force is set, or when the
            // pending timestamp is strictly greater. Equal timestamps do not move it.
            if (live == null || force || string.CompareOrdinal(folder.Manifest.PublishedAt ?? string.Empty, livePub ?? string.Empty) > 0)
            {
                ReleasePublisher.SetChannel(releasesRoot, folder.Manifest.Channel, releaseId);
                result.ChannelUpdated = true;
            }
            else result.Warnings.Add(releaseId + " is older than the live " + live + ": signed, channel NOT moved (set-channel " + folder.Manifest.Channel + " " + releaseId + " to roll back on purpose)");
        }
        // The marker is cleared on every successful path, including when the channel was held back
        // with a warning.
        PendingMarker.Clear(releasesRoot, releaseId);
        return result;
    }
}
