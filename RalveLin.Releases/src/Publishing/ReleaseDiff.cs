/*
 * Compares two release manifests module by module and file by file, and sums the object bytes a
 * client would fetch. Compute walks the next release's modules, matches each to the previous
 * release's module by Id and its files by path, then appends modules that exist only in the
 * previous release. Byte totals come from the two object maps keyed by digest, not from the file
 * lists. A null previous manifest makes every module "added", and a null previous object map
 * counts every object as new. ToJson turns the result into the report document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveLin.Releases.Json;
using RalveLin.Releases.Model;

namespace RalveLin.Releases.Publishing
{
    /// <summary>Per-file detail for the diff report. Paths are module-relative, '/' separated.</summary>
    public sealed class FileChange
    {
        public string Path { get; set; }
        public long OldSize { get; set; }
        public long NewSize { get; set; }
    }

    public sealed class ModuleDiff
    {
        public string Id { get; set; }
        public string Folder { get; set; }
        public string OldVersion { get; set; }
        public string NewVersion { get; set; }
        /// <summary>"added", "removed", "changed" or "unchanged".</summary>
        public string Status { get; set; }
        public List<FileChange> Added { get; } = new List<FileChange>();
        public List<FileChange> Changed { get; } = new List<FileChange>();
        public List<FileChange> Removed { get; } = new List<FileChange>();
        /// <summary>
        /// Only a count is kept for unchanged files, so they never appear in the report's listings.
        /// </summary>
        public int Unchanged { get; set; }
        /// <summary>The module's current file count and total size (the new version's).</summary>
        public int FileCount { get; set; }
        public long TotalSize { get; set; }
    }

    /// <summary>
    /// What changed between two releases, and how many object bytes an update and a fresh
    /// install download.
    /// </summary>
    public sealed class ReleaseDiff
    {
        public string FromReleaseId { get; set; }
        public List<ModuleDiff> Modules { get; } = new List<ModuleDiff>();

        public int NewObjects { get; set; }               // objects not in the previous release
        public long UpdateDownloadBytes { get; set; }
        public long FreshInstallBytes { get; set; }
        public long TotalSize { get; set; }
        public bool Estimated { get; set; }

        /// <summary>
        /// Modules come out in the next release's order, followed by the removed ones in the
        /// previous release's order.
        /// </summary>
        public static ReleaseDiff Compute(ReleaseManifest previous,
            IReadOnlyDictionary<string, ObjectRef> previousObjects,
            ReleaseManifest next, IReadOnlyDictionary<string, ObjectRef> nextObjects)
        {
            var diff = new ReleaseDiff { FromReleaseId = previous?.ReleaseId };
            foreach (var module in next.Modules)
            {
                var old = previous?.FindModule(module.Id);
                var md = new ModuleDiff
                {
                    Id = module.Id, Folder = module.Folder,
                    OldVersion = old?.Version, NewVersion = module.Version,
                    FileCount = module.Files.Count, TotalSize = module.TotalSize
                };
                // Paths are matched ignoring case. Two old paths that differ only in case make
                // ToDictionary throw ArgumentException.
                var oldFiles = (old?.Files ?? new List<ManifestFile>()).ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
                foreach (var file in module.Files)
                {
                    ManifestFile oldFile;
                    // A file matched only ignoring case counts as changed even when its digest is
                    // equal. For example, Bin/a.dll against bin/a.dll fails the Ordinal check.
                    if (!oldFiles.TryGetValue(file.Path, out oldFile))
                        md.Added.Add(new FileChange { Path = file.Path, NewSize = file.Size });
                    else if (oldFile.Sha256 != file.Sha256 || !string.Equals(oldFile.Path, file.Path, StringComparison.Ordinal))
                        md.Changed.Add(new FileChange { Path = file.Path, OldSize = oldFile.Size, NewSize = file.Size });
                    else
                        md.Unchanged++;
                    // Each matched path is taken out, so whatever is left afterwards is exactly
                    // the set of old files with no counterpart.
                    oldFiles.Remove(file.Path);
                }
                // Removed files are sorted by ordinal path, so the listing is stable from run to
                // run.
                md.Removed.AddRange(oldFiles.Values.OrderBy(f => f.Path, StringComparer.Ordinal)
                    .Select(f => new FileChange { Path = f.Path, OldSize = f.Size }));
                // A version bump alone is enough for "changed". For example, identical files with
                // version 1.0 going to 1.1 give "changed", not "unchanged".
                md.Status = old == null ? "added"
                    : md.Added.Count + md.Changed.Count + md.Removed.Count == 0 && old.Version == module.Version
                        ? "unchanged" : "changed";
                diff.Modules.Add(md);
            }
            // A removed module keeps FileCount and TotalSize at zero, and all of its files go to
            // Removed.
            if (previous != null)
                foreach (var missing in previous.Modules.Where(pm => next.FindModule(pm.Id) == null))
                {
                    var md = new ModuleDiff { Id = missing.Id, Folder = missing.Folder, OldVersion = missing.Version, Status = "removed" };
                    md.Removed.AddRange(missing.Files.Select(f => new FileChange { Path = f.Path, OldSize = f.Size }));
                    diff.Modules.Add(md);
                }

            // For example, next objects A (10 bytes) and B (20 bytes), with only A in the previous
            // map, give FreshInstallBytes 30, UpdateDownloadBytes 20 and NewObjects 1. Each digest
            // counts once, however many files share it.
            foreach (var obj in nextObjects.Values)
            {
                diff.FreshInstallBytes += obj.ObjectSize;
                // A single estimated object marks the whole diff as estimated.
                diff.Estimated |= obj.Estimated;
                if (previousObjects == null || !previousObjects.ContainsKey(obj.Sha256))
                {
                    diff.NewObjects++;
                    diff.UpdateDownloadBytes += obj.ObjectSize;
                }
            }
            diff.TotalSize = next.TotalSize;
            return diff;
        }

        /// <summary>
        /// The change-report document, with per-module added/changed/removed lists. Listings
        /// are capped so a first-ever diff stays small; the counts are always exact.
        /// </summary>
        public JsonObject ToJson(int maxListed = 200)
        {
            // Only the listed entries are cut at maxListed. The addedCount, changedCount and
            // removedCount fields below come from the full lists.
            Func<IEnumerable<FileChange>, JsonArray> list = items => new JsonArray(
                items.Take(maxListed).Select(c => new JsonObject
                    { ["path"] = c.Path, ["oldSize"] = c.OldSize, ["newSize"] = c.NewSize }));
            return new JsonObject
            {
                ["from"] = FromReleaseId,
                ["totalSize"] = TotalSize,
                ["freshInstallBytes"] = FreshInstallBytes,
                ["updateDownloadBytes"] = UpdateDownloadBytes,
                ["newObjects"] = NewObjects,
                ["estimated"] = Estimated,
                ["modules"] = new JsonArray(Modules.Select(m => new JsonObject
                {
                    ["id"] = m.Id, ["folder"] = m.Folder, ["status"] = m.Status,
                    ["oldVersion"] = m.OldVersion, ["newVersion"] = m.NewVersion,
                    ["files"] = m.FileCount, ["size"] = m.TotalSize, ["unchanged"] = m.Unchanged,
                    ["addedCount"] = m.Added.Count, ["changedCount"] = m.Changed.Count, ["removedCount"] = m.Removed.Count,
                    ["added"] = list(m.Added), ["changed"] = list(m.Changed), ["removed"] = list(m.Removed)
                }))
            };
        }
    }
}
