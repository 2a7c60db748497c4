/*
 * Runs a fixed list of discovery sources against one SystemAccess and collects their raw
 * candidates. Build then validates each candidate path with GameRootResolver, merges candidates
 * that land on the same canonical root into one GameInstallation, and records claimed failures as
 * rejections. Each merged installation is then enriched in a fixed order: ResolveStore,
 * ReadVersion, CheckWritable. Detect and ValidateManualSelection both go through Build, so a
 * hand-picked folder gets the same validation and warnings as an automatic find. An exception from
 * one source is caught and recorded, and the remaining sources still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveLin.GameDetection.Abstractions;
using RalveLin.GameDetection.Sources;

namespace RalveLin.GameDetection
{
    /// <summary>
    /// The main entry point: runs every discovery source, validates each candidate folder,
    /// merges the accepted ones and reports everything it found and everything it rejected.
    /// </summary>
    public sealed class GameDetector
    {
        /// <summary>
        /// Every file-system access in this class, including the resolver's, goes through this one
        /// instance.
        /// </summary>
        private readonly SystemAccess _sys;
        private readonly GameRootResolver _resolver;

        public GameDetector(SystemAccess system)
        {
            // The null check must come before the resolver is built, because reading
            // system.FileSystem on a null argument would throw a less useful exception.
            _sys = system ?? throw new ArgumentNullException("system");
            _resolver = new GameRootResolver(system.FileSystem);
        }

        public static GameDetector CreateForThisPc()
        {
            return new GameDetector(SystemAccess.CreateReal());
        }

        /// <summary>
        /// The sources tried, in their priority order.
        /// </summary>
        public static IReadOnlyList<IDiscoverySource> DefaultSources(DetectionOptions options)
        {
            // A new list is built on each call, so adding the deep scan for one options instance
            // never leaks into another call. Build re-sorts candidates by source, so this list
            // order only sets the run order and the order of SourcesRun.
            var sources = new List<IDiscoverySource>
            {
                new RunningProcessSource(),
                new SteamSource(),
                new EpicSource(),
                new GogSource(),
                new XboxSource(),
                new ShortcutSource(),
                new UninstallRegistrySource(),
            };
            // The deep scan is opt-in and always runs last.
            if (options.DeepScan)
                sources.Add(new DeepScanSource());
            return sources;
        }

        /// <summary>
        /// Detects every Bannerlord installation on this PC and returns a full report.
        /// </summary>
        public DetectionReport Detect(DetectionOptions options = null)
        {
            options = options ?? new DetectionOptions();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var report = new DetectionReport();
            // Sources add rejections and hints to this shared context while they run; both are
            // read only after Build has finished.
            var context = new DiscoveryContext(_sys, options);

            var candidates = new List<Candidate>();
            foreach (IDiscoverySource source in DefaultSources(options))
            {
                // A disabled source is skipped before it is recorded, so SourcesRun lists only the
                // sources that were actually started.
                if (options.DisabledSources.Contains(source.Kind))
                    continue;
                report.SourcesRun.Add(source.Kind);
                try
                {
                    candidates.AddRange(source.Discover(context));
                }
                catch (Exception ex)
                {
                    // One broken source (a corrupt registry key, an unreadable log) must
                    // never take the other sources down with it.
                    report.SourceErrors.Add(new SourceError(source.Kind, ex.GetType().Name + ": " + ex.Message));
                }
            }

            // Build runs once, after every source, so that candidates from different sources can
            // merge into one installation.
            Build(candidates, options, report);
            // Context rejections are appended after the validation rejections that Build has
            // already added.
            report.Rejected.AddRange(context.Rejections);
            // Distinct collapses the same hint reported by several sources into one entry.
            report.Hints.AddRange(context.Hints.Distinct());
            stopwatch.Stop();
            // Duration covers discovery, validation and enrichment together.
            report.Duration = stopwatch.Elapsed;
            return report;
        }

        /// <summary>
        /// Validates one folder the player picked by hand (Browse… or a saved manual path).
        /// Yields exactly one installation or one rejection — never only "not found".
        /// </summary>
        public DetectionReport ValidateManualSelection(string path, DetectionOptions options = null)
        {
            options = options ?? new DetectionOptions();
            var report = new DetectionReport();
            // Manual is recorded as a run source even though no discovery source runs.
            report.SourcesRun.Add(DiscoverySource.Manual);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // When Normalize yields null, no resolution is attempted; the raw path, or an empty
            // string for null, is reported as PathNotFound.
            if (PathUtil.Normalize(path) == null)
            {
                report.Rejected.Add(new RejectedCandidate(
                    path ?? string.Empty,
                    DiscoverySource.Manual,
                    detail: "chosen by the player",
                    reason: RejectionReason.PathNotFound,
                    message: "No folder was chosen."));
            }
            else
            {
                // The candidate has no store hint and counts as claimed, so a failed pick is
                // reported as a rejection. Because its source is Manual, it is never relabelled as
                // ShortcutBroken.
                Build(new[] { new Candidate(path, DiscoverySource.Manual, "chosen by the player") }, options, report);
            }

            report.Duration = stopwatch.Elapsed;
            return report;
        }

        /// <summary>
        /// Resolves every candidate, merges successes by canonical root, reports claimed failures,
        /// then enriches and sorts the merged installations into the report.
        /// </summary>
        private void Build(IEnumerable<Candidate> candidates, DetectionOptions options, DetectionReport report)
        {
            // byRoot merges installations by canonical-root key. resolutions caches one resolver
            // result per candidate path, so two sources that report the same path cost one
            // resolution. rejected holds "key|reason" strings so a rejection is reported only
            // once.
            var byRoot = new Dictionary<string, GameInstallation>(StringComparer.Ordinal);
            var resolutions = new Dictionary<string, RootResolution>(StringComparer.Ordinal);
            var rejected = new HashSet<string>(StringComparer.Ordinal);

            // Sorting by source means the first candidate to reach a root comes from the
            // lowest-valued source. That candidate fixes the installation's RootPath,
            // ExecutablePath and BinFolderName. OrderBy is stable, so candidates from the same
            // source keep their discovery order.
            foreach (Candidate candidate in candidates.OrderBy(c => c.Source))
            {
                string key = PathUtil.Key(candidate.Path);
                // A path whose key is empty is dropped without any rejection.
                if (key.Length == 0) continue;

                RootResolution resolution;
                // The cache is keyed by the candidate's own path, not by the root it resolves to.
                if (!resolutions.TryGetValue(key, out resolution))
                {
                    resolution = _resolver.Resolve(candidate.Path);
                    resolutions[key] = resolution;
                }

                if (!resolution.Success)
                {
                    // Only claiming evidence is reported as a rejection; a shortcut without a
                    // store hint that points at a missing path is reported as a broken shortcut.
                    if (candidate.Claimed)
                    {
                        RejectionReason reason = resolution.Reason;
                        string message = resolution.Message;
                        // The relabelling applies only to an unhinted Shortcut whose target is
                        // PathNotFound; every other failure keeps the resolver's reason and
                        // message.
                        if (candidate.Source == DiscoverySource.Shortcut &&
                            candidate.StoreHint == GameStore.Unknown &&
                            reason == RejectionReason.PathNotFound)
                        {
                            reason = RejectionReason.ShortcutBroken;
                            message = "The shortcut points to a folder that no longer exists (game moved, renamed or uninstalled).";
                        }
                        // For example, one path rejected as PathNotFound by two sources is
                        // reported once, by the lower-valued source. The same path with two
                        // different reasons is reported once for each reason.
                        string rejectionKey = key + "|" + reason;
                        if (rejected.Add(rejectionKey))
                            report.Rejected.Add(new RejectedCandidate(
                                PathUtil.Normalize(candidate.Path), candidate.Source, candidate.Detail, reason, message));
                    }
                    continue;
                }

                // If the file system returns no canonical spelling, the resolver's root is used as
                // its own canonical form.
                string canonicalRoot = _sys.FileSystem.GetCanonicalPath(resolution.RootPath) ?? resolution.RootPath;
                string canonicalKey = PathUtil.Key(canonicalRoot);

                GameInstallation installation;
                if (!byRoot.TryGetValue(canonicalKey, out installation))
                {
                    string displayRoot = resolution.RootPath;
                    string exe = resolution.ExecutablePath;
                    // When the canonical spelling names the same folder, show the canonical
                    // spelling and rebase the executable path onto it.
                    if (PathUtil.Key(canonicalRoot) == PathUtil.Key(displayRoot))
                    {
                        // For example, if displayRoot is c:\games\bl and canonicalRoot is
                        // C:\Games\BL, the executable
                        // c:\games\bl\bin\Win64_Shipping_Client\Bannerlord.exe becomes
                        // C:\Games\BL\bin\Win64_Shipping_Client\Bannerlord.exe. When the keys
                        // differ, RootPath keeps the resolver's spelling and only
                        // CanonicalRootPath holds the other one.
                        if (exe != null && exe.StartsWith(displayRoot, StringComparison.OrdinalIgnoreCase))
                            exe = canonicalRoot + exe.Substring(displayRoot.Length);
                        displayRoot = canonicalRoot;
                    }
                    installation = new GameInstallation
                    {
                        RootPath = displayRoot,
                        CanonicalRootPath = canonicalRoot,
                        ModulesPath = PathUtil.Combine(displayRoot, BannerlordConstants.ModulesFolder),
                        ExecutablePath = exe,
                        BinFolderName = resolution.BinFolderName,
                    };
                    byRoot[canonicalKey] = installation;
                }

                // Duplicates are judged only by source and exact detail text. A second path
                // spelling from the same source and detail is dropped, and the first recorded path
                // is kept.
                bool duplicate = installation.Discoveries.Any(d =>
                    d.Source == candidate.Source && string.Equals(d.Detail, candidate.Detail, StringComparison.Ordinal));
                if (!duplicate)
                    installation.Discoveries.Add(new DiscoveryRecord(candidate.Source, candidate.Detail, PathUtil.Normalize(candidate.Path), candidate.StoreHint));
            }

            foreach (GameInstallation installation in byRoot.Values)
            {
                // ResolveStore must run before CheckWritable, because it sets IsProtectedLocation,
                // which CheckWritable reads to suppress its own warning.
                ResolveStore(installation);
                ReadVersion(installation);
                CheckWritable(installation, options.WriteProbe);
            }

            // Installations are ordered by their best source, and then by root path without regard
            // to case.
            report.Installations.AddRange(byRoot.Values
                .OrderBy(i => i.PrimarySource)
                .ThenBy(i => i.RootPath, StringComparer.OrdinalIgnoreCase));

            // Every installation receives the same warning; with two installs, each one reads
            // "installed 2 times".
            if (report.Installations.Count > 1)
            {
                foreach (GameInstallation installation in report.Installations)
                    installation.Warnings.Add(string.Format(
                        "Bannerlord is installed {0} times on this PC; make sure the mod goes into the copy you actually launch.",
                        report.Installations.Count));
            }
        }

        /// <summary>
        /// Marker-aware store detection. "bin\Gaming.Desktop.x64_Shipping_Client contains
        /// Bannerlord.exe" is used ONLY as a last resort, when no other marker exists.
        ///
        /// A source that vouched for this exact folder wins over every content marker;
        /// among vouching sources the highest-priority one is authoritative, and every
        /// marker that disagrees with it is reported as a warning.
        /// </summary>
        private void ResolveStore(GameInstallation inst)
        {
            var fs = _sys.FileSystem;
            string root = inst.RootPath;

            // Marker order matters, because with no vouching source the first marker decides the
            // store. Xbox markers are checked first, then Steam, Epic and GOG folder markers, then
            // the Native target files. For example, a folder under steamapps\common that also
            // holds .egstore is labelled Steam.
            var markers = new List<KeyValuePair<GameStore, string>>();

            if (PathUtil.ContainsSegment(root, "WindowsApps"))
                markers.Add(new KeyValuePair<GameStore, string>(GameStore.Xbox, "inside a WindowsApps folder"));
            if (fs.FileExists(PathUtil.Combine(root, "MicrosoftGame.config")) ||
                fs.FileExists(PathUtil.Combine(root, "appxmanifest.xml")))
                markers.Add(new KeyValuePair<GameStore, string>(GameStore.Xbox, "MicrosoftGame.config/appxmanifest.xml in the game folder"));
            // The key form is upper case, so the literal must be upper case, and both segments
            // must be adjacent.
            if (PathUtil.Key(root).Contains("\\STEAMAPPS\\COMMON\\"))
                markers.Add(new KeyValuePair<GameStore, string>(GameStore.Steam, "inside a Steam library (steamapps\\common)"));
            if (fs.DirectoryExists(PathUtil.Combine(root, ".egstore")))
                markers.Add(new KeyValuePair<GameStore, string>(GameStore.Epic, ".egstore folder in the game folder"));
            if (fs.EnumerateFiles(root, "goggame-*.info").Any())
                markers.Add(new KeyValuePair<GameStore, string>(GameStore.Gog, "goggame-*.info in the game folder"));

            string nativeDir = PathUtil.Combine(root, BannerlordConstants.ModulesFolder, BannerlordConstants.NativeModule);
            if (fs.FileExists(PathUtil.Combine(nativeDir, BannerlordConstants.SteamTargetFile)))
                markers.Add(new KeyValuePair<GameStore, string>(GameStore.Steam, @"Modules\Native\steam.target"));
            if (fs.FileExists(PathUtil.Combine(nativeDir, BannerlordConstants.EpicTargetFile)))
                markers.Add(new KeyValuePair<GameStore, string>(GameStore.Epic, @"Modules\Native\epic.target"));
            if (fs.FileExists(PathUtil.Combine(nativeDir, BannerlordConstants.GogTargetFile)))
                markers.Add(new KeyValuePair<GameStore, string>(GameStore.Gog, @"Modules\Native\gog.target"));

            // The Xbox bin folder counts only when every other check found nothing.
            if (markers.Count == 0 && string.Equals(inst.BinFolderName, BannerlordConstants.BinXbox, StringComparison.OrdinalIgnoreCase))
                markers.Add(new KeyValuePair<GameStore, string>(GameStore.Xbox,
                    @"only the Xbox binaries (Gaming.Desktop.x64_Shipping_Client) contain Bannerlord.exe"));

            // A source that positively vouched for this exact folder outranks every content marker.
            DiscoveryRecord vouched = inst.Discoveries
                .Where(d => d.StoreHint != GameStore.Unknown)
                .OrderBy(d => d.Source)
                .FirstOrDefault();
            // Only the lowest-valued vouching discovery is used. Other discoveries that vouch for
            // a different store add no warning; only folder markers are compared with it.
            if (vouched != null)
            {
                inst.Store = vouched.StoreHint;
                inst.StoreEvidence = string.Format("{0} source: {1}", vouched.Source, vouched.Detail);
                // Disagreement with the vouching source is always a warning.
                foreach (KeyValuePair<GameStore, string> m in markers.Where(m => m.Key != vouched.StoreHint))
                    inst.Warnings.Add(string.Format(
                        "Store markers disagree: {0} suggests {1}, but {2} lists this folder.",
                        m.Value, m.Key, vouched.Source));
            }
            else if (markers.Count > 0)
            {
                inst.Store = markers[0].Key;
                // The evidence string lists every marker found, including any that point to other
                // stores, but none of them raises a warning here.
                inst.StoreEvidence = "folder markers: " + string.Join("; ", markers.Select(m => m.Value));
            }
            else
            {
                // No store lists this folder and it carries no store marker files
                // (e.g. a hand-copied or portable install).
                inst.Store = GameStore.Unknown;
                inst.StoreEvidence = "no store lists this folder and it carries no store marker (copied or moved install?)";
            }

            // This check is independent of the store chosen above, so a folder under WindowsApps
            // is marked protected even if a source vouched for another store.
            if (PathUtil.ContainsSegment(root, "WindowsApps"))
            {
                inst.IsProtectedLocation = true;
                inst.Warnings.Add(
                    "This Xbox install lives in the protected WindowsApps folder, where mods cannot be added. " +
                    "In the Xbox app, move or reinstall the game to a folder such as <drive>:\\XboxGames.");
            }
        }

        /// <summary>
        /// Version.xml sits inside the game binaries folder next to Bannerlord.exe
        /// (bin\Win64_Shipping_Client, bin\Gaming.Desktop.x64_Shipping_Client).
        /// Modules\Native\SubModule.xml is the fallback.
        /// </summary>
        private void ReadVersion(GameInstallation inst)
        {
            var fs = _sys.FileSystem;
            // The folders are tried in this order: the executable's own folder, then Win64, then
            // Xbox. Distinct ignores case, so when the executable sits in the Win64 folder the
            // list shrinks to two entries.
            var binFolders = new List<string>();
            if (inst.ExecutablePath != null)
                binFolders.Add(PathUtil.GetParent(inst.ExecutablePath));
            binFolders.Add(PathUtil.Combine(inst.RootPath, "bin", BannerlordConstants.BinWin64));
            binFolders.Add(PathUtil.Combine(inst.RootPath, "bin", BannerlordConstants.BinXbox));

            foreach (string folder in binFolders.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string versionPath = PathUtil.Combine(folder, BannerlordConstants.VersionXml);
                // A missing Version.xml is skipped; an empty parse result or an exception moves on
                // to the next folder.
                if (!fs.FileExists(versionPath))
                    continue;
                try
                {
                    string version = RalveLin.GameDetection.Parsing.VersionFiles.ReadGameVersionXml(fs.ReadAllText(versionPath));
                    if (!string.IsNullOrEmpty(version))
                    {
                        inst.GameVersion = version;
                        inst.GameVersionSource = versionPath;
                        return;
                    }
                }
                catch
                {
                    // Malformed: fall through to the next known location.
                }
            }

            // The fallback is read without an existence check, and any exception from reading or
            // parsing it is swallowed so that control reaches the final warning.
            string fallback = PathUtil.Combine(inst.RootPath,
                BannerlordConstants.ModulesFolder, BannerlordConstants.NativeModule, BannerlordConstants.SubModuleXml);
            try
            {
                string version = RalveLin.GameDetection.Parsing.VersionFiles.ReadSubModuleVersion(fs.ReadAllText(fallback));
                if (!string.IsNullOrEmpty(version))
                {
                    inst.GameVersion = version;
                    inst.GameVersionSource = fallback;
                    // The fallback warning is added only when SubModule.xml actually produced a
                    // version.
                    inst.Warnings.Add(@"bin\...\Version.xml is missing; the version comes from Modules\Native\SubModule.xml.");
                    return;
                }
            }
            catch
            {
                // nothing readable here either
            }
            // Reached when neither file gave non-empty text; GameVersion and GameVersionSource
            // stay unset.
            inst.Warnings.Add("The game version could not be read.");
        }

        private void CheckWritable(GameInstallation inst, WriteProbeMode mode)
        {
            // The mode is recorded even for None, so a null IsWritable can be explained by
            // WriteCheckMode.
            inst.WriteCheckMode = mode;
            if (mode == WriteProbeMode.None)
            {
                inst.WriteCheckDetail = "not checked";
                return;
            }

            string detail;
            // TempFile selects the temp-file probe, and every other non-None mode uses
            // CheckWriteAccess. A null result means undetermined and raises no warning.
            bool? writable = mode == WriteProbeMode.TempFile
                ? _sys.FileSystem.ProbeWriteWithTempFile(inst.ModulesPath, out detail)
                : _sys.FileSystem.CheckWriteAccess(inst.ModulesPath, out detail);

            inst.IsWritable = writable;
            inst.WriteCheckDetail = detail;
            // The warning fires only on a definite false. A protected location already carries its
            // own WindowsApps warning.
            if (writable == false && !inst.IsProtectedLocation)
                inst.Warnings.Add(
                    "Your Windows account cannot write to the Modules folder. The updater never asks for administrator " +
                    "rights: move the game to a folder you own (e.g. a Steam library outside Program Files) or ask the PC " +
                    "owner to grant you write access to Modules.");
        }
    }
}
