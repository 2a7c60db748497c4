/*
 * Wires the updater's parts together from one config and offers the player-facing flows built on
 * them: finding the game, checking a channel's current release, installing or pre-downloading the
 * resulting plan, verifying files on disk and building support logs. The constructor creates every
 * collaborator once, and callers may pass their own file system, HTTP client, locator, process
 * probe, lock finder, verifier, retry policy or Authenticode inspector. CheckAsync and VerifyAsync
 * need Game, which LocateGame or ChooseGame sets. CheckAsync produces the plan that InstallAsync
 * and PreDownloadIfDueAsync consume. State and the installed-manifest copy on disk are shared by
 * all flows and saved after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.Game;
using Ralvelin.Updater.Core.Game.Linux;
using Ralvelin.Updater.Core.Install;
using Ralvelin.Updater.Core.IO;
using Ralvelin.Updater.Core.Json;
using Ralvelin.Updater.Core.Logging;
using Ralvelin.Updater.Core.Model;
using Ralvelin.Updater.Core.Net;
using Ralvelin.Updater.Core.News;
using Ralvelin.Updater.Core.Objects;
using Ralvelin.Updater.Core.Planning;
using Ralvelin.Updater.Core.SelfUpdate;
using Ralvelin.Updater.Core.Schedule;
using Ralvelin.Updater.Core.Security;

namespace Ralvelin.Updater.Core
{
    public sealed class UpdaterService
    {
        /// <summary>
        /// Raw bytes of the installed-manifest copy as read from disk, kept beside the parsed
        /// InstalledManifest so VerifyAsync can pass the planner the exact bytes; both fields are
        /// set and cleared together.
        /// </summary>
        private byte[] _installedManifestBytes;

        /// <summary>
        /// Each null optional argument is replaced by a default. The order matters: Paths is needed
        /// for the log and state, and Fetcher is needed by the pacer, source, store, clients and
        /// self-updater built after it.
        /// </summary>
        public UpdaterService(UpdaterConfig config, UpdaterPaths paths = null, IFileSystem fs = null, HttpClient http = null, IGameLocator locator = null, IProcessProbe processes = null, ILockingProcessFinder lockFinder = null, IManifestVerifier verifier = null, RetryPolicy retry = null, IAuthenticodeInspector authenticode = null)
        {
            Config = config;
            Paths = paths ?? UpdaterPaths.Default();
            Fs = fs ?? new RealFileSystem();
            Log = new UpdaterLog(Paths.LogDir);
            State = UpdaterState.Load(Paths.StateFile);
            Endpoints = new ServerEndpoints(config.BaseUrl);
            Fetcher = new HttpFetcher(http ?? HttpFetcher.CreateClient(config.AppVersion), Fs, Log, retry);
            // The pacer waits between requests using the same delay routine as the fetcher's retry
            // policy; the lambda reads Fetcher when it runs, after the assignment above.
            Fetcher.Pacer = new RequestPacer(RequestPacer.DefaultRequestsPerSecond) { Delay = (t, c) => Fetcher.Retry.Delay(t, c) };
            Source = new HttpReleaseSource(Endpoints, Fetcher);
            Store = new ObjectStore(Paths, Fs, Fetcher, Log);
            Hashes = new HashCache(Paths.HashCacheFile, Fs);
            // Windows has the detection library; elsewhere the game is found in Steam's Linux libraries.
            Locator = locator ?? (OsPath.IsWindows ? (IGameLocator)new DetectionGameLocator() : new LinuxSteamLocator(fs: Fs));
            // With AllowUnsigned set, the developer verifier is used in place of the release
            // signature verifier built from the configured trusted keys.
            Verifier = verifier ?? (config.AllowUnsigned ? (IManifestVerifier)new DevAcceptAllVerifier() : new ReleaseSignatureVerifier(config.TrustedKeysPem));
            Queue = new QueueSlotClient(Fetcher, Endpoints, Log);
            Support = new SupportClient(Fetcher, Endpoints);
            Planner = new InstallPlanner(Fs, Hashes, Store, Source, Paths, Log);
            // Like the locator, the process probe defaults to a Windows or a Linux implementation
            // depending on the platform.
            Engine = new InstallEngine(Fs, Paths, Store, Source, Queue, Hashes,
                                       processes ?? (OsPath.IsWindows ? (IProcessProbe)new SystemProcessProbe() : new LinuxProcessProbe()), lockFinder, Log,
                                       new EngineOptions { Connections = config.Connections });
            SelfUpdate = new SelfUpdater(Endpoints, Fetcher, Paths, config.TrustedKeysPem,
                                       authenticode, Log, config.AppVersion, config.CurrentExe);
        }

        public SelfUpdater SelfUpdate { get; }
        public UpdaterConfig Config { get; }
        public UpdaterPaths Paths { get; }
        public IFileSystem Fs { get; }
        public UpdaterLog Log { get; }
        public UpdaterState State { get; }
        public ServerEndpoints Endpoints { get; }
        public HttpFetcher Fetcher { get; }
        public IReleaseSource Source { get; }
        public ObjectStore Store { get; }
        public HashCache Hashes { get; }
        public IGameLocator Locator { get; }
        public IManifestVerifier Verifier { get; }
        public QueueSlotClient Queue { get; }
        public SupportClient Support { get; }
        public InstallPlanner Planner { get; }
        public InstallEngine Engine { get; }

        /// <summary>
        /// Null until a locate or choice finds a valid folder, and set back to null when LocateGame
        /// finds nothing.
        /// </summary>
        public GameTarget Game { get; private set; }
        /// <summary>What the last detection scan found; sent with support logs.</summary>
        public GameSearch LastSearch { get; private set; }
        public ReleaseManifest InstalledManifest { get; private set; }
        /// <summary>
        /// Copy of the last installed release's manifest in the updater's home folder;
        /// SaveInstalledManifest writes it and LoadInstalledManifest reads it.
        /// </summary>
        private string InstalledManifestFile => System.IO.Path.Combine(Paths.Home, "installed-manifest.json");

        public void SaveState()
        {
            // I/O and permission failures while saving are only logged as warnings, so a read-only
            // home folder does not abort a check or install; any other exception still propagates.
            try { State.Save(Paths.StateFile); }
            catch (System.IO.IOException ex) { Log.Warn("Could not save settings: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { Log.Warn("Could not save settings: " + ex.Message); }
        }

        /// <summary>Finds Bannerlord: the fixed or saved choice first, then automatic detection.</summary>
        public GameSearch LocateGame()
        {
            // Order of preference: a fixed path from config is validated alone with no fallback; a
            // saved path falls back to a full scan only when it no longer validates; with neither,
            // a full scan runs.
            GameSearch search;
            if (!string.IsNullOrEmpty(Config.FixedGamePath))
            {
                search = Locator.Validate(Config.FixedGamePath);
            }
            else if (!string.IsNullOrEmpty(State.GamePath))
            {
                search = Locator.Validate(State.GamePath);
                if (search.Found.Count == 0)
                {
                    Log.Warn("The saved game folder is no longer valid: " + search.Message);
                    search = Locator.FindAll();
                }
            }
            else
            {
                search = Locator.FindAll();
            }

            LastSearch = search;
            // When several installs are found, the first one in the search result is used.
            Game = search.Found.FirstOrDefault();
            if (Game != null)
            {
                Log.Info("Game: Bannerlord " + (Game.GameVersion ?? "(version unknown)") + " (" + Game.StoreLabel + ") at " + Game.Root);
                // Only a first automatic find is remembered. A fixed config path is never written
                // into state, and an existing saved path is kept even when a fallback scan found a
                // different folder.
                if (State.GamePath == null && string.IsNullOrEmpty(Config.FixedGamePath))
                {
                    State.GamePath = Game.Root;
                    SaveState();
                }
                // Recovery of an interrupted update runs on every successful locate; a failure
                // there is logged and does not undo the detection.
                try { Engine.RecoverInterrupted(Game.ModulesPath); }
                catch (Exception ex) { Log.Error("Recovery of an interrupted update failed: " + ex.Message); }
            }
            else
            {
                Log.Warn(search.Message);
            }
            // Runs whether or not a game was found, so InstalledManifest matches the disk copy
            // after every locate.
            LoadInstalledManifest();
            return search;
        }

        /// <summary>
        /// Validates a folder the player picked. Only a valid pick replaces Game and the saved
        /// path; an invalid one leaves the current game untouched but still becomes LastSearch.
        /// Unlike LocateGame, it runs no recovery and does not reload the installed manifest.
        /// </summary>
        public GameSearch ChooseGame(string path)
        {
            var search = Locator.Validate(path);
            if (search.Found.Count > 0)
            {
                Game = search.Found[0];
                State.GamePath = Game.Root;
                SaveState();
                Log.Info("Game folder changed to " + Game.Root);
            }
            LastSearch = search;
            return search;
        }

        private void LoadInstalledManifest()
        {
            try
            {
                // A missing file leaves both fields null. Any read or parse failure also clears
                // both, so a corrupt copy counts as no installed manifest.
                _installedManifestBytes = System.IO.File.Exists(InstalledManifestFile) ? System.IO.File.ReadAllBytes(InstalledManifestFile) : null;
                InstalledManifest = _installedManifestBytes == null ? null : ManifestCodec.Parse(_installedManifestBytes);
            }
            catch (Exception) { InstalledManifest = null; _installedManifestBytes = null; }
        }

        /// <summary>
        /// Checks run in this order: signature over the raw bytes, parsing, structural validation
        /// (at most the first three errors are shown), updater-specific rules, and finally that the
        /// manifest names the requested release id. Only when all pass are the manifest, the
        /// verification result and the same signed bytes returned, so callers store exactly what
        /// was verified.
        /// </summary>
        public async Task<(ReleaseManifest Manifest, VerificationResult Verification, byte[] Bytes)> FetchManifestAsync(string releaseId, CancellationToken ct)
        {
            var signed = await Source.GetManifestAsync(releaseId, ct).ConfigureAwait(false);
            // Verification comes before parsing, so bytes that fail it are never parsed.
            var verification = Verifier.Verify(signed.Bytes, signed.Signature);
            if (!verification.Trusted)
                throw new InstallException(verification.Message, null) { Kind = ProblemKind.ReleaseRefused };

            var manifest = ManifestCodec.Parse(signed.Bytes);
            var v = ManifestValidator.Validate(manifest);
            if (!v.IsValid)
                throw new ManifestException("The release file is invalid and was refused: " + string.Join("; ", v.Errors.Take(3)));
            // Validation warnings do not refuse the release; they are only logged at detail level.
            foreach (var w in v.Warnings) Log.Detail("Manifest: " + w);
            string updaterProblem = UpdaterManifestRules.Check(manifest);
            if (updaterProblem != null) throw new ManifestException("The release was refused: " + updaterProblem);

            // A signed manifest for one release cannot be served under another id from the release
            // index.
            if (manifest.ReleaseId != releaseId)
                throw new InstallException("The release index and the release file disagree (" + releaseId + " vs " + manifest.ReleaseId + "); refused.", null) { Kind = ProblemKind.ReleaseRefused };

            return (manifest, verification, signed.Bytes);
        }

        public async Task<List<SecurityScan>> FetchSecurityAsync(string releaseId, CancellationToken ct)
        {
            try
            {
                // Security results are optional. A not-found response gives null and an empty
                // list, and any other failure except cancellation is logged at detail level and
                // also gives an empty list. The response is capped at 64 << 20 = 67,108,864 bytes.
                var bytes = await Fetcher.GetBytesAsync(Endpoints.Security(releaseId), ct, allowNotFound: true, maxBytes: 64L << 20).ConfigureAwait(false);
                if (bytes == null) return new List<SecurityScan>();
                return SecurityScan.Parse(Json.Json.ParseObject(System.Text.Encoding.UTF8.GetString(bytes)));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log.Detail("No security results: " + ex.Message); return new List<SecurityScan>(); }
        }

        /// <summary>Public chronicle from the site. Best-effort and read-only.</summary>
        public async Task<List<SiteNewsItem>> FetchSiteNewsAsync(CancellationToken ct)
        {
            var hub = await FetchSiteHubAsync(ct).ConfigureAwait(false);
            return hub?.News;
        }

        /// <summary>Chronicle and battle nights.</summary>
        public async Task<SiteHub> FetchSiteHubAsync(CancellationToken ct)
        {
            try
            {
                // A separate fetcher on the shared HTTP client, with no log passed and at most two
                // attempts. The response cap is 512 << 10 = 524,288 bytes. A not-found response,
                // or any failure except cancellation, returns null.
                var fetcher = new HttpFetcher(Fetcher.Client, Fs, null, new RetryPolicy { MaxAttempts = 2 });
                var bytes = await fetcher.GetBytesAsync(Endpoints.SiteNews, ct, allowNotFound: true, maxBytes: 512L << 10).ConfigureAwait(false);
                if (bytes == null) { Log.Detail("No site news (" + Endpoints.SiteNews.AbsolutePath + " not found)."); return null; }
                var hub = SiteNews.ParseHub(bytes);
                Log.Detail("Site news: " + hub.News.Count + " chronicle(s), " + hub.Musters.Count + " battle night(s).");
                return hub;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log.Detail("No site news: " + ex.Message); return null; }
        }

        /// <summary>
        /// Small advisory file; absent means nothing to announce.
        /// </summary>
        public async Task<ServerNotice> FetchServerNoticeAsync(CancellationToken ct)
        {
            try
            {
                // A single attempt with a 16 << 10 = 16,384 byte cap. A missing file, a null parse
                // result or any error except cancellation all mean no notice.
                var fetcher = new HttpFetcher(Fetcher.Client, Fs, null, new RetryPolicy { MaxAttempts = 1 });
                var bytes = await fetcher.GetBytesAsync(Endpoints.Status, ct, allowNotFound: true, maxBytes: 16L << 10).ConfigureAwait(false);
                if (bytes == null) return null;
                var notice = ServerNotice.Parse(bytes, Config.BaseUrl);
                if (notice != null) Log.Info("The server has paused downloads (event lock)" + (notice.UntilUtc != null ? " until " + notice.UntilUtc.Value.ToString("u", System.Globalization.CultureInfo.InvariantCulture) : "") + ".");
                return notice;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log.Detail("No server notice: " + ex.Message); return null; }
        }

        /// <summary>
        /// Reports expected failures in CheckResult.Error instead of throwing: a missing game, no
        /// release on the channel, a rollback not yet accepted, and the exception types listed in
        /// the catch. Cancellation and other exception types propagate.
        /// </summary>
        public async Task<CheckResult> CheckAsync(IProgress<string> status = null, CancellationToken ct = default)
        {
            var result = new CheckResult();
            if (Game == null) { result.Error = "Bannerlord was not found. Choose its folder in Settings."; return result; }

            // Set just before planning, so failures from planning onward are not flagged as a
            // refused release; ReleaseRefused describes only problems with fetching and checking
            // the manifest.
            bool planning = false;
            try
            {
                status?.Report("Asking the server for the current release…");
                result.LatestReleaseId = await Source.GetCurrentReleaseIdAsync(State.Channel, ct).ConfigureAwait(false);
                if (result.LatestReleaseId == null) { result.Error = "No release is published on the " + State.Channel + " channel yet."; return result; }
                Log.Info("Channel " + State.Channel + ": current release " + result.LatestReleaseId + " (installed: " + (State.InstalledReleaseId ?? "none") + ")");

                var (manifest, verification, manifestBytes) = await FetchManifestAsync(result.LatestReleaseId, ct).ConfigureAwait(false);
                result.Manifest = manifest;
                result.Signature = verification;
                Log.Info(verification.Message);

                // The manifest's own channel must equal the requested one, so a release signed for
                // another channel cannot be pointed at this one.
                if (!string.Equals(manifest.Channel, State.Channel, StringComparison.Ordinal))
                    throw new ManifestException("The server pointed the " + State.Channel + " channel to a release signed for '" + manifest.Channel + "'. Refused.");

                // Null when the disk copy is missing or belongs to a different release than State
                // records. In that case the rollback check is skipped and the planner gets no
                // installed manifest.
                var installedForCheck = InstalledForPlanning();

                // Anti-rollback: an older release is honoured only when the player explicitly accepted it.
                if (installedForCheck != null)
                {
                    var i = installedForCheck.PublishedUtc(); var n = manifest.PublishedUtc();
                    // Example: if the installed release was published at time 10, the server
                    // offers one from time 5, and AllowRollbackTo is unset, then i > n and the
                    // check stops with RollbackOffered. After AcceptRollback with that release id
                    // the same case passes. If either publish time is missing, no rollback check
                    // applies.
                    if (i != null && n != null && i > n && State.AllowRollbackTo != manifest.ReleaseId)
                    {
                        result.RollbackOffered = true;
                        result.Error = "The server now offers an older release (" + manifest.ReleaseId + ", published " + manifest.PublishedAt + ") than the one you have (" + installedForCheck.ReleaseId + "). This normally means the team took back a broken update. Nothing was changed. Press \"Accept the rollback\" only if the team announced it on Discord; otherwise just check again later.";
                        Log.Warn(result.Error + " (An unannounced rollback could also be a replayed old release: refused until the player accepts.)");
                        return result;
                    }
                }

                status?.Report("Comparing with the files on your PC…");
                planning = true;
                result.Plan = await Planner.PlanAsync(manifest, manifestBytes, Game, installedForCheck, State.InstalledReleaseId, forceHash: false, status, ct).ConfigureAwait(false);
                result.Plan.SignatureStatus = verification.Message;
                // Any listed exception from planning or Preflight reaches the catch below with
                // planning true.
                Engine.Preflight(result.Plan);

                // The hash cache and state are saved only after a successful plan; LastCheckUtc
                // uses the round-trip "o" format.
                Hashes.Save();
                State.LastCheckUtc = DateTime.UtcNow.ToString("o");
                // With changes, PreDownloadPolicy records the release id and current time in
                // State, which IsDue later reads from State.
                if (result.Plan.HasChanges)
                    PreDownloadPolicy.Observe(State, manifest.ReleaseId, DateTime.UtcNow);
                else if (State.InstalledReleaseId != manifest.ReleaseId)
                {
                    // The team rolled back to a release already on disk: adopt it without a download.
                    State.InstalledReleaseId = manifest.ReleaseId;
                    // Writing the copy also reloads it, so InstalledForPlanning matches the newly
                    // adopted id at once.
                    SaveInstalledManifest(manifestBytes);
                    // Adopting uses up the rollback permission as installing does, so a later
                    // replay of this release is refused again.
                    if (State.AllowRollbackTo == manifest.ReleaseId) State.AllowRollbackTo = null;
                }
                SaveState();

                // The change count is the sum of actions over all modules in the plan.
                Log.Info(result.Plan.HasChanges ? $"Update available: {result.Plan.Modules.Sum(x => x.Actions.Count)} file changes, {Units.Bytes(result.Plan.DownloadBytes)} to download." : "Your mod files are up to date.");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is HttpFetchException or InstallException or ManifestException or FormatException or HttpRequestException or System.IO.IOException or NotSupportedException or Objects.CorruptObjectException or UnauthorizedAccessException or System.IO.InvalidDataException)
            {
                var problem = PlayerErrors.ForCheck(ex);
                result.Error = problem.Message;
                result.ErrorDetail = problem.Detail;
                // Example: a ManifestException from the channel check sets ReleaseRefused, while
                // an InstallException of kind ReleaseRefused raised during planning does not,
                // because planning is already true.
                result.ReleaseRefused = !planning && (ex is ManifestException || problem.Kind == ProblemKind.ReleaseRefused);
                Log.Error("Check failed: " + PlayerErrors.Technical(ex));
            }
            return result;
        }

        /// <summary>
        /// Null bytes are ignored. I/O and permission errors are swallowed; when writing fails, no
        /// reload happens and the previous in-memory copy stays.
        /// </summary>
        private void SaveInstalledManifest(byte[] bytes)
        {
            if (bytes == null) return;
            try { System.IO.Directory.CreateDirectory(Paths.Home); System.IO.File.WriteAllBytes(InstalledManifestFile, bytes); LoadInstalledManifest(); }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Applies a plan and returns the engine's backup folder. A failure marked CanReplan, with
        /// no cancellation and a game present, leads to one fresh plan from the same manifest and
        /// bytes and one more apply. Errors from that second apply propagate, and if re-planning
        /// itself fails, the original exception is thrown again.
        /// </summary>
        public async Task<string> InstallAsync(InstallPlan plan, IProgress<EngineProgress> progress = null, CancellationToken ct = default)
        {
            string backupFolder;
            try
            {
                // Returns the backup folder path for the applied plan.
                backupFolder = await Engine.ApplyAsync(plan, State, progress, ct).ConfigureAwait(false);
            }
            catch (InstallException ex) when (ex.CanReplan && !ct.IsCancellationRequested && Game != null)
            {
                // A file reused from disk did not match what the check saw: check the files
                // once more and retry once; a second failure reports.
                Log.Warn("Install failed because of a reused local file (" + ex.Detail + "); checking the files again and retrying once.");
                progress?.Report(new EngineProgress { Phase = EnginePhase.Checking, Message = "Some files changed while installing; checking again…" });
                InstallPlan fresh;
                try
                {
                    fresh = await Planner.PlanAsync(plan.Manifest, plan.ManifestBytes, Game, InstalledForPlanning(), State.InstalledReleaseId, forceHash: false, status: null, ct).ConfigureAwait(false);
                }
                catch (Exception checkEx) when (!(checkEx is OperationCanceledException))
                {
                    Log.Error("Could not check the files again: " + PlayerErrors.Technical(checkEx));
                    throw ex;
                }
                // The fresh plan keeps the original signature status, and the hash cache is saved
                // before applying, as CheckAsync does.
                fresh.SignatureStatus = plan.SignatureStatus;
                Hashes.Save();
                backupFolder = await Engine.ApplyAsync(fresh, State, progress, ct).ConfigureAwait(false);
                plan = fresh;
            }

            // Only here, after the release actually installed.
            SaveInstalledManifest(plan.ManifestBytes);
            // A rollback permission is single-use: it is cleared once that release is installed.
            if (State.AllowRollbackTo == plan.Manifest.ReleaseId) State.AllowRollbackTo = null;
            SaveState();
            return backupFolder;
        }

        /// <summary>
        /// Downloads a due release in the background without installing it.
        /// Returns true when work was pre-downloaded.
        /// </summary>
        public async Task<bool> PreDownloadIfDueAsync(CheckResult latest, IProgress<EngineProgress> progress, CancellationToken ct)
        {
            // Returns false without a plan that has changes and pending downloads, or before the
            // policy reports the release as due.
            if (latest?.Plan == null || !latest.Plan.HasChanges || latest.Plan.Downloads.Count == 0) return false;
            if (!PreDownloadPolicy.IsDue(State, DateTime.UtcNow)) return false;
            // Always checked with the safety net, whatever Settings says.
            var problems = Engine.SpaceProblems(latest.Plan, downloadOnly: true);
            if (problems.Count > 0) { Log.Warn("Background pre-download skipped: " + problems[0]); return false; }
            Log.Info("Pre-downloading release " + latest.Manifest.ReleaseId + " in the background (nothing is installed until you click Update).");
            // After a successful download, PendingDownloaded is saved and the plan's download list
            // is emptied, so the same plan installs without downloading again. A throwing download
            // leaves both unchanged.
            await Engine.DownloadAsync(latest.Plan, State.InstallId, progress, ct).ConfigureAwait(false);
            State.PendingDownloaded = true; SaveState();
            latest.Plan.Downloads.Clear(); // already on disk; Update will not download them a second time
            return true;
        }

        /// <summary>
        /// Compares files on disk against the installed release. It uses the local copy when it
        /// matches State; otherwise it fetches and verifies the manifest for the recorded release
        /// id, or for the channel's current release when none is recorded. The engine's repair plan
        /// is labelled and preflighted before the report is returned.
        /// </summary>
        public async Task<VerifyReport> VerifyAsync(IProgress<string> status = null, CancellationToken ct = default)
        {
            if (Game == null) throw new InstallException("Bannerlord was not found.", null);
            var installed = InstalledForPlanning();
            // Used only when the local copy qualifies; both values are replaced below when a
            // manifest has to be fetched.
            byte[] installedBytes = _installedManifestBytes;
            if (installed == null)
            {
                var id = State.InstalledReleaseId ?? await Source.GetCurrentReleaseIdAsync(State.Channel, ct).ConfigureAwait(false);
                if (id == null) throw new InstallException("No release to compare with.", null);
                var fetched = await FetchManifestAsync(id, ct).ConfigureAwait(false);
                installed = fetched.Manifest; installedBytes = fetched.Bytes;
            }
            var report = await Engine.VerifyAsync(Planner, installed, installedBytes, Game, State.InstalledReleaseId, status, ct).ConfigureAwait(false);
            report.RepairPlan.SignatureStatus = "Repair of the installed release";
            Engine.Preflight(report.RepairPlan);
            return report;
        }

        /// <summary>Everything a developer or the team needs, already masked.</summary>
        public string BuildSupportLog()
        {
            var sb = new System.Text.StringBuilder();
            var log = Log.ReadRecent(3, 1500000);
            // Counts log lines that have "ERROR" starting at character 9; lines of 14 characters
            // or fewer are skipped first.
            int errors = log.Split('\n').Count(l => l.Length > 14 && l.Substring(9).StartsWith("ERROR"));
            sb.AppendLine("App version: " + Config.AppVersion);
            sb.AppendLine("Store: " + (Game?.StoreLabel ?? "not found"));
            sb.AppendLine("Errors: " + errors);
            sb.AppendLine("Game version: " + (Game?.GameVersion ?? "unknown"));
            sb.AppendLine("Channel: " + State.Channel);
            sb.AppendLine("Installed release: " + (State.InstalledReleaseId ?? "none"));
            sb.AppendLine("Install id: " + State.InstallId);
            sb.AppendLine(OsPath.IsWindows ? $"Windows {Environment.OSVersion.VersionString}  64-bit {Environment.Is64BitOperatingSystem}" : $"OS: {System.Runtime.InteropServices.RuntimeInformation.OSDescription}  64-bit {Environment.Is64BitOperatingSystem}");
            if (Game != null) sb.AppendLine($"Game: {Game.StoreLabel} {Game.GameVersion} at {Game.Root} (writable {Game.Writable})");
            if (LastSearch?.ReportForLog != null) { sb.AppendLine("--- game detection ---"); sb.AppendLine(LastSearch.ReportForLog); }
            // The newest crash report of the last week, if any.
            var crash = LatestCrashReport(TimeSpan.FromDays(7));
            if (crash != null)
            {
                sb.AppendLine("--- latest crash report (" + System.IO.Path.GetFileName(crash) + ") ---");
                try { sb.AppendLine(System.IO.File.ReadAllText(crash, System.Text.Encoding.UTF8)); }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { sb.AppendLine("(unreadable: " + ex.Message + ")"); }
            }
            sb.AppendLine("--- log ---"); sb.Append(log);
            // The whole report, including crash text and game paths, passes through LogMasker
            // before it is returned.
            return LogMasker.Mask(sb.ToString());
        }

        /// <summary>Newest crash report under the logs folder that is at most <paramref name="maxAge"/> old.</summary>
        public string LatestCrashReport(TimeSpan maxAge)
        {
            try
            {
                if (!System.IO.Directory.Exists(Paths.LogDir)) return null;
                // Picks files named crash-*.txt that were last written within maxAge and returns
                // the newest path. It returns null when the folder is missing, when no file
                // qualifies, or when listing fails with an I/O or permission error. Example: with
                // maxAge of 7 days, a report written 8 days ago is ignored.
                return System.IO.Directory.GetFiles(Paths.LogDir, "crash-*.txt").Select(f => new System.IO.FileInfo(f))
                    .Where(f => DateTime.UtcNow - f.LastWriteTimeUtc <= maxAge)
                    .OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).FirstOrDefault();
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Sends the given text as is; the caller is expected to pass the already masked output of
        /// BuildSupportLog.
        /// </summary>
        public Task<SupportCode> SendSupportAsync(string maskedLog, CancellationToken ct)
            => Support.SendAsync(State.InstallId, Config.AppVersion, maskedLog, ct);

        /// <summary>
        /// Uses the disk copy only when its release id equals State.InstalledReleaseId, so a copy
        /// left from another release never feeds planning or the rollback check.
        /// </summary>
        private ReleaseManifest InstalledForPlanning()
        {
            if (InstalledManifest == null || InstalledManifest.ReleaseId != State.InstalledReleaseId) return null;
            return InstalledManifest;
        }

        /// <summary>
        /// Grants permission for exactly one release id. CheckAsync honours it only for that id,
        /// and both adopting and installing that release clear it.
        /// </summary>
        public void AcceptRollback(string releaseId)
        {
            State.AllowRollbackTo = releaseId;
            SaveState();
            Log.Warn("The player accepted a rollback to " + releaseId + ".");
        }

        /// <summary>
        /// Falls back to the installed manifest when m is null, returns an empty list when both are
        /// null, and leaves out modules whose role is the admin client.
        /// </summary>
        public IReadOnlyList<string> ModulesToTick(ReleaseManifest m)
        {
            m = m ?? InstalledManifest;
            if (m == null) return new List<string>();
            return m.Modules.Where(x => !string.Equals(x.Role, ModuleRoles.AdminClient, StringComparison.Ordinal)).Select(x => x.DisplayName()).ToList();
        }
    }
}
