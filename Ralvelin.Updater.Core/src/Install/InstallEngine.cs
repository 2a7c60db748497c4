/*
 * Installs a release plan into the game's module folders, along with the work around it: preflight
 * checks, queued parallel downloads, building each target file in a staging area with a SHA-256
 * check, a journaled per-file swap with reverse-order rollback, and a commit step that moves
 * replaced files into a backup folder. ApplyAsync sets the order: recover any interrupted swap,
 * revalidate local sources, rerun preflight for blockers, download, build, swap, then stamp each
 * journal committed before finishing it. The saved journals let RecoverInterrupted, on the next
 * apply, either finish a committed module or undo an uncommitted one. Verification and module
 * removal reuse the planner, the duplicate scanner and the hash cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RalveLin.Releases.Chunking;
using RalveLin.Releases.Install;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.Game;
using Ralvelin.Updater.Core.IO;
using Ralvelin.Updater.Core.Logging;
using Ralvelin.Updater.Core.Model;
using Ralvelin.Updater.Core.Net;
using Ralvelin.Updater.Core.Objects;
using Ralvelin.Updater.Core.Planning;

namespace Ralvelin.Updater.Core.Install
{
    /// <summary>
    /// Turns a plan into an installed release: downloads missing objects,
    /// builds the new files next to their targets (never touching the live
    /// files), then swaps them in one module at a time with a rollback journal.
    /// </summary>
    public sealed class InstallEngine
    {
        /// <summary>
        /// Collaborators set once in the constructor. Every use of _log goes through ?., and
        /// downloads check _queue for null before asking for a slot. _hashes, _store, _source and
        /// _fs are used directly and must be supplied.
        /// </summary>
        private readonly IFileSystem _fs;
        private readonly UpdaterPaths _paths;
        private readonly ObjectStore _store;
        private readonly IReleaseSource _source;
        private readonly QueueSlotClient _queue;
        private readonly HashCache _hashes;
        private readonly IProcessProbe _processes;
        private readonly ILockingProcessFinder _lockFinder;
        private readonly IUpdaterLog _log;
        private readonly EngineOptions _opt;

        public InstallEngine(
            IFileSystem fs, UpdaterPaths paths, ObjectStore store, IReleaseSource source,
            QueueSlotClient queue, HashCache hashes, IProcessProbe processes,
            ILockingProcessFinder lockFinder, IUpdaterLog log, EngineOptions options = null)
        {
            _fs = fs; _paths = paths; _store = store; _source = source; _queue = queue; _hashes = hashes;
            // A null process probe or lock finder falls back to a default implementation, so later
            // calls on them need no null checks.
            _processes = processes ?? new SystemProcessProbe();
            _lockFinder = lockFinder ?? new NoLockingProcessFinder();
            // Missing options become a default EngineOptions, so _opt is never null in the methods
            // below.
            _log = log; _opt = options ?? new EngineOptions();
        }

        /// <summary>
        /// Exposes the options in use, which is the defaulted instance when the constructor got
        /// null.
        /// </summary>
        public EngineOptions Options => _opt;

        /// <summary>Test/diagnostic hook: called with (stepIndex, fileRelPath)
        /// immediately before each individual file move of the swap.</summary>
        internal Action<int, string> BeforeSwapStep { get; set; }

        /// <summary>Test/diagnostic hook: lets a test turn a modelled step
        /// failure into a simulated crash — the process dying mid-step, with
        /// no rollback and with the on-disk state exactly as the step left it.</summary>
        internal Func<Exception, bool> SimulatesCrash { get; set; }

        // ----------------------------------------------------------- preflight

        /// <summary>Blockers (game running, no space, folder not writable) and
        /// warnings (unexpected game version, duplicate modules) for this plan.</summary>
        public void Preflight(InstallPlan plan, bool forApply = false)
        {
            // Game version and duplicate-module notes are added even for a plan with no changes,
            // because they come before the HasChanges early return.
            var game = plan.Game;
            // Check yields a message when the installed game version is outside the manifest's
            // min/max range, and null otherwise. A message here is only ever a warning and never
            // blocks.
            var verdict = GameVersions.Check(game.GameVersion, plan.Manifest.GameMin(), plan.Manifest.GameMax());
            if (verdict != null)
                plan.Issues.Add(new PlanIssue(IssueSeverity.Warning, verdict));

            // Duplicates that are workshop copies are only informational, while other duplicates
            // are warnings. Link text is set only when the scanner gave a page URL, so the issue
            // never shows a label without a link.
            foreach (var dup in DuplicateModuleScanner.Scan(_fs, game, plan.Manifest))
                plan.Issues.Add(new PlanIssue(dup.IsWorkshop ? IssueSeverity.Info : IssueSeverity.Warning, dup.Advice)
                    { LinkUrl = dup.WorkshopPageUrl, LinkText = dup.WorkshopPageUrl != null ? "Open the Workshop page" : null });

            // With nothing to change, the running-game, write and space checks are skipped
            // entirely.
            if (!plan.HasChanges)
                return;

            // A running game blocks only an apply (forApply true). When a plan is only being
            // shown, the same text is a warning.
            var running = _processes.RunningGameProcesses();
            if (running.Count > 0)
                plan.Issues.Add(new PlanIssue(forApply ? IssueSeverity.Blocker : IssueSeverity.Warning, PlayerErrors.GameRunningText(running.Select(r => r.Name))));

            // Only modules with changes are probed, because untouched modules are never written
            // to.
            foreach (var mp in plan.Modules.Where(x => x.HasChanges))
            {
                // A new module folder does not exist yet, so its parent ModulesPath is probed for
                // writability instead.
                var target = mp.IsNewFolder ? game.ModulesPath : mp.TargetFolder;
                var probe = _fs.ProbeWritable(target);
                if (!probe.Writable)
                {
                    _log?.Write(LogLevel.Warn, "Write test failed: " + probe.Detail);
                    plan.Issues.Add(new PlanIssue(IssueSeverity.Blocker, PlayerErrors.CannotWriteText(target, game.IsProtectedLocation)));
                    // Stops at the first unwritable folder, so at most one write blocker is added
                    // per preflight.
                    break;
                }
            }

            // Space shortages are added as blockers, one per volume that is short.
            CheckSpace(plan);
        }

        private void CheckSpace(InstallPlan plan)
        {
            // Passes false for downloadOnly, so staging and backup space are counted as well as
            // the download.
            foreach (var text in SpaceProblems(plan, false))
                plan.Issues.Add(new PlanIssue(IssueSeverity.Blocker, text));
        }

        /// <summary>The free-space problems an apply would hit, one per shortage — used both as a
        /// plan issue and for the download-only check. <paramref name="downloadOnly"/> skips the
        /// modules/backup drives, which nothing is written to while downloading.</summary>
        public List<string> SpaceProblems(InstallPlan plan, bool downloadOnly)
        {
            var problems = new List<string>();
            // Totals are keyed by volume, so paths on the same drive add up. For example, a 500 MB
            // download into a cache on C: and a 2 GB staging copy in a modules folder on C: become
            // one 2.5 GB need for C:.
            var need = new Dictionary<string, long>(OsPath.Comparer);
            void add(string path, long bytes)
            {
                // Zero or negative byte counts add nothing, so a plan with no download does not
                // even list the cache's volume.
                if (bytes <= 0) return;
                var vol = RealFileSystem.VolumeOf(path);
                need[vol] = (need.TryGetValue(vol, out var x) ? x : 0) + bytes;
            }

            add(_paths.ObjectCache, plan.DownloadBytes);
            if (!downloadOnly)
            {
                add(plan.Game.ModulesPath, plan.StagingBytes);
                // Backup bytes are counted only when the backup path is on a different volume than
                // the modules folder. On the same volume they are not added to the need.
                if (!_fs.SameVolume(plan.Game.ModulesPath, plan.BackupPath))
                    add(plan.BackupPath, plan.BackupBytes);
            }

            foreach (var kv in need)
            {
                long free;
                // If the free space cannot be read, the check is skipped for that volume with a
                // warning rather than turned into a blocker.
                try { free = _fs.GetAvailableFreeSpace(kv.Key); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    _log?.Write(LogLevel.Warn, "Could not read the free space of " + kv.Key + " (" + ex.Message + "); the space check is skipped for this drive.");
                    continue;
                }
                // The margin is added once per volume. If a volume needs 2.5 GB, the margin is 200
                // MB and 2.0 GB is free, the message asks for 2.7 GB and tells the player to free
                // 0.7 GB.
                var needWithMargin = kv.Value + _opt.SafetyMarginBytes;
                if (free < needWithMargin)
                    problems.Add(downloadOnly
                        ? "Not enough free space on " + kv.Key + ": the download needs " + Units.Bytes(needWithMargin) +
                          " (download and a safety margin), " + Units.Bytes(free) + " is free. Free " + Units.Bytes(needWithMargin - free) + " and try again."
                        : "Not enough free space on " + kv.Key + ": the update needs " + Units.Bytes(needWithMargin) +
                          " (download, temporary copy and a safety margin), " + Units.Bytes(free) + " is free. Free " + Units.Bytes(needWithMargin - free) + " and try again.");
            }
            return problems;
        }

        // ------------------------------------------------------------ downloads

        public Task DownloadAsync(InstallPlan plan, string installId,
            IProgress<EngineProgress> progress, CancellationToken ct)
            => DownloadItemsAsync(plan, plan.Downloads, installId, progress, ct);

        /// <summary>
        /// Shared by the main download and by the extra downloads ApplyAsync starts when a local
        /// source fails mid-build. Core items go through the server queue slot, and every item is
        /// fetched through the object store under a concurrency gate.
        /// </summary>
        private async Task DownloadItemsAsync(InstallPlan plan, IReadOnlyList<DownloadItem> items, string installId,
            IProgress<EngineProgress> progress, CancellationToken ct)
        {
            // An empty list returns before any slot is requested, so nothing is queued or
            // released.
            if (items.Count == 0) return;
            string slot = null;
            // A slot is needed only when at least one item is core and a queue client exists.
            // While waiting, the callback reports the queue position and the wait before the next
            // try.
            if (items.Any(d => d.IsCore) && _queue != null)
            {
                progress?.Report(new EngineProgress { Phase = EnginePhase.Queue, Message = "Asking the server for a download slot (Core)…" });
                slot = await _queue.AcquireAsync(installId,
                    (pos, wait) => progress?.Report(new EngineProgress
                    {
                        Phase = EnginePhase.Queue,
                        Message = string.Format("Many players are downloading right now. You are number {0} in the queue; next try in {1:0} s.", pos, wait.TotalSeconds)
                    }), ct).ConfigureAwait(false);
            }
            // The outer try/finally releases the slot whether the downloads succeed, fail or are
            // cancelled.
            try
            {
                // Linked to the caller's token so outside cancellation also stops the heartbeat,
                // and cancelled in the finally to end it when downloads are over.
                using (var hbCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    var heartbeat = Task.CompletedTask;
                    // The heartbeat runs only while a slot is held. When a heartbeat is refused, a
                    // new slot is requested and replaces slot, which is later read by the core
                    // object URIs and by the final release.
                    if (slot != null)
                        heartbeat = Task.Run(async () =>
                        {
                            while (!hbCts.IsCancellationRequested)
                            {
                                await Task.Delay(_queue.HeartbeatInterval, hbCts.Token).ConfigureAwait(false);
                                if (!await _queue.HeartbeatAsync(slot, hbCts.Token).ConfigureAwait(false))
                                {
                                    _log?.Write(LogLevel.Warn, "The download slot expired; asking for a new one.");
                                    var renewed = await _queue.AcquireAsync(installId, null, hbCts.Token).ConfigureAwait(false);
                                    // If no new slot is granted, the heartbeat loop ends and the
                                    // downloads continue with the old slot value.
                                    if (renewed == null) return;
                                    slot = renewed;
                                }
                            }
                        });

                    try
                    {
                        // Progress is measured in object bytes. done starts at the bytes already
                        // held in partial objects, so a resumed download does not start from zero.
                        long total = items.Sum(d => d.ObjectSize);
                        long done = items.Sum(d => d.AlreadyHave);
                        var sw = Stopwatch.StartNew();
                        long lastReport = 0;
                        var speed = new SpeedMeter();
                        // The connection count is clamped to 1–32: a setting of 0 gives 1
                        // connection and 50 gives 32. The same expression sizes the gate below.
                        _log?.Write(LogLevel.Info, $"Downloading {items.Count} objects, {Units.Bytes(total - done)} ({Math.Max(1, Math.Min(32, _opt.Connections))} connections).");

                        // The semaphore caps how many EnsureAsync calls run at once. All tasks are
                        // created up front and each waits for a free slot.
                        using (var gate = new SemaphoreSlim(Math.Max(1, Math.Min(32, _opt.Connections))))
                        {
                            // a failure must stop the whole download NOW: the rest of the queued
                            // objects must not finish (or wait out a retry delay) before
                            // the error is seen
                            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
                            {
                                // Largest objects are queued first. ToList starts every task
                                // immediately, and the gate decides which ones actually proceed.
                                var tasks = items.OrderByDescending(d => d.ObjectSize).Select(async d =>
                                {
                                    await gate.WaitAsync(linked.Token).ConfigureAwait(false);
                                    try
                                    {
                                        var uri = _source.ObjectUri(plan.Manifest.ReleaseId, d.ObjectName);
                                        // Only core objects carry the slot as a query parameter.
                                        // Non-core objects are requested without it.
                                        if (slot != null && d.IsCore)
                                            uri = new Uri(uri + "?slot=" + Uri.EscapeDataString(slot));
                                        await _store.EnsureAsync(uri, d.ObjectName, d.ObjectSize,
                                            n =>
                                            {
                                                // Progress callbacks run on several downloads at
                                                // once, so the byte total is updated with
                                                // Interlocked.
                                                var v = Interlocked.Add(ref done, n);
                                                speed.Add(n);
                                                var now = sw.ElapsedMilliseconds;
                                                // Reports are limited to about one every 200 ms,
                                                // measured from the shared stopwatch, to avoid
                                                // flooding the progress sink.
                                                if (now - Interlocked.Read(ref lastReport) >= 200)
                                                {
                                                    Interlocked.Exchange(ref lastReport, now);
                                                    progress?.Report(new EngineProgress
                                                    {
                                                        Phase = EnginePhase.Downloading, Message = "Downloading",
                                                        Done = v, Total = total, BytesPerSecond = speed.BytesPerSecond
                                                    });
                                                }
                                            }, linked.Token).ConfigureAwait(false);
                                    }
                                    catch (Exception) { linked.Cancel(); throw; }
                                    finally { gate.Release(); }
                                }).ToList();
                                try
                                {
                                    // When one task fails, its catch cancels the linked token, so
                                    // the tasks still waiting at the gate or inside EnsureAsync
                                    // end with cancellation.
                                    await Task.WhenAll(tasks).ConfigureAwait(false);
                                }
                                catch (Exception)
                                {
                                    // The task's own (non-cancellation) error is the
                                    // explanation the player needs; callers only
                                    // treat an OperationCanceledException as a
                                    // cancellation when it came from outside, so
                                    // rethrow the first real error when there is one.
                                    var real = tasks.Where(t => t.IsFaulted)
                                        .Select(t => t.Exception.GetBaseException())
                                        .FirstOrDefault(e => !(e is OperationCanceledException));
                                    // A non-cancellation error from a task is preferred over the
                                    // cancellations it caused, unless the caller itself cancelled.
                                    // In that case the original exception goes up and is read as a
                                    // cancellation.
                                    if (real != null && !ct.IsCancellationRequested) throw real;
                                    throw;
                                }
                            }
                        }
                        // The final report sets Done to Total, so the bar reaches 100% even though
                        // the last throttled report may have been skipped.
                        progress?.Report(new EngineProgress { Phase = EnginePhase.Downloading, Message = "Download complete", Done = total, Total = total });
                        _log?.Write(LogLevel.Info, $"Download complete in {sw.Elapsed.TotalSeconds:0} s.");
                    }
                    finally
                    {
                        // Stops the heartbeat and waits for it. Its cancellation is expected and
                        // ignored, and any other heartbeat error is only logged, so it never hides
                        // the download's own outcome.
                        hbCts.Cancel();
                        try { await heartbeat.ConfigureAwait(false); }
                        catch (OperationCanceledException) { }
                        catch (Exception ex) { _log?.Write(LogLevel.Detail, "Heartbeat: " + ex.Message); }
                    }
                }
            }
            finally
            {
                // Runs after the heartbeat has stopped, so the slot value it releases is the last
                // one the heartbeat set.
                if (slot != null) await _queue.ReleaseAsync(slot).ConfigureAwait(false);
            }
        }

        // ----------------------------------------------------------- applying

        /// <summary>Builds and installs the plan. Returns the backup folder.</summary>
        public async Task<string> ApplyAsync(InstallPlan plan, UpdaterState state,
            IProgress<EngineProgress> progress, CancellationToken ct)
        {
            // Finishes or undoes any swap left by an earlier crash before the folder is read or
            // written again.
            RecoverInterrupted(plan.Game.ModulesPath);

            // The files were read possibly minutes/hours ago (the check and the
            // planning): a player (or another program) may have changed one of
            // the local files that would be copied since then.
            try { await RevalidateAsync(plan, progress, ct).ConfigureAwait(false); }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Revalidation errors other than cancellation are wrapped so the caller gets a
                // player-facing InstallException with the classified reason.
                throw new InstallException(PlayerErrors.InstallText(PlayerErrors.Classify(ex), ex), ex);
            }

            // Blockers from an earlier preflight are dropped so that only the rerun below decides
            // whether the apply may go ahead.
            plan.Issues.RemoveAll(i => i.Severity == IssueSeverity.Blocker);
            Preflight(plan, forApply: true);
            // The first blocker aborts the apply with Kind Blocked before any download starts.
            var blocker = plan.Issues.FirstOrDefault(i => i.Severity == IssueSeverity.Blocker);
            if (blocker != null)
                throw new InstallException(blocker.Text, null) { Kind = ProblemKind.Blocked };

            _log?.Write(LogLevel.Info, "Installing release " + plan.Manifest.ReleaseId + " into " + plan.Game.ModulesPath);

            try
            {
                // The filter catches every error except a cancellation that came from the caller's
                // own token. That one propagates unchanged as a plain cancellation.
                await DownloadAsync(plan, state.InstallId, progress, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
            {
                _log?.Write(LogLevel.Error, "Download failed: " + PlayerErrors.Technical(ex));
                var kind = PlayerErrors.Classify(ex);
                // An OperationCanceledException that reaches this point did not come from the
                // caller's token, so it is reported as a network problem rather than a
                // cancellation.
                if (kind == ProblemKind.Cancelled && ex is OperationCanceledException) kind = ProblemKind.Network;
                throw new InstallException(PlayerErrors.InstallText(kind, ex), ex) { Kind = kind };
            }

            var changed = plan.Modules.Where(m => m.HasChanges).ToList();
            // Journals are added as modules are started, so the rollback below covers exactly the
            // modules that were touched, in reverse order.
            var journals = new List<SwapJournal>();
            try
            {
                // Build progress counts decoded bytes against StagingBytes. It is reset to 1/1 for
                // the swap phase.
                long total = plan.StagingBytes;
                long done = 0;
                foreach (var m in changed)
                {
                    // One journal per changed module. The module's old files later go under
                    // plan.BackupPath, in a folder named after the module.
                    var j = new SwapJournal
                    {
                        ModuleFolder = m.TargetFolder,
                        ReleaseId = plan.Manifest.ReleaseId,
                        BackupDir = Path.Combine(plan.BackupPath, m.Module.Folder)
                    };
                    // Added before any file is built, so a failure during this module's build
                    // still rolls it back and removes its staging folder.
                    journals.Add(j);
                    var staging = SwapJournal.StagingDir(m.TargetFolder);
                    // Leftover staging from an earlier attempt is removed first, so a half-written
                    // file never counts as built.
                    if (_fs.DirectoryExists(staging)) _fs.DeleteDirectory(staging, recursive: true);

                    foreach (var a in m.Actions)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Every action, including Remove, is recorded in plan order. The swap and
                        // the rollback both walk this list, forward and backward respectively.
                        j.Ops.Add((a.Kind, a.RelPath));
                        if (a.Kind == FileActionKind.Remove) continue;

                        progress?.Report(new EngineProgress { Phase = EnginePhase.Preparing, Message = "Preparing " + a.RelPath, Done = done, Total = total });
                        var dst = j.NewPath(a.RelPath);
                        _fs.CreateDirectory(Path.GetDirectoryName(dst));
                        // If a build aborts and switches to a download, done is reset to mark so
                        // the bytes of the failed pass are not counted twice.
                        var mark = done; // roll back the progress of an aborted pass
                        try
                        {
                            // Writes the file into the journal's new-file path. A
                            // LocalSourceException is handled below only when
                            // DownloadWhenLocalSourceFails is set, and otherwise reaches the
                            // rollback.
                            BuildFile(a, dst, ct, n => done += n);
                        }
                        catch (LocalSourceException localIssue) when (_opt.DownloadWhenLocalSourceFails)
                        {
                            // The build failed on this file's local inputs: report exactly that,
                            // and get the file from the release instead.
                            _log?.Write(LogLevel.Warn, m.Module.Folder + "/" + a.RelPath + ": the local copy it was built from changed or disappeared (" + localIssue.Message + (localIssue.InnerException != null ? "; " + localIssue.InnerException.Message : "") + "). Downloading it instead.");
                            // Rewinds progress to where this file started.
                            done = mark;
                            // Turns this action into a download in place and returns only the
                            // objects the store still lacks.
                            var extra = await SwitchToDownloadAsync(plan, m, a, ct).ConfigureAwait(false);
                            // The extra objects are fetched without a progress sink, so the build
                            // progress bar is not replaced by download progress.
                            await DownloadItemsAsync(plan, extra, state.InstallId, progress: null, ct).ConfigureAwait(false);
                            // A second failure is not caught here and reaches the rollback
                            // handler.
                            BuildFile(a, dst, ct, n => done += n);
                        }
                    }
                }
                // A cancellation after the last build is checked before any live file is moved.
                ct.ThrowIfCancellationRequested();

                // ---- swap -------------------------------------------------
                progress?.Report(new EngineProgress { Phase = EnginePhase.Swapping, Message = "Replacing files…", Done = 1, Total = 1 });
                // step counts file moves across all modules and is what BeforeSwapStep receives.
                int step = 0;
                foreach (var j in journals)
                {
                    // A Replace whose live file has vanished since planning is turned into an Add.
                    // SwapOne then does not move a missing file, and Rollback does not wait for an
                    // old copy that never existed.
                    for (var i = 0; i < j.Ops.Count; i++)
                        if (j.Ops[i].kind == FileActionKind.Replace && !_fs.FileExists(j.TargetPath(j.Ops[i].path)))
                            j.Ops[i] = (FileActionKind.Add, j.Ops[i].path);
                    // The journal is saved before the first move, so a crash mid-swap leaves a
                    // record that RecoverInterrupted can roll back.
                    j.Save(_fs);
                    foreach (var (kind, rel) in j.Ops)
                    {
                        BeforeSwapStep?.Invoke(step++, rel);
                        // Modules are swapped one after another, and each module's files in
                        // journal order.
                        SwapOne(j, kind, rel);
                    }
                }
            }
            catch (Exception ex) when (SimulatesCrash == null || !SimulatesCrash(ex))
            {
                // A cancellation is logged as information and still rolls back every started
                // module.
                var cancelled = ex is OperationCanceledException;
                _log?.Write(cancelled ? LogLevel.Info : LogLevel.Error,
                    (cancelled ? "Cancelled" : "Install failed: " + PlayerErrors.Technical(ex)) + " — rolling back.");
                var notBackUp = new List<string>();
                // Modules are rolled back newest first. A failure in one is collected and the
                // remaining modules are still attempted.
                foreach (var j in journals.AsEnumerable().Reverse())
                {
                    try { Rollback(j); }
                    catch (Exception rb) { notBackUp.Add(j.ModuleFolder + ": " + PlayerErrors.Technical(rb)); }
                }
                // Some files could not be restored. The exception tells the player to restart,
                // since the journal is not deleted and the next apply's RecoverInterrupted runs
                // Rollback for that module again.
                if (notBackUp.Count > 0)
                {
                    _log?.Write(LogLevel.Error, "Rollback incomplete: " + string.Join("; ", notBackUp));
                    throw new InstallException(
                        "The update stopped and a few files could not be put back yet (another program is probably holding them). " +
                        "Close Bannerlord and its launcher, then open this app again: it puts them back by itself at start-up.",
                        ex) { Kind = ProblemKind.RollbackIncomplete, Detail = PlayerErrors.Technical(ex) + " | rollback: " + string.Join("; ", notBackUp) };
                }
                // A fully rolled-back cancellation is rethrown as the original
                // OperationCanceledException.
                if (cancelled) throw;
                var inner = PlayerErrors.Classify(ex);
                // Other failures are classified and marked RolledBack, so the caller knows the
                // live files are back as they were.
                throw new InstallException(PlayerErrors.InstallText(inner, ex, rolledBack: true), ex) { RolledBack = true, Kind = inner };
            }

            // ---- finish: drop the old files into the backup folder --------
            progress?.Report(new EngineProgress { Phase = EnginePhase.Finishing, Message = "Saving a backup of the replaced files…", Done = 1, Total = 1 });
            foreach (var j in journals)
            {
                // Each module is committed separately. A crash between two modules leaves the
                // later ones uncommitted, and recovery rolls those back.
                j.State = SwapJournal.Committed;
                j.Save(_fs); // decided: if we crash now, recovery finishes the job instead of undoing it
                FinishCommit(j);
            }

            // These files arrived through the updater: remove the
            // "downloaded from the internet" marks so Windows does not pop up
            // a security prompt for every file the game loads.
            int marksCleared = 0;
            // Marks are cleared on every present file of every module in the plan, not only on the
            // files just written.
            foreach (var mp in plan.Modules)
                foreach (var f in mp.Module.Files)
                {
                    var local = InstallPlanner.ToLocal(mp.TargetFolder, f.Path);
                    try { if (_fs.FileExists(local) && _fs.ClearMarkOfTheWeb(local)) marksCleared++; }
                    catch (IOException ex) { _log?.Write(LogLevel.Warn, ex.Message); }
                    // Chunk indexes of chunked files are recorded in the hash cache. PurgeCache
                    // later keeps the cache's known index objects.
                    if (f.Chunked) _hashes.RememberChunkIndex(f.Sha256, f.ChunkIndex);
                }
            // Hashes are recorded only for files that were written. Their content was already
            // checked against entry.Sha256 during the build.
            foreach (var m in changed)
                foreach (var a in m.Actions.Where(x => x.Kind != FileActionKind.Remove))
                    _hashes.Remember(InstallPlanner.ToLocal(m.TargetFolder, a.RelPath), a.Entry.Sha256);
            _hashes.Save();
            if (marksCleared > 0)
                _log?.Write(LogLevel.Info, $"Removed the \"downloaded from the internet\" mark from {marksCleared} files.");

            // The previous release is updated only when files actually changed and the release id
            // differs, so reapplying the same release keeps the older previous id.
            if (changed.Count > 0 && state.InstalledReleaseId != plan.Manifest.ReleaseId)
                state.PreviousReleaseId = state.InstalledReleaseId;
            state.InstalledReleaseId = plan.Manifest.ReleaseId;
            state.InstalledAt = DateTime.UtcNow.ToString("o");
            // A pending release that has now been installed is cleared, together with its
            // downloaded flag.
            if (state.PendingReleaseId == plan.Manifest.ReleaseId)
            {
                state.PendingReleaseId = null;
                state.PendingDownloaded = false;
            }

            // Every other folder in the backup root is deleted, so only the backup from this apply
            // remains.
            PruneBackups(keep: plan.BackupPath);
            // Downloaded objects used by this plan are removed from the store, except the
            // chunk-index objects that are kept.
            PurgeCache(plan);

            progress?.Report(new EngineProgress { Phase = EnginePhase.Done, Message = "Done", Done = 1, Total = 1 });
            _log?.Write(LogLevel.Info, "Release " + plan.Manifest.ReleaseId + " installed. Backup of replaced files: " + plan.BackupPath);
            return plan.BackupPath;
        }

        /// <summary>Builds one target file into <paramref name="dst"/>, re-checking every input.</summary>
        private void BuildFile(PlanAction a, string dst, CancellationToken ct, Action<long> progress)
        {
            var entry = a.Entry;
            // The hash is computed by a CryptoStream as bytes are written, so the output file
            // never has to be read back to verify it.
            using (var sha = SHA256.Create())
            {
                // append false truncates any earlier content at dst, so a rebuilt file after a
                // failed pass starts from empty.
                using (var outStream = _fs.OpenWrite(dst, append: false))
                using (var cs = new CryptoStream(outStream, sha, CryptoStreamMode.Write))
                {
                    switch (a.Source)
                    {
                        case FileAction.CopyLocal:
                            try
                            {
                                using (var src = _fs.OpenRead(a.LocalSource))
                                {
                                    // Copies in 1 MiB blocks and checks for cancellation once per
                                    // block.
                                    var buf = new byte[1 << 20];
                                    int r;
                                    while ((r = src.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        ct.ThrowIfCancellationRequested();
                                        cs.Write(buf, 0, r);
                                        progress(r);
                                    }
                                }
                            }
                            catch (Exception ex) when (IsLocalReadProblem(ex))
                            {
                                throw new LocalSourceException(a.LocalSource, "could not be read", ex);
                            }
                            break;

                        case FileAction.Rebuild:
                            // Each chunk comes either from a range of a local file (src not null)
                            // or from a downloaded object in the store.
                            foreach (var (c, src) in a.Chunks)
                            {
                                ct.ThrowIfCancellationRequested();
                                if (src != null)
                                {
                                    // The whole chunk is read into memory so it can be hashed
                                    // before any of it is written.
                                    var piece = new byte[src.Size];
                                    int got = 0;
                                    try
                                    {
                                        using (var fsSrc = _fs.OpenRead(src.FullPath))
                                        {
                                            fsSrc.Seek(src.Offset, SeekOrigin.Begin);
                                            while (got < piece.Length)
                                            {
                                                int r = fsSrc.Read(piece, got, piece.Length - got);
                                                // A read of 0 means the file ended early. The short
                                                // count is caught by the size check below.
                                                if (r == 0) break;
                                                got += r;
                                            }
                                        }
                                    }
                                    catch (Exception ex) when (IsLocalReadProblem(ex))
                                    {
                                        throw new LocalSourceException(src.FullPath, "could not be read", ex);
                                    }
                                    // The chunk is written only if its full length was read and
                                    // its hash matches. Otherwise the local file is blamed, so the
                                    // caller can switch this file to a download.
                                    if (got != piece.Length || ObjectCodec.Sha256Hex(piece, 0, piece.Length) != c.Sha256)
                                        throw new LocalSourceException(src.FullPath, "a reused part no longer matches (the file changed since the check)");
                                    cs.Write(piece, 0, piece.Length);
                                    progress(piece.Length);
                                }
                                else
                                {
                                    // A chunk with no local source is decoded straight from the
                                    // store into the hashing stream.
                                    _store.DecodeVerified(c.Object, cs, progress, ct, decodedSize: c.Size); // each inner chunk verified
                                }
                            }
                            break;

                        default: // Download
                            // Download actions decode the whole object, whose decoded length must
                            // be entry.Size.
                            _store.DecodeVerified(entry.Object, cs, progress, ct, decodedSize: entry.Size);
                            break;
                    }
                    // FlushFinalBlock completes the hash. sha.Hash is only valid after this call.
                    cs.FlushFinalBlock();
                }

                var hash = ObjectCodec.Hex(sha.Hash);
                // On a mismatch the blame falls on a local input if one was used, which allows the
                // download fallback. Only a file built purely from store objects is reported as a
                // corrupt object.
                if (hash != entry.Sha256)
                {
                    if (a.Source == FileAction.CopyLocal)
                        throw new LocalSourceException(a.LocalSource, "content differs from the release (changed since the check)");
                    if (a.Source == FileAction.Rebuild && a.Chunks.Any(x => x.Local != null))
                        throw new LocalSourceException(a.Chunks.First(x => x.Local != null).Local.FullPath, "rebuilt file differs from the release");
                    throw new CorruptObjectException($"The prepared file {entry.Path} does not match the release (SHA-256). Nothing was changed.");
                }
            }
        }

        /// <summary>Whether an error while reading a local source points at THE SOURCE FILE rather than the destination:
        /// a file/sharing problem (I/O or access) as opposed to low disk space.</summary>
        private static bool IsLocalReadProblem(Exception ex)
            => ((ex is IOException && !PlayerErrors.IsDiskFull(ex)) || ex is UnauthorizedAccessException);

        /// <summary>
        /// Compares every local file this plan intends to COPY (or to reuse
        /// parts from) against what the check saw. A changed/vanished file
        /// gets its plan action switched to a download — the replacement is
        /// verified against the release hashes by the build step, exactly
        /// like every other downloaded file.
        /// </summary>
        internal async Task<int> RevalidateAsync(InstallPlan plan, IProgress<EngineProgress> progress, CancellationToken ct)
        {
            // switched counts actions that became downloads. The caller in ApplyAsync ignores it,
            // but tests and the log can use it.
            int switched = 0;
            foreach (var m in plan.Modules)
            {
                // Snapshot: SwitchToDownloadAsync appends replacement actions.
                var acted = new HashSet<string>(from a in m.Actions select a.RelPath, OsPath.Comparer);
                // ToList copies the action list, so the actions added below do not disturb this
                // loop.
                foreach (var a in m.Actions.ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    string violation = null;
                    if (a.Kind == FileActionKind.Remove) continue;
                    // Remove actions were skipped above because they read no local file.
                    if (a.Source == FileAction.CopyLocal)
                        violation = CopySourceProblem(plan, a, ct);
                    else if (a.Source == FileAction.Rebuild)
                    {
                        // Any local source of reused parts that changed since the check
                        // switches this file to a download.
                        var changedSources = a.Chunks.Where(x => x.Local != null)
                            .Select(x => x.Local.FullPath)
                            .Distinct(OsPath.Comparer)
                            .Where(p => ChunkSourceProblem(plan, p,
                                a.Chunks.Where(x => x.Local != null && string.Equals(x.Local.FullPath, p, OsPath.Comparison))
                                        .Max(x => x.Local.Offset + x.Local.Size)) != null)
                            .ToList();
                        if (changedSources.Count > 0)
                            violation = "reused parts come from a file that changed: " + string.Join(", ", changedSources);
                    }
                    if (violation == null) continue;

                    _log?.Write(LogLevel.Warn, m.Module.Folder + "/" + a.RelPath + ": " + violation + "; it will be downloaded instead.");
                    var extra = await SwitchToDownloadAsync(plan, m, a, ct).ConfigureAwait(false);
                    // AddDownload skips objects already in the plan's list, so two files sharing
                    // an object download it once.
                    foreach (var d in extra) AddDownload(plan, d);
                    switched++;
                }

                // Untouched files are never rebuilt: a file that vanished or changed size
                // after the check is downloaded as well.
                if (m.IsNewFolder) continue;
                foreach (var f in m.Module.Files)
                {
                    // Files that already have an action were handled by the loop above.
                    if (acted.Contains(f.Path)) continue;
                    var local = InstallPlanner.ToLocal(m.TargetFolder, f.Path);
                    var exists = _fs.FileExists(local);
                    // length stays -1 when the file is missing or unreadable. Such a file never
                    // equals the manifest size, so it is downloaded.
                    long length = -1;
                    if (exists)
                        try { length = _fs.GetFileLength(local); }
                        catch (Exception ex) when (IsLocalReadProblem(ex)) { }
                    // Only the size is compared, so a file edited without a size change still
                    // passes this check.
                    if (exists && length == f.Size)
                        continue;            // the check's verdict still holds for a file we never read
                    _log?.Write(LogLevel.Warn, m.Module.Folder + "/" + f.Path + ": " + (exists ? "changed" : "removed") + " since the check; it will be downloaded.");
                    // A present file of the wrong size becomes a Replace, and a missing one
                    // becomes an Add. OldSize is floored at 0, so an unreadable file counts as 0
                    // bytes.
                    var act = new PlanAction
                    {
                        Kind = exists ? FileActionKind.Replace : FileActionKind.Add,
                        RelPath = f.Path,
                        Size = f.Size,
                        OldSize = Math.Max(0, length),
                        Entry = f
                    };
                    foreach (var d in await SwitchToDownloadAsync(plan, m, act, ct).ConfigureAwait(false)) AddDownload(plan, d);
                    m.Actions.Add(act);
                    // The module's unchanged counters drop by this file and never go below zero.
                    m.UnchangedFiles = Math.Max(0, m.UnchangedFiles - 1);
                    m.UnchangedBytes = Math.Max(0, m.UnchangedBytes - f.Size);
                    switched++;
                }
            }
            if (switched > 0)
            {
                // DownloadBytes is logged after the switches, so the figure includes the added
                // objects.
                _log?.Write(LogLevel.Info, $"{switched} file(s) changed since the check: they are downloaded instead ({Units.Bytes(plan.DownloadBytes)} to download now).");
                progress?.Report(new EngineProgress { Phase = EnginePhase.Checking, Message = "Some files changed since the check; downloading them instead." });
            }
            return switched;
        }

        /// <summary>What changed about a COPY-from-local file since the check,
        /// or null when it still is what the check verified. A file whose stamp
        /// no longer matches is hashed.</summary>
        private string CopySourceProblem(InstallPlan plan, PlanAction a, CancellationToken ct)
        {
            var src = a.LocalSource;
            try
            {
                // A missing or empty source path counts as gone.
                if (string.IsNullOrEmpty(src) || !_fs.FileExists(src)) return "its local copy " + src + " is gone";
                var len = _fs.GetFileLength(src);
                if (len != a.Entry.Size) return "its local copy " + src + " changed size";
                // A stamp with the same length and the same last-write time is trusted without
                // hashing. Any other stamp, or no stamp, forces a fresh hash.
                if (plan.SourceStamps.TryGetValue(src, out var stamp) && stamp.Length == len &&
                    stamp.LastWriteUtc == _fs.GetLastWriteTimeUtc(src))
                    return null;
                // force true bypasses the hash cache, so a cached hash from the check cannot hide
                // a changed file.
                return _hashes.Hash(src, force: true, ct) == a.Entry.Sha256 ? null
                    : "its local copy " + src + " has different content now";
            }
            catch (Exception ex) when (IsLocalReadProblem(ex))
            {
                return "its local copy " + src + " cannot be read (" + ex.Message + ")";
            }
        }

        /// <summary>Whether a chunk source may still be read: present, at least
        /// <paramref name="minLength"/> bytes, and unchanged since the check's
        /// stamp. Returns the problem, or null.</summary>
        private string ChunkSourceProblem(InstallPlan plan, string p, long minLength)
        {
            try
            {
                // Problems are returned as short words that RevalidateAsync only collects. It
                // reports the paths, not these words.
                if (!_fs.FileExists(p)) return "gone";
                var len = _fs.GetFileLength(p);
                if (len < minLength) return "shorter";
                // A path with no stamp is checked only for existence and length.
                if (plan.SourceStamps.TryGetValue(p, out var stamp))
                {
                    if (stamp.Length != len || stamp.LastWriteUtc != _fs.GetLastWriteTimeUtc(p)) return "changed";
                }
                return null;
            }
            catch (Exception ex) when (IsLocalReadProblem(ex))
            {
                return "unreadable";
            }
        }

        private static void AddDownload(InstallPlan plan, DownloadItem d)
        {
            // Objects are matched by name. An existing entry keeps its sizes and only gains the
            // core flag if the new item has it.
            var already = plan.Downloads.FirstOrDefault(x => x.ObjectName == d.ObjectName);
            if (already != null)
            {
                // If any requester is core, the item is fetched with the queue slot.
                already.IsCore |= d.IsCore;
                return;
            }
            plan.Downloads.Add(d);
        }

        /// <summary>Turns a file the build cannot take from the local file into
        /// a download of the replacement (a small trusted index first when its
        /// pieces are needed). Adjusts the plan's counters the same way the
        /// classification would have counted it as a download.</summary>
        private async Task<List<DownloadItem>> SwitchToDownloadAsync(InstallPlan plan, ModulePlan m, PlanAction a, CancellationToken ct)
        {
            // Changes the action in place and returns the objects the store still lacks. The
            // caller adds them to the plan or downloads them.
            var entry = a.Entry;
            var core = m.Module.IsCore();
            var need = new List<DownloadItem>();
            void consider(string obj, long objectSize, long size)
            {
                // Objects already in the store, or already in this list, are skipped.
                if (_store.Has(obj)) return;
                if (need.Any(x => x.ObjectName == obj)) return;
                need.Add(new DownloadItem
                {
                    ObjectName = obj,
                    ObjectSize = objectSize,
                    Size = size,
                    IsCore = core,
                    AlreadyHave = Math.Min(_store.PartialBytes(obj), objectSize)
                });
            }

            // Workshop-reused bytes are reduced only for a whole-file copy. A rebuilt file reused
            // only parts, so the counter is left as it was, and it never goes below zero.
            if (a.FromWorkshop)
                plan.WorkshopReusedBytes = Math.Max(0, plan.WorkshopReusedBytes -
                    (a.Source == FileAction.CopyLocal ? entry.Size : 0));
            a.FromWorkshop = false;
            // Clearing the local source makes BuildFile use store objects for this file from now
            // on.
            a.LocalSource = null;

            // An unchunked file becomes a single-object download.
            if (!entry.Chunked)
            {
                a.Source = FileAction.Download;
                a.Chunks = null;
                consider(entry.Object, entry.ObjectSize, entry.Size);
                return need;
            }

            // The chunk index is fetched first if missing, because the list of chunk objects is
            // read from it.
            if (!_store.Has(entry.ChunkIndex))
                await _store.EnsureSmallAsync(_source.ObjectUri(plan.Manifest.ReleaseId, entry.ChunkIndex), entry.ChunkIndex, ct).ConfigureAwait(false);
            var index = ChunkIndex.Parse(_store.ReadDecoded(entry.ChunkIndex, ct));
            a.Source = FileAction.Rebuild;
            // Every chunk gets a null local source, so BuildFile decodes each one from the store
            // and reuses none of the changed file.
            a.Chunks = index.Chunks.Select(c => (c, (LocalChunk)null)).ToList();
            foreach (var c in index.Chunks)
                consider(c.Object, c.ObjectSize, c.Size);
            return need;
        }

        // ----------------------------------------------------------- swapping

        private void SwapOne(SwapJournal j, FileActionKind kind, string rel)
        {
            // Each live file is moved aside to the journal's old path before the new file takes
            // its place, so Rollback can move it back.
            var live = j.TargetPath(rel);
            switch (kind)
            {
                case FileActionKind.Replace:
                    MoveCreating(live, j.OldPath(rel));
                    MoveCreating(j.NewPath(rel), live);
                    break;
                case FileActionKind.Add:
                    // A file may have appeared since planning. It is kept as the old copy rather
                    // than overwritten.
                    if (_fs.FileExists(live)) MoveCreating(live, j.OldPath(rel));
                    MoveCreating(j.NewPath(rel), live);
                    break;
                case FileActionKind.Remove:
                    // A file already gone leaves nothing to move, and the step is done.
                    if (_fs.FileExists(live)) MoveCreating(live, j.OldPath(rel));
                    break;
            }
        }

        /// <summary>
        /// Moves a file, creating the destination folder first. Sharing and lock errors are retried
        /// using the LockRetryDelaysMs schedule. Delays of [100, 500] give three tries, after which
        /// the locking programs are looked up and a FileLockedException is thrown.
        /// </summary>
        private void MoveCreating(string from, string to)
        {
            var dir = Path.GetDirectoryName(to);
            if (!_fs.DirectoryExists(dir)) _fs.CreateDirectory(dir);
            // A null delay list means no retries: the first sharing violation goes straight to the
            // lock lookup.
            var delays = _opt.LockRetryDelaysMs ?? Array.Empty<int>();
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    _fs.MoveFile(from, to);
                    return;
                }
                catch (IOException ex) when (IsSharingViolation(ex))
                {
                    if (attempt < delays.Length)
                    {
                        _log?.Write(LogLevel.Warn, $"{Path.GetFileName(from)} is in use; trying again in {delays[attempt]} ms ({attempt + 1}/{delays.Length}).");
                        // Sleeps through the options' Sleep, so tests can pass a delay without
                        // real waiting.
                        _opt.Sleep(delays[attempt]);
                        continue;
                    }
                    var who = _lockFinder.WhoLocks(new[] { from });
                    var names = who.Count > 0 ? string.Join(", ", who.Select(w => w.ToString())) : "an unknown program";
                    _log?.Write(LogLevel.Error, from + " is locked by " + names + ": " + ex.Message);
                    throw new FileLockedException(Path.GetFileName(from) + " is in use by " + names + ".", from, who, ex);
                }
            }
        }

        private static bool IsSharingViolation(IOException ex)
        {
            // On non-Windows systems no IOException counts as a sharing violation, so moves are
            // never retried there.
            if (!OsPath.IsWindows) return false;
            // The Windows error code is in the low 16 bits of the HRESULT.
            int hr = ex.HResult & 0xFFFF;
            return hr == 32 || hr == 33 || hr == 5; // SHARING_VIOLATION, LOCK_VIOLATION, ACCESS_DENIED
        }

        // ----------------------------------------------------------- rollback

        /// <summary>Puts a module back the way it was.</summary>
        public void Rollback(SwapJournal j)
        {
            // Undoes the recorded operations newest first. Every step checks which files exist, so
            // a rollback that stopped partway can be run again. For example, after a crash between
            // the two moves of a Replace (live gone, old and new present), only the old file is
            // moved back.
            foreach (var (kind, rel) in j.Ops.AsEnumerable().Reverse())
            {
                var live = j.TargetPath(rel);
                var old = j.OldPath(rel);
                var made = j.NewPath(rel);
                switch (kind)
                {
                    case FileActionKind.Replace:
                    case FileActionKind.Add:
                        // The live file being present while the new-file path is empty means the
                        // new file was moved in. For a Replace it is moved back out only if an old
                        // copy exists to take its place.
                        if (_fs.FileExists(live) && !_fs.FileExists(made))
                        {
                            // the new file is in place: move it back out when the old copy
                            // can take its place (or there was none)
                            if (kind == FileActionKind.Add || _fs.FileExists(old))
                                MoveCreating(live, made);
                        }
                        // The old copy is restored only when the live path is free, so a file that
                        // could not be moved out is never overwritten.
                        if (_fs.FileExists(old) && !_fs.FileExists(live))
                            MoveCreating(old, live);
                        break;

                    case FileActionKind.Remove:
                        if (_fs.FileExists(old) && !_fs.FileExists(live))
                            MoveCreating(old, live);
                        break;
                }
            }
            // Deleting the staging folder also removes the built files and the saved journal
            // record, along with everything else under it.
            var staging = SwapJournal.StagingDir(j.ModuleFolder);
            _fs.DeleteDirectory(staging, recursive: true);
            // Folders left empty by undone Adds are removed. The module folder itself stays.
            RemoveEmptyDirs(j.ModuleFolder);
            _log?.Write(LogLevel.Info, "Rolled back " + j.ModuleFolder);
        }

        /// <summary>
        /// Gathers the replaced files into the backup folder and drops the
        /// staging folder — last step of a module update, only ever run with a
        /// journal already stamped "committed".
        /// </summary>
        private void FinishCommit(SwapJournal j)
        {
            var stagingRoot = SwapJournal.StagingDir(j.ModuleFolder);
            var old = Path.Combine(stagingRoot, "old");
            // The old files go only into the updater's own backup folder, and
            // never out of a staging area that is a junction/reparse point.
            if (!IsUnder(j.BackupDir, _paths.BackupRoot) ||
                IsReparsePoint(stagingRoot) || IsReparsePoint(old))
            {
                _log?.Write(LogLevel.Warn, "Swap journal in " + j.ModuleFolder + " ignored: its backup folder or staging folder is not one this updater made.");
                return;
            }
            try
            {
                if (_fs.DirectoryExists(old))
                {
                    // The prefix ends with a separator, so Substring gives the path relative to
                    // the old folder, and the same layout is rebuilt under BackupDir.
                    var oldPrefix = OsPath.WithTrailingSeparator(old);
                    foreach (var f in _fs.EnumerateFiles(old, recursive: true).ToList())
                    {
                        var rel = f.Substring(oldPrefix.Length);
                        var dest = Path.Combine(j.BackupDir, rel);
                        _fs.CreateDirectory(Path.GetDirectoryName(dest));
                        // An older backup of the same file is deleted first, so the move does not
                        // fail on an existing target.
                        if (_fs.FileExists(dest)) _fs.DeleteFile(dest);
                        // On one volume the file is moved; across volumes it is copied and then
                        // deleted.
                        if (_fs.SameVolume(f, dest)) _fs.MoveFile(f, dest);
                        else { _fs.CopyFile(f, dest, overwrite: true); _fs.DeleteFile(f); }
                    }
                }
                // Staging, including the committed journal, is deleted only after all old files
                // are out. If a move fails, the journal remains and recovery runs FinishCommit
                // again.
                _fs.DeleteDirectory(SwapJournal.StagingDir(j.ModuleFolder), recursive: true);
                RemoveEmptyDirs(j.ModuleFolder);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The new files are already installed; only the backup copy is incomplete.
                _log?.Write(LogLevel.Warn, "The update is installed, but the backup copy could not be completed: " + ex.Message + " (the old files stay in " + old + ")");
            }
        }

        /// <summary>
        /// Strict: a backup folder equal to BackupRoot itself does not count.
        /// </summary>
        private static bool IsUnder(string dir, string root) => OsPath.IsStrictlyUnder(dir, root);

        private static bool IsReparsePoint(string dir)
        {
            // An error reading the attributes counts as a reparse point, so FinishCommit moves
            // nothing rather than following an unchecked link.
            try { return Directory.Exists(dir) && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return true; }
        }

        /// <summary>
        /// Depth first: each child is emptied before it is tested. Only subfolders can be removed,
        /// never root itself. An I/O or access error stops the rest of the walk silently.
        /// </summary>
        private void RemoveEmptyDirs(string root)
        {
            try
            {
                foreach (var d in _fs.EnumerateDirectories(root).ToList())
                {
                    RemoveEmptyDirs(d);
                    if (!_fs.EnumerateFiles(d, recursive: true).Any() && !_fs.EnumerateDirectories(d).Any())
                        _fs.DeleteDirectory(d, recursive: false);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Called at the start of every apply: putting it here means a crash in the middle of a
        /// swap gets fixed the next time the updater runs, before anything else touches the folder.
        /// </summary>
        public int RecoverInterrupted(string modulesPath)
        {
            int found = 0;
            // Each module folder is examined. An unlistable modules folder yields none, so
            // recovery does nothing and the apply carries on.
            foreach (var dir in SafeDirs(modulesPath))
            {
                SwapJournal j;
                // An unreadable journal is logged and left in place with its staging folder, so
                // nothing is rolled back or finished for that module.
                try { j = SwapJournal.Load(_fs, dir); }
                catch (Exception ex) { _log?.Write(LogLevel.Warn, "Unreadable swap journal in " + dir + ": " + ex.Message); continue; }

                // Staging with no journal means the crash came before the swap started, so only
                // the built files are deleted.
                if (j == null)
                {
                    var staging = SwapJournal.StagingDir(dir);
                    if (_fs.DirectoryExists(staging))
                    {
                        // provisional files, nothing has been swapped yet
                        _fs.DeleteDirectory(staging, recursive: true);
                        found++;
                    }
                    continue;
                }

                // found counts folders that had a journal or leftover staging.
                found++;
                // A committed journal is finished, moving the old files to backup. Any other state
                // is rolled back to the previous files.
                if (j.State == SwapJournal.Committed)
                {
                    _log?.Write(LogLevel.Info, "Finishing an interrupted update in " + dir);
                    FinishCommit(j);
                }
                else
                {
                    _log?.Write(LogLevel.Warn, "An update was interrupted in " + dir + "; putting the previous files back.");
                    Rollback(j);
                }
            }
            return found;
        }

        private IEnumerable<string> SafeDirs(string d)
        {
            // Listing is forced here, so an I/O or access error yields an empty list instead of
            // surfacing during iteration.
            try { return _fs.EnumerateDirectories(d).ToList(); }
            catch (IOException) { return new List<string>(); }
            catch (UnauthorizedAccessException) { return new List<string>(); }
        }

        private void PruneBackups(string keep)
        {
            try
            {
                // The try covers the whole loop, so the first folder that cannot be deleted ends
                // pruning and the later ones stay.
                foreach (var d in _fs.EnumerateDirectories(_paths.BackupRoot).ToList())
                    if (!OsPath.SameFolder(d, keep))
                        _fs.DeleteDirectory(d, recursive: true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { _log?.Write(LogLevel.Detail, "Old backup not removed: " + ex.Message); }
        }

        private void PurgeCache(InstallPlan plan)
        {
            // Kept objects are the chunk indexes the hash cache still knows plus this plan's
            // indexes. Ordinal comparison matches exact object names.
            var keep = new HashSet<string>(_hashes.KnownIndexObjects.Concat(plan.ChunkIndexObjects), StringComparer.Ordinal);
            foreach (var m in plan.Modules)
                foreach (var a in m.Actions.Where(x => x.Kind != FileActionKind.Remove))
                    if (a.Source == FileAction.Rebuild)
                        foreach (var (c, src) in a.Chunks)
                        {
                            // Only store objects are deleted. Chunks read from local files have no
                            // stored object to remove.
                            if (src == null && !keep.Contains(c.Object)) _store.Delete(c.Object);
                        }
                    else if (a.Source == FileAction.Download && !keep.Contains(a.Entry.Object))
                        _store.Delete(a.Entry.Object);
        }

        // -------------------------------------------------------- verification

        public async Task<VerifyReport> VerifyAsync(InstallPlanner planner, ReleaseManifest manifest,
            byte[] manifestBytes, GameTarget game, string installedReleaseId,
            IProgress<string> status, CancellationToken ct)
        {
            // The manifest is planned against itself with forced hashing, so every installed file
            // is rehashed and the returned plan doubles as a repair plan.
            var plan = await planner.PlanAsync(manifest, manifestBytes, game, manifest, installedReleaseId,
                forceHash: true, status, ct).ConfigureAwait(false);

            var report = new VerifyReport { RepairPlan = plan };
            foreach (var m in plan.Modules)
            {
                // LastChecks holds the per-file states from the PlanAsync call just made, keyed by
                // module id.
                var ic = planner.LastChecks[m.Module.Id];
                report.Checked += ic.Files.Count;
                foreach (var f in ic.Files)
                {
                    var modulePath = m.Module.Folder + "/" + f.Path;
                    // Only Ok and Missing are named states. Every other state is counted as
                    // modified.
                    if (f.State == InstalledFileState.Ok) report.Ok++;
                    else if (f.State == InstalledFileState.Missing) report.Missing.Add(modulePath);
                    else report.Modified.Add(modulePath);
                }
                report.Extra.AddRange(m.Extra.Select(x => m.Module.Folder + "/" + x));

                // Strip the "downloaded from the internet" marks from every file
                // of this manifest that is present.
                foreach (var f in m.Module.Files)
                {
                    var local = InstallPlanner.ToLocal(m.TargetFolder, f.Path);
                    // The counter rises only when a mark was actually removed. I/O errors are
                    // ignored, so a locked file does not stop the verification.
                    try { if (_fs.FileExists(local) && _fs.ClearMarkOfTheWeb(local)) report.MarkOfTheWebCleared++; }
                    catch (IOException) { }
                }
            }
            report.Duplicates.AddRange(DuplicateModuleScanner.Scan(_fs, game, manifest));
            // Saves the hash cache after the forced hashing run.
            _hashes.Save();
            _log?.Write(LogLevel.Info, $"Verify: {report.Ok}/{report.Checked} files OK, {report.Missing.Count} missing, {report.Modified.Count} different, {report.Extra.Count} extra, {report.MarkOfTheWebCleared} internet marks removed, {report.Duplicates.Count} duplicate copies.");
            return report;
        }

        // ---------------------------------------------------------- removal

        public void RemoveModules(ReleaseManifest manifest, string modulesPath)
        {
            foreach (var m in manifest.Modules)
            {
                var dir = Path.Combine(modulesPath, m.Folder);
                if (!_fs.DirectoryExists(dir)) continue;
                // A folder whose module file names another id is left alone. A folder with no
                // readable id is deleted.
                var id = DuplicateModuleScanner.ReadModuleId(_fs, dir);
                // Ids are compared without regard to case.
                if (id != null && !string.Equals(id, m.Id, StringComparison.OrdinalIgnoreCase))
                {
                    _log?.Write(LogLevel.Warn, "Not removing " + dir + ": it holds another module (" + id + ").");
                    continue;
                }
                _fs.DeleteDirectory(dir, recursive: true);
                _log?.Write(LogLevel.Info, "Removed " + dir);
            }
        }
    }
}
