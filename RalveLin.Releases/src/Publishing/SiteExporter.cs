/*
 * Builds the single JSON document the website reads for one channel, and can write it to disk.
 * Build looks up the channel's current release id in channels.json and summarises that release:
 * its signature check, sizes, download sizes and security sidecars. It restates the Windows
 * updater's latest.json, includes the Linux one only when it passes shape, URL and signature
 * checks, and lists the channel's ten newest releases. Problems that do not stop the export are
 * added to the optional warnings list instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalveLin.Releases.Json;
using RalveLin.Releases.Model;
using RalveLin.Releases.Signing;

namespace RalveLin.Releases.Publishing
{
    /// <summary>The machine-readable half of the site contract: everything the web
    /// application needs, in one document. It stitches the manifest, the
    /// signature, the history and the CI reports together.
    /// </summary>
    public static class SiteExporter
    {
        public static JsonObject Build(string releasesRoot, string channel, IEnumerable<TrustedKey> trusted, string updaterLatestPath, List<string> warnings = null, string updaterLinuxLatestPath = null)
        {
            // A null trusted sequence is treated as no keys. A null warnings list silently drops
            // every warning below.
            var keys = trusted != null ? trusted.ToList() : new List<TrustedKey>();
            var index = ChannelIndex.Load(Path.Combine(releasesRoot, "channels.json"));
            // When the channel has no current id, current stays JSON null and no release folder is
            // opened.
            string current = index.Get(channel);

            JsonNode currentNode = JsonNull.Instance;
            if (current != null)
            {
                // Failures from ReleaseFolder.Open are not caught here, so they propagate out of
                // Build.
                currentNode = Current(ReleaseFolder.Open(Path.Combine(releasesRoot, current)), keys, warnings);
            }

            // Not signature-verified here. We re-state what it announces, and flag
            // it when the file looks wrong.
            JsonNode updater = JsonNull.Instance;
            // A missing Windows latest.json gives updater as null, and so does an unreadable one,
            // with a warning. A file that fails validation is still published, and its errors go
            // to warnings.
            if (updaterLatestPath != null && File.Exists(updaterLatestPath))
            {
                try
                {
                    var latest = UpdaterLatest.Parse(File.ReadAllBytes(updaterLatestPath));
                    var v = latest.Validate();
                    if (!v.IsValid) warnings?.Add("updater latest.json: " + string.Join("; ", v.Errors));
                    updater = latest.ToJson();
                }
                catch (Exception e) when (e is IOException || e is FormatException)
                {
                    warnings?.Add("updater latest.json unreadable, Windows download not shown: " + e.Message);
                }
            }

            // The Linux launcher's announcement, by default from the /linux/
            // subfolder beside the Windows one. Checked for shape, for the url
            // pointing at this server's archive, and for its signature.
            string lxLatest = updaterLinuxLatestPath;
            // A relative Windows path is first made absolute against the working directory. For
            // example, updater/latest.json leads to a linux subfolder beside it, holding the
            // stable latest file name. Passing an explicit Linux path skips this step.
            if (lxLatest == null && updaterLatestPath != null)
                lxLatest = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(updaterLatestPath)), "linux", UpdaterPublisher.LatestFileName("stable"));
            JsonNode updaterLinux = LinuxUpdater(lxLatest, keys, warnings);

            // History, for the rollback/blame panel on the site. Reverting a release
            // is just re-pointing stable at an older id, so the site needs these.
            var history = new JsonArray();
            // A missing releases root yields an empty history array, not an error.
            if (Directory.Exists(releasesRoot))
            {
                var all = new List<ReleaseManifest>();
                foreach (var dir in Directory.GetDirectories(releasesRoot))
                {
                    string id = Path.GetFileName(dir);
                    // Folders with non-matching names or no manifest.json are skipped without a
                    // warning. Only read or parse failures are reported.
                    if (!ManifestValidator.ReleaseIdPattern.IsMatch(id)) continue;
                    if (!File.Exists(Path.Combine(dir, "manifest.json"))) continue;
                    try { all.Add(ReleaseFolder.Open(dir).Manifest); }
                    catch (Exception e) when (e is IOException || e is FormatException)
                    {
                        warnings?.Add("history: skipped " + id + ": " + e.Message);
                    }
                }

                // PublishedAt sorts as an ordinal string, so the order is chronological only when
                // all stamps share one sortable format. Equal stamps are ordered by release id,
                // descending. The current release is listed too when it ranks among the ten.
                foreach (var m in all.Where(m => m.Channel == channel).OrderByDescending(m => m.PublishedAt, StringComparer.Ordinal).ThenByDescending(m => m.ReleaseId, StringComparer.Ordinal).Take(10))
                {
                    var mods = new JsonObject();
                    foreach (var mod in m.Modules) mods[mod.Id] = mod.Version;
                    history.Add(new JsonObject { ["releaseId"] = m.ReleaseId, ["publishedAt"] = m.PublishedAt, ["versions"] = mods });
                }
            }

            return new JsonObject { ["current"] = currentNode, ["updater"] = updater, ["updaterLinux"] = updaterLinux, ["history"] = history };
        }

        public static void Write(string outPath, JsonObject data)
        {
            // The output is pretty-printed for the site, unlike the canonical bytes that ToJson
            // output elsewhere is reduced to.
            AtomicFile.Write(outPath, JsonWriter.ToPrettyBytes(data));
        }

        /// <summary>The Linux launcher announcement, from its latest.json +
        /// latest.json.sig, or JSON null when there isn't a trustworthy one
        /// (missing, unreadable, invalid, url not this server's archive, or no
        /// signature matching a trusted key). With no trusted key at all it is
        /// shown unverified, with a warning.</summary>
        static JsonNode LinuxUpdater(string path, List<TrustedKey> trusted, List<string> warnings)
        {
            // With no override, no Windows path or no file on disk, there is no Linux download and
            // no warning is added.
            if (path == null || !File.Exists(path))
                return JsonNull.Instance;

            byte[] latestBytes;
            UpdaterLatest latest;
            try
            {
                latestBytes = File.ReadAllBytes(path);
                // The raw bytes are kept because the signature is verified over exactly what was
                // read, not over a re-serialised form.
                latest = UpdaterLatest.Parse(latestBytes);
            }
            catch (Exception e) when (e is IOException || e is FormatException)
            {
                warnings?.Add("linux updater latest.json unreadable, Linux download not shown: " + e.Message);
                return JsonNull.Instance;
            }

            var shape = latest.Validate();
            if (!shape.IsValid)
            {
                warnings?.Add("linux updater latest.json, Linux download not shown: " + string.Join("; ", shape.Errors));
                return JsonNull.Instance;
            }
            // This URL test runs before any signature check, so even a correctly signed
            // announcement pointing elsewhere is dropped.
            if (!LinuxUpdaterArchive.IsOwnUrl(latest.Url, latest.Version))
            {
                warnings?.Add("linux updater latest.json: url " + latest.Url + " is not this server's "
                    + LinuxUpdaterArchive.UrlPath(latest.Version) + ", Linux download not shown");
                return JsonNull.Instance;
            }

            // With an empty trusted list the signature is never read, and the announcement is
            // published with only a warning.
            if (trusted.Count == 0)
            {
                warnings?.Add("linux updater latest.json: no trusted public key to check its signature with (shown unverified)");
                return latest.ToJson();
            }
            // The signature is read from the same path with ".sig" appended. A missing file is
            // treated as a failed check and drops the download just as a bad signature would.
            string sigPath = path + ".sig";
            SignatureCheck sig = File.Exists(sigPath)
                ? ManifestSignature.Verify(latestBytes, File.ReadAllBytes(sigPath), trusted)
                : new SignatureCheck { Valid = false, Message = "no latest.json.sig" };
            if (!sig.Valid)
            {
                warnings?.Add("linux updater latest.json signature: " + sig.Message + ", Linux download not shown");
                return JsonNull.Instance;
            }

            return latest.ToJson();
        }

        static JsonObject Current(ReleaseFolder rel, List<TrustedKey> trusted, List<string> warnings)
        {
            var m = rel.Manifest;

            JsonObject sig;
            // A release with no signature file is still shown, marked unverified and with null key
            // fields.
            if (rel.SignatureBytes == null)
            {
                sig = new JsonObject { ["keyId"] = null, ["fingerprint"] = null, ["verified"] = false };
                warnings?.Add("current release has no signature file");
            }
            else
            {
                // With no trusted keys, check stays null, so verified is false and no signature
                // warning is added.
                var check = trusted.Count > 0 ? ManifestSignature.Verify(rel.ManifestBytes, rel.SignatureBytes, trusted) : null;
                // When check is null or carries no key id, the first key id parsed from the
                // signature file is used. That lets the site name a signer even when nothing was
                // verified.
                string keyId = check?.KeyId ?? ManifestSignature.Parse(rel.SignatureBytes).Select(s => s.KeyId).FirstOrDefault();
                if (check != null && !check.Valid) warnings?.Add("current release signature: " + check.Message);
                sig = new JsonObject
                {
                    ["keyId"] = keyId,
                    ["fingerprint"] = keyId != null ? EcKeys.FormatFingerprint(keyId) : null,
                    ["verified"] = check != null && check.Valid,
                };
            }

            var notes = new JsonObject();
            foreach (var n in m.Notes) notes[n.Key] = n.Value;

            // size is the manifest total. download sums ObjectSize over what CollectObjects
            // returns, passing null for the whole release and the module for each entry. security
            // reads both sidecars from the release folder, and one that is unreadable or not an
            // object counts as absent.
            return new JsonObject
            {
                ["releaseId"] = m.ReleaseId,
                ["channel"] = m.Channel,
                ["publishedAt"] = m.PublishedAt,
                ["notes"] = notes,
                ["game"] = new JsonObject { ["minVersion"] = m.Game?.MinVersion, ["maxVersion"] = m.Game?.MaxVersion },
                ["signature"] = sig,
                ["size"] = m.TotalSize,
                ["download"] = rel.CollectObjects(null).Values.Sum(o => o.ObjectSize),
                ["modules"] = new JsonArray(m.Modules.Select(mod => new JsonObject
                {
                    ["id"] = mod.Id,
                    ["name"] = mod.Name,
                    ["version"] = mod.Version,
                    ["role"] = mod.Role,
                    ["folder"] = mod.Folder,
                    ["size"] = mod.TotalSize,
                    ["files"] = mod.Files.Count,
                    ["download"] = rel.CollectObjects(mod).Values.Sum(o => o.ObjectSize),
                    ["workshopItem"] = mod.WorkshopItem,
                })),
                ["security"] = SecuritySummary(SecuritySidecar.Load(rel.Path, warnings, SecuritySidecar.FileName), SecuritySidecar.Load(rel.Path, warnings, SecuritySidecar.DefenderFileName)),
            };
        }

        static List<JsonObject> Done(JsonArray entries)
        {
            // An entry with no status counts as done. Non-object entries are dropped here but
            // still count in the caller's array length, so they show up as pending.
            return entries.OfType<JsonObject>().Where(e => (e["status"]?.AsString() ?? "done") == "done").ToList();
        }

        static JsonNode SecuritySummary(JsonNode security, JsonObject defender = null)
        {
            var s = security as JsonObject;
            // JSON null is returned only when neither sidecar gave an object. updatedAt always
            // comes from security.json, so a defender report on its own is summarised without one.
            if (s == null && defender == null) return JsonNull.Instance;
            s = s ?? new JsonObject();

            var summary = new JsonObject { ["updatedAt"] = s["updatedAt"]?.AsString() };

            if (defender != null)
            {
                // The engine and updater blocks are optional. A missing or non-object one leaves
                // the engine versions null and updater as JSON null. Missing module or threat
                // arrays become empty, a missing file count becomes 0, and a threat whose AsString
                // is null shows as "?".
                var engine = defender["engine"] as JsonObject;
                var updater = defender["updater"] as JsonObject;
                summary["defender"] = new JsonObject
                {
                    ["status"] = defender["status"]?.AsString(),
                    ["result"] = defender["result"]?.AsString(),
                    ["scannedAt"] = defender["scannedAt"]?.AsString(),
                    ["engineVersion"] = engine?["engineVersion"]?.AsString(),
                    ["signatureVersion"] = engine?["signatureVersion"]?.AsString(),
                    ["modules"] = new JsonArray(((defender["modules"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>().Select(m => new JsonObject
                    {
                        ["folder"] = m["folder"]?.AsString(),
                        ["version"] = m["version"]?.AsString(),
                        ["files"] = m["files"]?.AsLong() ?? 0L,
                        ["result"] = m["result"]?.AsString(),
                        ["threats"] = new JsonArray(((m["threats"] as JsonArray) ?? new JsonArray()).Select(x => new JsonString(x.AsString() ?? "?"))),
                    })),
                    ["updater"] = updater != null ? (JsonNode)new JsonObject { ["file"] = updater["file"]?.AsString(), ["result"] = updater["result"]?.AsString() } : JsonNull.Instance,
                };
            }

            // Totals add up done entries only, and missing counts add 0. For example, two done
            // entries with detections 1 and 0 plus one queued entry give files 2, pending 1 and
            // detections 1.
            if (s["virustotal"] is JsonArray vt)
            {
                var done = Done(vt);
                long detections = 0, suspicious = 0;
                foreach (var e in done)
                {
                    detections += e["detections"]?.AsLong() ?? 0;
                    suspicious += e["suspicious"]?.AsLong() ?? 0;
                }
                summary["virustotal"] = new JsonObject
                {
                    ["files"] = done.Count,
                    ["pending"] = vt.Count - done.Count,
                    ["detections"] = detections,
                    ["suspicious"] = suspicious,
                    ["reports"] = new JsonArray(done.Select(e => new JsonObject
                    {
                        ["sha256"] = e["sha256"]?.AsString(),
                        ["url"] = e["url"]?.AsString(),
                        ["detections"] = e["detections"]?.AsLong() ?? 0,
                        ["engines"] = e["engines"]?.AsLong() ?? 0,
                        ["scannedAt"] = e["scannedAt"]?.AsString(),
                    })),
                };
            }

            if (s["hybridAnalysis"] is JsonArray ha)
            {
                var done = Done(ha);
                var verdicts = new JsonObject();
                // A missing verdict is grouped under "unknown". For example, done verdicts
                // malicious, malicious and none give {"malicious":2,"unknown":1}.
                foreach (var g in done.GroupBy(e => e["verdict"]?.AsString() ?? "unknown")) verdicts[g.Key] = g.Count();
                summary["hybridAnalysis"] = new JsonObject
                {
                    ["files"] = done.Count,
                    ["pending"] = ha.Count - done.Count,
                    ["verdicts"] = verdicts,
                    ["reports"] = new JsonArray(done.Select(e => new JsonObject { ["sha256"] = e["sha256"]?.AsString(), ["url"] = e["url"]?.AsString(), ["verdict"] = e["verdict"]?.AsString() })),
                };
            }

            // A section appears only when its source exists. A security.json with neither array
            // yields just updatedAt, plus defender if that file was loaded.
            return summary;
        }
    }
}
