/*
 * Builds an install plan for a release by comparing each manifest module with what is on disk and
 * pooling every local copy of the needed content. PlanAsync first makes sure every chunk list is
 * in the object store. For each module it then checks sizes, hashes the files that pass and
 * registers installed files, undeclared files of the old release and reusable chunks in one shared
 * LocalContent pool. Steam Workshop copies are then added to that pool. DownloadPlanner.Compute
 * turns the checks and the pool into per-file actions, which are translated into PlanActions,
 * removals and deduplicated DownloadItems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalveLin.Releases.Chunking;
using RalveLin.Releases.Install;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.Game;
using Ralvelin.Updater.Core.Install;
using Ralvelin.Updater.Core.IO;
using Ralvelin.Updater.Core.Logging;
using Ralvelin.Updater.Core.Model;
using Ralvelin.Updater.Core.Net;
using Ralvelin.Updater.Core.Objects;

namespace Ralvelin.Updater.Core.Planning
{
    /// <summary>Builds the install plan: what every module should look like
    /// and how little has to be downloaded to get there.</summary>
    public sealed class InstallPlanner
    {
        private readonly IFileSystem _fs;
        /// <summary>
        /// Gives file sha256 values and maps a file hash to its chunk list object; the second
        /// argument of Hash is PlanAsync's forceHash only for installed and old-release files, and
        /// false everywhere else in this class.
        /// </summary>
        private readonly HashCache _hashes;
        /// <summary>
        /// Object store for downloaded objects. PlanAsync only fetches chunk lists into it, and
        /// TryParseIndex deletes chunk lists that fail to parse.
        /// </summary>
        private readonly ObjectStore _store;
        private readonly IReleaseSource _source;
        private readonly UpdaterPaths _paths;
        private readonly IUpdaterLog _log;

        public InstallPlanner(IFileSystem fs, HashCache hashes, ObjectStore store,
            IReleaseSource source, UpdaterPaths paths, IUpdaterLog log)
        {
            _fs = fs; _hashes = hashes; _store = store; _source = source; _paths = paths; _log = log;
        }

        /// <summary>Comparer for relative paths; defaults to OsPath.Comparer.</summary>
        internal StringComparer PathComparer { get; set; } = OsPath.Comparer;

        /// <summary>The per-module integrity checks from the last PlanAsync call.</summary>
        public Dictionary<string, InstallCheck> LastChecks { get; private set; } = new Dictionary<string, InstallCheck>();

        /// <summary>
        /// Maps a manifest relative path onto a real path under folder. The same mapping is used
        /// for install folders, old-release files and Workshop folders.
        /// </summary>
        public static string ToLocal(string folder, string relPath)
        {
            return RelativePath.ToFileSystem(folder, relPath);
        }

        /// <summary>
        /// Fills an InstallPlan and replaces LastChecks as a side effect. installedManifest may be
        /// null, as on a first install, and then no old-release files are offered for reuse. Throws
        /// ManifestException when the download planner still lacks a chunk list, and throws on
        /// cancellation.
        /// </summary>
        public async Task<InstallPlan> PlanAsync(
            ReleaseManifest manifest, byte[] manifestBytes, GameTarget game,
            ReleaseManifest? installedManifest, string? installedReleaseId,
            bool forceHash, IProgress<string>? status, CancellationToken ct)
        {
            // When no release is installed, the backup folder is named "before-" plus the new
            // release id, so a release "r5" backs up into "before-r5".
            var plan = new InstallPlan
            {
                Manifest = manifest,
                ManifestBytes = manifestBytes,
                Game = game,
                InstalledReleaseId = installedReleaseId,
                BackupPath = _paths.BackupDir(installedReleaseId ?? ("before-" + manifest.ReleaseId))
            };

            // Keyed by module id with ordinal comparison; it becomes LastChecks and is what
            // DownloadPlanner reads.
            var checks = new Dictionary<string, InstallCheck>(StringComparer.Ordinal);
            // Pool shared by the whole method: whole files by sha256 and chunks from indexed or
            // scanned files, later also from the Workshop.
            var local = new LocalContent();
            // Case-only duplicates are collected as (module folder, relative path) and handled
            // only after the delete list, so they are not removed twice.
            var shadows = new List<(string folder, string path)>();

            // Every chunk list of the release is fetched up front when it is not stored yet.
            foreach (var f in manifest.AllFiles.Where(x => x.Chunked))
            {
                // Every chunked file's index is listed in the plan, stored or not; only missing
                // ones are fetched. The index lookup passed to DownloadPlanner.Compute reads the
                // store only and does not fetch.
                plan.ChunkIndexObjects.Add(f.ChunkIndex);
                if (!_store.Has(f.ChunkIndex))
                {
                    status?.Report($"Reading the chunk list of {f.Path}");
                    await _store.EnsureSmallAsync(_source.ObjectUri(manifest.ReleaseId, f.ChunkIndex),
                        f.ChunkIndex, ct).ConfigureAwait(false);
                }
            }

            foreach (var m in manifest.Modules)
            {
                ct.ThrowIfCancellationRequested();
                var folder = Path.Combine(game.ModulesPath, m.Folder);
                // A folder that does not exist yet counts as new; its LocalId then stays null and
                // no foreign-module warning can be raised.
                var mp = new ModulePlan { Module = m, TargetFolder = folder, IsNewFolder = !_fs.DirectoryExists(folder) };
                plan.Modules.Add(mp);

                if (!mp.IsNewFolder)
                {
                    mp.LocalId = DuplicateModuleScanner.ReadModuleId(_fs, folder);
                }
                // Module ids are compared ignoring case. A foreign module does not stop planning;
                // it only adds a warning.
                if (mp.LocalId != null && !string.Equals(mp.LocalId, m.Id, StringComparison.OrdinalIgnoreCase))
                {
                    plan.Issues.Add(new PlanIssue(IssueSeverity.Warning,
                        $"The folder Modules{Path.DirectorySeparatorChar}{m.Folder} currently holds another module ({mp.LocalId}). " +
                        $"Its files will be replaced by {m.DisplayName()}; replaced files go to the backup folder."));
                }

                status?.Report($"Checking {m.DisplayName()} ({m.Files.Count} files)…");
                // Only a size check here; just files it rates Ok are hashed below, so hashing cost
                // falls on files that could already be correct.
                var check = InstalledModuleVerifier.Verify(folder, m, InstallCheckMode.SizeOnly, 4, null, ct, PathComparer);
                int n = 0;
                foreach (var file in check.Files.Where(f => f.State == InstalledFileState.Ok))
                {
                    ct.ThrowIfCancellationRequested();
                    // n counts only the Ok files being hashed, while the total shown is every
                    // checked file of the module.
                    if (++n % 50 == 0) status?.Report($"Checking {m.DisplayName()}: {n}/{check.Files.Count} files");
                    try
                    {
                        // forceHash bypasses cached hashes; a hash that differs demotes the file
                        // from Ok to HashDiffers, which makes it a download or reuse candidate.
                        file.ActualSha256 = _hashes.Hash(file.FullPath, forceHash, ct);
                        // A plain string comparison of the two hash values; any difference demotes
                        // the file.
                        if (file.ActualSha256 != file.Expected.Sha256)
                        {
                            file.State = InstalledFileState.HashDiffers;
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Unreadable files are left out of the chunk reuse loop further down.
                        file.State = InstalledFileState.Unreadable;
                        file.Error = ex.Message;
                    }
                }
                // Staging paths are dropped from the check itself, so they are neither reported as
                // extra files nor taken as case-only duplicates.
                check.Extra.RemoveAll(InstallLayout.IsStagingPath);
                mp.Extra.AddRange(check.Extra);

                // Extra files that match a declared path only when case is ignored,
                // while the path comparer keeps them apart: they sit beside the
                // manifest's own file and are removed further down.
                if (!ReferenceEquals(PathComparer, StringComparer.OrdinalIgnoreCase) && check.Extra.Count > 0)
                {
                    // A path is a shadow when it is in the set that ignores case but not in the
                    // set built with PathComparer.
                    var declaredAnyCase = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                    // Example: declared "Data/Map.xml" and extra "data/map.xml". With a
                    // case-sensitive PathComparer the extra is in declaredAnyCase but not in
                    // declaredActual, so it is a shadow. When PathComparer is the
                    // OrdinalIgnoreCase instance, no extra can qualify, so this block is skipped.
                    var declaredActual = new HashSet<string>(m.Files.Select(f => f.Path), PathComparer);
                    foreach (var extra in check.Extra)
                    {
                        if (declaredAnyCase.Contains(extra) && !declaredActual.Contains(extra))
                        {
                            shadows.Add((m.Folder, extra));
                        }
                    }
                }

                // If two modules share an id, the later module's check replaces the earlier one.
                checks[m.Id] = check;
                // The module's check is handed to the local pool as a source of installed files.
                local.AddInstalled(check);

                // Files the old release declared in this module but the new one no longer does. If
                // such a file is still on disk with its old size and hash, it becomes a whole-file
                // source by sha256, so a file that was moved or renamed can be copied instead of
                // downloaded.
                var old = installedManifest?.FindModule(m.Id);
                if (old != null)
                {
                    foreach (var f in old.Files.Where(f => m.FindFile(f.Path) == null))
                    {
                        var p = ToLocal(folder, f.Path);
                        try
                        {
                            // Size is compared before hashing, so files of the wrong length are
                            // never hashed. Read errors just leave the file out as a source.
                            if (_fs.FileExists(p) && _fs.GetFileLength(p) == f.Size
                                && _hashes.Hash(p, forceHash, ct) == f.Sha256)
                            {
                                local.AddFile(f.Sha256, p);
                            }
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                    }
                }
                // Every chunked file that is present and readable, whether Ok, HashDiffers or
                // another non-missing state, may lend chunks to rebuilds.
                foreach (var f in check.Files.Where(x => x.Expected.Chunked && x.State != InstalledFileState.Missing
                    && x.State != InstalledFileState.Unreadable))
                {
                    try
                    {
                        // ActualSha256 is set only for files hashed above; other files are hashed
                        // here without forcing.
                        var haveSha = f.ActualSha256 ?? _hashes.Hash(f.FullPath, false, ct);
                        // The cached hash-to-index mapping is tried first. The manifest's own
                        // index is used only when the file already has the expected hash.
                        var idx = _hashes.ChunkIndexFor(haveSha)
                            ?? (haveSha == f.Expected.Sha256 ? f.Expected.ChunkIndex : null);
                        // An index is parsed only when stored; a stored index that fails to parse
                        // is deleted and gives null.
                        ChunkIndex? storedIndex = idx != null && _store.Has(idx) ? TryParseIndex(idx, ct) : null;
                        // The index must describe exactly these bytes before its chunk offsets are
                        // trusted. Chunks are then registered without scanning the file.
                        if (storedIndex != null && storedIndex.Sha256 == haveSha)
                        {
                            local.AddChunks(f.FullPath, storedIndex);
                            continue;
                        }
                        // Without a matching index, only files that are not Ok are scanned. An Ok
                        // file without a stored index adds no chunks.
                        if (f.State != InstalledFileState.Ok)
                        {
                            status?.Report($"Looking for reusable parts of {f.Path}");
                            // Best effort: partial data inside files that are otherwise wrong.
                            local.AddChunksByScanning(f.FullPath);
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // A read failure is only logged; the file then adds nothing to the pool.
                        _log?.Write(LogLevel.Warn, $"Could not read {f.FullPath}: {ex.Message}");
                    }
                }
            }

            // Set only after every module is checked, so a cancellation or error earlier leaves
            // the previous checks in place.
            LastChecks = checks;

            // Steam Workshop copies of the modules, read-only, as further file sources.
            var workshopFolders = AddWorkshopSources(manifest, game, checks, local, status, ct);
            // Runs after the Workshop sources are added, so Workshop files and chunks can count as
            // local sources.
            DownloadPlan download = DownloadPlanner.Compute(manifest, checks, installedManifest,
                obj => _store.Has(obj) ? TryParseIndex(obj, ct) : null, local);
            if (download.NeedsIndexes)
            {
                // The chunk lists were fetched at the start, so this case means a stored list was
                // unreadable and has just been deleted.
                throw new ManifestException("A chunk list of this release could not be read. Try again later.");
            }

            // Folders are matched ignoring case; ToDictionary throws if two modules' folders
            // differ only in case.
            var moduleByFolder = manifest.Modules.ToDictionary(m => m.Folder, StringComparer.OrdinalIgnoreCase);
            var downloads = new Dictionary<string, DownloadItem>(StringComparer.Ordinal);
            foreach (var pf in download.Files)
            {
                var mod = moduleByFolder[pf.ModuleFolder];
                var mp = plan.Modules.First(x => x.Module == mod);
                var inst = checks[mod.Id].Files.First(x => x.Path == pf.Target.Path);

                // A kept file only adds to the unchanged counters and gets no action.
                if (pf.Action == FileAction.Keep)
                {
                    mp.UnchangedFiles++;
                    mp.UnchangedBytes += pf.Target.Size;
                    continue;
                }
                // Kind is Add only for a missing file; any file present on disk, even a wrong one,
                // is a Replace with its actual size as OldSize.
                var action = new PlanAction
                {
                    Kind = inst.State == InstalledFileState.Missing ? FileActionKind.Add : FileActionKind.Replace,
                    RelPath = pf.Target.Path,
                    Size = pf.Target.Size,
                    OldSize = inst.State == InstalledFileState.Missing ? 0 : inst.ActualSize,
                    Entry = pf.Target,
                    Source = pf.Action,
                    LocalSource = pf.LocalSource,
                    Chunks = pf.Chunks
                };
                switch (pf.Action)
                {
                    case FileAction.CopyLocal:
                        // The local source's length and last write time are recorded in
                        // plan.SourceStamps. A copy counts as Workshop reuse only when the source
                        // lies inside a Workshop content folder.
                        Stamp(plan, pf.LocalSource);
                        action.FromWorkshop = IsUnder(pf.LocalSource, workshopFolders);
                        if (action.FromWorkshop)
                        {
                            plan.WorkshopCopiedFiles++;
                            plan.WorkshopReusedBytes += pf.Target.Size;
                        }
                        break;
                    case FileAction.FromCache:
                    case FileAction.Download:
                        // A cached file is fetched as a whole object through the store, the same
                        // as a download.
                        action.Source = FileAction.Download;
                        // AddDownload merges repeats of the same object, so a file object shared
                        // by several files is fetched once.
                        AddDownload(pf.Target.Object, pf.Target.ObjectSize, pf.Target.Size, mod.IsCore());
                        break;
                    case FileAction.Rebuild:
                        // Each chunk is either reused from a local file, whose stamp is recorded,
                        // or fetched as its own object. One Workshop chunk marks the whole action
                        // FromWorkshop, but WorkshopCopiedFiles counts only whole-file copies.
                        foreach (var (c, lc) in pf.Chunks)
                        {
                            if (lc != null) { plan.ReusedLocalChunks++; Stamp(plan, lc.FullPath); }
                            else AddDownload(c.Object, c.ObjectSize, c.Size, mod.IsCore());
                            if (lc != null && IsUnder(lc.FullPath, workshopFolders))
                            {
                                action.FromWorkshop = true;
                                plan.WorkshopReusedBytes += c.Size;
                            }
                        }
                        break;
                }
                mp.Actions.Add(action);
            }

            // A delete becomes an action only if the file still exists. OldSize is its current
            // length, and the path leaves the Extra list under PathComparer.
            foreach (var (folder, path) in download.Deletes)
            {
                var mp = plan.Modules.First(x => x.Module.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase));
                var p = ToLocal(mp.TargetFolder, path);
                if (_fs.FileExists(p))
                {
                    mp.Actions.Add(new PlanAction { Kind = FileActionKind.Remove, RelPath = path, OldSize = _fs.GetFileLength(p) });
                    mp.Extra.RemoveAll(x => PathComparer.Equals(x, path));
                }
            }

            // Leftovers that only differ in case from a declared file are removed
            // and no longer listed as extra files.
            foreach (var (folder, path) in shadows)
            {
                var mp = plan.Modules.First(x => string.Equals(x.Module.Folder, folder, StringComparison.Ordinal));
                // Comparisons here are ordinal, because shadows differ from declared paths only in
                // case.
                if (mp.Actions.Any(a => a.Kind == FileActionKind.Remove && string.Equals(a.RelPath, path, StringComparison.Ordinal)))
                {
                    continue; // removed by the module's own manifest
                }
                var p = ToLocal(mp.TargetFolder, path);
                if (!_fs.FileExists(p))
                {
                    continue;
                }
                // The shadow is removed like any other file. The Info issue explains the removal,
                // because the file is not in any manifest's delete list.
                mp.Actions.Add(new PlanAction { Kind = FileActionKind.Remove, RelPath = path, OldSize = _fs.GetFileLength(p) });
                mp.Extra.RemoveAll(x => string.Equals(x, path, StringComparison.Ordinal));
                plan.Issues.Add(new PlanIssue(IssueSeverity.Info,
                    "An old copy of a mod file with different letter case is moved to the backup folder: " +
                    folder + "/" + path + ". Linux keeps both names apart, and the game could read the wrong one."));
            }

            // Local reuse bytes come from the download planner and cover all local sources, the
            // Workshop included.
            plan.ReusedLocalBytes = download.LocalReuseBytes;
            if (plan.WorkshopReusedBytes > 0)
            {
                _log?.Write(LogLevel.Info, $"Steam Workshop copy reused: {plan.WorkshopCopiedFiles} files and {Units.Bytes(plan.WorkshopReusedBytes)} copied from your Steam Workshop copy instead of downloaded (read-only, the Workshop folder is not changed).");
            }
            foreach (var d in downloads.Values)
            {
                // Objects already complete in the store are not downloaded.
                if (!_store.Has(d.ObjectName))
                {
                    // Partial bytes already downloaded are capped at the object size; 120 partial
                    // bytes of a 100-byte object count as 100.
                    d.AlreadyHave = Math.Min(_store.PartialBytes(d.ObjectName), d.ObjectSize);
                    plan.Downloads.Add(d);
                }
            }
            return plan;

            // The first request for an object fixes its sizes; later requests only OR in IsCore,
            // so an object needed by both a core and a non-core module is marked core.
            void AddDownload(string obj, long objectSize, long size, bool core)
            {
                if (downloads.TryGetValue(obj, out var existing)) { existing.IsCore |= core; }
                else downloads[obj] = new DownloadItem { ObjectName = obj, ObjectSize = objectSize, Size = size, IsCore = core };
            }
        }

        /// <summary>Registers Steam Workshop copies of modules that still lack
        /// files as read-only file sources: the items named by a module's
        /// WorkshopItem, or else Workshop module folders whose module id matches.
        /// Only a file with the manifest's exact size and sha256 is used whole;
        /// a chunked file is scanned for reusable chunks. Returns the Workshop
        /// content folders.</summary>
        private List<string> AddWorkshopSources(ReleaseManifest manifest, GameTarget game,
            Dictionary<string, InstallCheck> checks, LocalContent local,
            IProgress<string>? status, CancellationToken ct)
        {
            // With no Workshop content folders, the empty list is returned and nothing is
            // registered.
            var roots = SteamWorkshop.ContentFolders(_fs, game);
            if (roots.Count == 0)
            {
                return roots;
            }
            Dictionary<string, List<string>>? foldersById = null;
            foreach (var m in manifest.Modules)
            {
                ct.ThrowIfCancellationRequested();
                // Files this module already has correct, meaning Ok with a matching hash,
                // collected in a set that ignores case.
                var own = checks.TryGetValue(m.Id, out var ch) && ch != null
                    ? new HashSet<string>(ch.Files.Where(f => f.State == InstalledFileState.Ok && f.ActualSha256 == f.Expected.Sha256)
                        .Select(f => f.Path), StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Gaps are declared files neither correct on disk nor already available by sha256
                // from another local source.
                var gaps = m.Files.Where(f => !own.Contains(f.Path)
                    && !local.TryGetFile(f.Sha256, out _)).ToList();
                if (gaps.Count == 0)
                {
                    continue; // the module folder already has everything it needs
                }

                var dirs = new List<string>();
                if (!string.IsNullOrEmpty(m.WorkshopItem))
                {
                    foreach (var root in roots)
                    {
                        dirs.AddRange(SteamWorkshop.ModuleFolders(_fs, Path.Combine(root, m.WorkshopItem)));
                    }
                }
                // The id scan over all Workshop items runs at most once per call, lazily, and only
                // for modules whose WorkshopItem gives no folders.
                if (dirs.Count == 0)
                {
                    if (foldersById == null)
                    {
                        foldersById = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                        foreach (var root in roots)
                        {
                            foreach (var item in SteamWorkshop.Items(_fs, root))
                            {
                                foreach (var dir in SteamWorkshop.ModuleFolders(_fs, item))
                                {
                                    var id = DuplicateModuleScanner.ReadModuleId(_fs, dir);
                                    // Module ids are matched ignoring case, and one id can map to
                                    // several Workshop folders.
                                    if (id != null)
                                    {
                                        if (!foldersById.TryGetValue(id, out var list))
                                        {
                                            foldersById[id] = list = new List<string>();
                                        }
                                        list.Add(dir);
                                    }
                                }
                            }
                        }
                    }
                    if (foldersById.TryGetValue(m.Id, out var byId))
                    {
                        dirs.AddRange(byId);
                    }
                }
                // Only whole-file matches mark a gap as taken. A chunk scan does not, so later
                // source folders may still offer the whole file.
                var taken = new HashSet<ManifestFile>();
                foreach (var src in dirs)
                {
                    var matched = 0;
                    var scanned = 0;
                    foreach (var f in gaps)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (taken.Contains(f))
                        {
                            continue; // an earlier source had it
                        }
                        var p = ToLocal(src, f.Path);
                        if (!_fs.FileExists(p))
                        {
                            continue;
                        }
                        // Progress counts only gap files that exist in this source folder.
                        if (++scanned % 50 == 0)
                        {
                            status?.Report($"Looking for {m.DisplayName()} in your Steam Workshop copy: {scanned}/{gaps.Count} files");
                        }
                        try
                        {
                            // A Workshop file is used whole only with the manifest's exact size
                            // and sha256; size is checked first, so mismatched files are never
                            // hashed.
                            if (_fs.GetFileLength(p) == f.Size && _hashes.Hash(p, false, ct) == f.Sha256)
                            {
                                local.AddFile(f.Sha256, p);
                                taken.Add(f);
                                matched++;
                            }
                            else if (f.Chunked)
                            {
                                // No whole-file match, but the file may still hold
                                // most of its chunks for the per-chunk download.
                                status?.Report("Looking for reusable parts of " + f.Path + " in your Steam Workshop copy");
                                local.AddChunksByScanning(p);
                                // matched counts both whole matches and scanned files, so the
                                // logged number is files usable in some way.
                                matched++;
                            }
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            _log?.Write(LogLevel.Warn, $"Steam Workshop copy: skipped {p} ({ex.Message})");
                        }
                    }
                    if (matched > 0)
                    {
                        _log?.Write(LogLevel.Info, $"Steam Workshop copy of {m.DisplayName()} found in {src}: {matched} of {gaps.Count} needed files usable.");
                    }
                }
            }
            // The content roots are returned so IsUnder can tell which local sources came from the
            // Workshop.
            return roots;
        }

        private void Stamp(InstallPlan plan, string? path)
        {
            // The first stamp recorded for a path is kept. Null or empty paths are skipped, and
            // I/O errors leave the path without a stamp.
            if (string.IsNullOrEmpty(path) || plan.SourceStamps.ContainsKey(path)) return;
            try { plan.SourceStamps[path] = new SourceStamp(_fs.GetFileLength(path), _fs.GetLastWriteTimeUtc(path)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        /// <summary>Reads a stored chunk list; an unreadable one is deleted from
        /// the store and null is returned.</summary>
        private ChunkIndex? TryParseIndex(string obj, CancellationToken ct)
        {
            try { return ChunkIndex.Parse(_store.ReadDecoded(obj, ct)); }
            catch (Exception ex) when (ex is FormatException || ex is InvalidDataException
                                       || ex is CorruptObjectException || ex is IOException)
            {
                _log?.Write(LogLevel.Warn, "Chunk list " + obj.Substring(0, 12) + "… unreadable: " + ex.Message);
                // Deleting the object makes Has false, so the next PlanAsync fetches the chunk
                // list again in its first loop.
                _store.Delete(obj);
                return null;
            }
        }

        private static bool IsUnder(string? path, List<string> folders)
        {
            // A null path never counts; otherwise the path must lie strictly under one of the
            // folders.
            return path is not null && folders.Any(d => OsPath.IsStrictlyUnder(path, d));
        }
    }
}
