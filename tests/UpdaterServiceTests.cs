/*
 * Tests the UpdaterService calls and the pieces under them, all in-process on the real disk. Setup
 * makes a game folder, a signing key and a web root. It hands the service an HttpClient whose only
 * handler is a SiteHandler, so every request is answered from that root or by a scripted Api and
 * is recorded. Releases are published with ReleasePublisher straight into the web root, so a test
 * can publish, check, install and republish in sequence. The remaining tests exercise the Linux
 * game locator, the self-update swap and probation, swap-journal recovery, the queue and support
 * clients, and log masking, each with its own files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RalveLin.Releases.Model;
using RalveLin.Releases.Publishing;
using RalveLin.Releases.Signing;
using Ralvelin.Updater.Core;
using Ralvelin.Updater.Core.Game;
using Ralvelin.Updater.Core.Game.Linux;
using Ralvelin.Updater.Core.Install;
using Ralvelin.Updater.Core.IO;
using Ralvelin.Updater.Core.Logging;
using Ralvelin.Updater.Core.Model;
using Ralvelin.Updater.Core.Net;
using Ralvelin.Updater.Core.Planning;
using Ralvelin.Updater.Core.SelfUpdate;
using Xunit;

namespace Program.Tests
{
    /// <summary>The calls the updater's window makes (U1, U6-U10) and the rules under them, on the real disk.</summary>
    public class UpdaterServiceTests
    {
        /// <summary>A game folder, a signing key, a web root the site handler serves and an updater home.</summary>
        private sealed class Setup : IDisposable
        {
            /// <summary>
            /// One key per Setup. It signs every release and becomes the service's only trusted
            /// key.
            /// </summary>
            private readonly ECDsa _key = EcKeys.Generate();

            /// <summary>
            /// The game folder exists before any service is built, so LocateGame can find it.
            /// </summary>
            public Setup() { DetectionTests.Game(T, "game"); }

            public TempTree T { get; } = new TempTree();
            public string Game => Path.Combine(T.Root, "game");
            public string Releases => Path.Combine(T.Root, "web", "files", "releases");
            /// <summary>
            /// Created once and then reused, so the Requests the test reads are the ones the
            /// service's client made.
            /// </summary>
            public SiteHandler Site => _site ??= new SiteHandler(Path.Combine(T.Root, "web"));
            private SiteHandler _site;
            /// <summary>
            /// A new UpdaterPaths on each access, always for the same home folder.
            /// </summary>
            public UpdaterPaths Paths => new UpdaterPaths(Path.Combine(T.Root, "home"));

            /// <summary>Publishes the core and event modules with this text in the event's readme.</summary>
            public string Publish(DateTime nowUtc, string readme = "event")
            {
                // Both module folders are rewritten on every call, so a later publish carries the
                // new readme text and any file added since.
                string core = ModuleFolders.Write(T, "mods/RalveLinCore", ("bin/Core.dll", "core code"));
                string ev = ModuleFolders.Write(T, "mods/RalveLinEvent", ("readme.txt", readme));
                return ReleasePublisher.Publish(new PublishRequest
                {
                    ReleasesRoot = Releases,
                    Modules = { new ModuleSource { Folder = core, Role = ModuleRoles.Core }, new ModuleSource { Folder = ev, Role = ModuleRoles.Event } },
                    Signers = { new ReleaseSigner(_key) },
                    NowUtc = nowUtc,
                }).ReleaseId;
            }

            /// <summary>The service as the window builds it, with the game located.</summary>
            public UpdaterService Service()
            {
                // The base URL's port is never reached, because the HttpClient's handler answers
                // every request itself.
                var config = new UpdaterConfig { BaseUrl = "http://127.0.0.1:9", FixedGamePath = Game };
                // The key's public part is exported as SPKI and wrapped as PEM, the form the
                // config keeps.
                config.TrustedKeysPem.Add(EcKeys.ToPem("PUBLIC KEY", EcKeys.ExportSpki(_key)));
                var service = new UpdaterService(config, Paths, http: new HttpClient(Site));
                // The constructor alone does not locate the game. LocateGame is what the journal
                // test relies on for recovery.
                service.LocateGame();
                return service;
            }

            public void Dispose() => T.Dispose();
        }

        /// <summary>
        /// A fixed UTC publish time. Tests publish relative to it with AddDays to get ordered
        /// releases.
        /// </summary>
        private static readonly DateTime January = new DateTime(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void The_linux_locator_finds_the_game_in_a_steam_library_and_validate_climbs_from_a_file()
        {
            using var t = new TempTree();
            string library = t.Dir("disk/SteamLibrary");
            // Writes a library list under the home that names the library folder and one app id.
            t.Write("home/.local/share/Steam/steamapps/libraryfolders.vdf", "\"libraryfolders\" { \"0\" { \"path\" \"" + library + "\" \"apps\" { \"261550\" \"1\" } } }");
            // The app manifest gives the install folder name the locator looks for under
            // steamapps/common.
            t.Write("disk/SteamLibrary/steamapps/appmanifest_261550.acf", "\"AppState\" { \"installdir\" \"Mount & Blade II Bannerlord\" }");
            DetectionTests.Game(t, "disk/SteamLibrary/steamapps/common/Mount & Blade II Bannerlord");
            string game = Path.Combine(library, "steamapps", "common", "Mount & Blade II Bannerlord");
            // The locator gets a lookup that returns null for every name, an empty array, and
            // probeWritable set to false.
            var locator = new LinuxSteamLocator(Path.Combine(t.Root, "home"), name => null, new string[0], probeWritable: false);

            var found = Assert.Single(locator.FindAll().Found);
            // Validate is given a file deep inside the game and climbs to the game root.
            var picked = Assert.Single(locator.Validate(Path.Combine(game, "Modules", "Native", "SubModule.xml")).Found);

            Assert.Equal((game, Path.Combine(game, "Modules"), RalveLin.GameDetection.GameStore.Steam), (found.Root, found.ModulesPath, found.Store));
            Assert.Equal(game, picked.Root);
            // The disk folder lies above the library, so climbing from it finds no game.
            Assert.Empty(locator.Validate(t.Dir("disk")).Found);
        }

        [Fact]
        public void A_due_predownload_fills_the_cache_and_the_later_install_downloads_nothing()
        {
            using var s = new Setup();
            s.Publish(January);
            var service = s.Service();
            // With zero jitter the pre-download is due at once.
            service.State.PreDownloadMaxJitterMinutes = 0;

            var check = service.CheckAsync().GetAwaiter().GetResult();
            Assert.True(service.PreDownloadIfDueAsync(check, null, CancellationToken.None).GetAwaiter().GetResult());
            // A second call on the same check returns false, because the work is already done.
            Assert.False(service.PreDownloadIfDueAsync(check, null, CancellationToken.None).GetAwaiter().GetResult());
            // Requests are cleared so the checks below see only traffic from the later check and
            // install.
            s.Site.Requests.Clear();
            var later = service.CheckAsync().GetAwaiter().GetResult();
            service.InstallAsync(later.Plan).GetAwaiter().GetResult();

            // Everything the plan needs is already in the cache, so it counts zero download bytes
            // and no /objects/ request is made.
            Assert.Equal(0, later.Plan.DownloadBytes);
            Assert.DoesNotContain(s.Site.Requests, r => r.Contains("/objects/"));
            Assert.Equal("event", File.ReadAllText(Path.Combine(s.Game, "Modules", "RalveLinEvent", "readme.txt")));
        }

        [Fact]
        public void An_older_release_is_refused_until_the_player_accepts_the_rollback()
        {
            using var s = new Setup();
            string older = s.Publish(January, "first");
            // The newer release is published a week later, and the service installs it.
            s.Publish(January.AddDays(7), "second");
            var service = s.Service();
            service.InstallAsync(service.CheckAsync().GetAwaiter().GetResult().Plan).GetAwaiter().GetResult();
            // Pointing the stable channel back at the older release turns the next check into a
            // rollback.
            ReleasePublisher.SetChannel(s.Releases, "stable", older);

            var refused = service.CheckAsync().GetAwaiter().GetResult();
            Assert.True(refused.RollbackOffered);
            // Without permission no plan is made, only the offer.
            Assert.Null(refused.Plan);
            // Permission is given for one release id. After the install it is cleared again.
            service.AcceptRollback(older);
            var accepted = service.CheckAsync().GetAwaiter().GetResult();
            service.InstallAsync(accepted.Plan).GetAwaiter().GetResult();

            Assert.Equal(older, service.State.InstalledReleaseId);
            Assert.Equal("first", File.ReadAllText(Path.Combine(s.Game, "Modules", "RalveLinEvent", "readme.txt")));
            Assert.Null(service.State.AllowRollbackTo);

            // An older release whose files are already on disk is adopted without an install, and
            // that uses up its permission as well.
            string same = s.Publish(January.AddDays(-1), "first");
            Assert.True(service.CheckAsync().GetAwaiter().GetResult().RollbackOffered);
            service.AcceptRollback(same);
            // The release is adopted without changes. The id is recorded and the permission
            // cleared, as after a real install.
            Assert.False(service.CheckAsync().GetAwaiter().GetResult().Plan.HasChanges);
            Assert.Equal((same, null), (service.State.InstalledReleaseId, service.State.AllowRollbackTo));
        }

        [Fact]
        public void Site_news_the_server_notice_and_security_results_are_read()
        {
            using var s = new Setup();
            string id = s.Publish(January);
            // Taken from the real clock two hours ahead, formatted as UTC.
            string until = DateTime.UtcNow.AddHours(2).ToString("yyyy-MM-ddTHH:mm:ssZ");
            // The news entry without a title is dropped. Of the two muster entries, only the first
            // is returned.
            s.T.Write("web/hub.json", "{\"schema\":\"1\",\"news\":[{\"title\":\"Siege night\",\"date\":\"2026-01-10\",\"summary\":\"Come along\"},{\"date\":\"no title\"}]," +
                                      "\"schedule\":{\"musters\":[{\"start\":\"2026-01-11T18:00:00Z\",\"end\":\"2026-01-11T21:00:00Z\"},{\"start\":\"2026-01-12T18:00:00Z\",\"end\":\"2026-01-13T18:00:00Z\"}]}}");
            s.T.Write("web/status.json", "{\"schema\":\"1\",\"state\":\"event-lock\",\"title\":\"Battle running\",\"until\":\"" + until + "\"}");
            // Scan results are stored beside the release, under its id.
            s.T.Write("web/files/releases/" + id + "/security.json", "{\"virustotal\":[{\"sha256\":\"ab\",\"detections\":0,\"engines\":70},{\"sha256\":\"cd\",\"detections\":2,\"engines\":70}],\"hybridAnalysis\":[{\"sha256\":\"ab\",\"verdict\":\"no specific threat\"}]}");
            var service = s.Service();

            var hub = service.FetchSiteHubAsync(CancellationToken.None).GetAwaiter().GetResult();
            var notice = service.FetchServerNoticeAsync(CancellationToken.None).GetAwaiter().GetResult();
            var scans = service.FetchSecurityAsync(id, CancellationToken.None).GetAwaiter().GetResult();

            Assert.Equal("Siege night", Assert.Single(hub.News).Title);
            Assert.Equal(new DateTime(2026, 1, 11, 18, 0, 0, DateTimeKind.Utc), Assert.Single(hub.Musters).StartUtc);
            Assert.Equal(("Battle running", DateTime.Parse(until).ToUniversalTime()), (notice.Title, notice.UntilUtc.Value));
            // 0 detections of 70 reads "clean (70 engines)", 2 of 70 reads "2/70 engines flagged
            // it", and the second list's verdict is passed through as written.
            Assert.Equal(new[] { "clean (70 engines)", "2/70 engines flagged it", "no specific threat" }, scans.Select(x => x.Verdict));
        }

        [Fact]
        public void The_launcher_selection_ticks_the_release_modules_and_undo_restores_the_file()
        {
            using var s = new Setup();
            // Native is ticked, the event module is listed but unticked, and the core module is
            // absent.
            string file = s.T.Write("Documents/Configs/LauncherData.xml",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<UserData><GameType>Multiplayer</GameType><MultiplayerData><ModDatas>" +
                "<UserModData><Id>Native</Id><IsSelected>true</IsSelected></UserModData>" +
                "<UserModData><Id>RalveLinEvent</Id><IsSelected>false</IsSelected></UserModData></ModDatas></MultiplayerData></UserData>");
            byte[] before = File.ReadAllBytes(file);
            var manifest = ManifestCodec.Parse(File.ReadAllBytes(Path.Combine(s.Releases, s.Publish(January), "manifest.json")));
            var selection = new LauncherSelection(file, null);
            // The module ids to tick are taken from the published manifest.
            var mods = LauncherSelection.ModulesFor(manifest);

            var applied = selection.Apply(mods);

            Assert.Equal(LauncherSelectionOutcome.Changed, applied.Outcome);
            Assert.Equal(LauncherSelectionOutcome.AlreadyTicked, selection.Inspect(mods).Outcome);
            var ids = System.Xml.Linq.XDocument.Load(file).Descendants("UserModData").Select(e => ((string)e.Element("Id"), (string)e.Element("IsSelected")));
            // The core entry ends up between Native and the event module, and all three are
            // ticked.
            Assert.Equal(new[] { ("Native", "true"), ("RalveLinCore", "true"), ("RalveLinEvent", "true") }, ids);
            Assert.Equal(LauncherSelectionOutcome.Changed, selection.Undo(applied.Undo).Outcome);
            // Undo restores the file byte for byte.
            Assert.Equal(before, File.ReadAllBytes(file));
        }

        [Fact]
        public void A_staged_updater_is_swapped_in_and_probation_rolls_back_after_failed_starts()
        {
            using var t = new TempTree();
            var paths = new UpdaterPaths(t.Root);
            t.Write("app/LotRMPUpdater.exe", "old updater");
            t.Write("app/update/LotRMPUpdater-1.2.3.exe", "new updater");
            // The pending record names the staged file and the SHA-256 of its content, "new
            // updater".
            new PendingSelfUpdate { Version = "1.2.3", Sha256 = RalveLin.Releases.Hashing.Sha256Util.Of(System.Text.Encoding.UTF8.GetBytes("new updater")), File = "LotRMPUpdater-1.2.3.exe" }.Save(paths);

            // 0.2.0 is the running version. After the swap it is kept as the previous version.
            var swap = SelfUpdateSwap.ApplyPending(paths, paths.InstalledExe, "0.2.0", null);
            Assert.True(swap.Swapped);
            Assert.Equal("new updater", File.ReadAllText(paths.InstalledExe));
            Assert.Equal("0.2.0", SelfUpdateSwap.PreviousVersion(paths));

            new SelfUpdateProbation { Version = "1.2.3", PreviousVersion = "0.2.0" }.Save(paths);
            var verdicts = new List<SelfUpdateProbation.Verdict>();
            // Three starts are simulated that never clear probation. Each one loads the record,
            // asks for a verdict, counts the start and saves.
            for (int start = 0; start < 3; start++)
            {
                var probation = SelfUpdateProbation.Load(paths);
                verdicts.Add(SelfUpdateProbation.AtStart(probation, "1.2.3", File.Exists(paths.PreviousExe)));
                probation.Starts++;
                probation.Save(paths);
            }
            // The first two starts stay on probation. The third calls for a rollback.
            Assert.Equal(new[] { SelfUpdateProbation.Verdict.OnProbation, SelfUpdateProbation.Verdict.OnProbation, SelfUpdateProbation.Verdict.RollBack }, verdicts);
            // Rollback puts the old exe back in place.
            Assert.True(SelfUpdateSwap.Rollback(paths, null).Swapped);
            Assert.Equal("old updater", File.ReadAllText(paths.InstalledExe));
            // A newer updater started by the self-update takes over from the running one; an older one does not.
            Assert.Equal((true, false), (SecondStartPolicy.ShouldTakeOver("0.2.0", "1.2.3"), SecondStartPolicy.ShouldTakeOver("1.2.3", "0.2.0")));
        }

        [Fact]
        public void An_interrupted_swap_is_undone_from_its_journal()
        {
            using var s = new Setup();
            string module = Path.Combine(s.Game, "Modules", "M");
            // Crashed mid-swap: a.txt replaced, b.txt added, c.txt not reached yet.
            s.T.Write("game/Modules/M/a.txt", "new a");
            s.T.Write("game/Modules/M/.ralvelin-staging/old/a.txt", "old a");
            s.T.Write("game/Modules/M/b.txt", "new b");
            s.T.Write("game/Modules/M/c.txt", "old c");
            s.T.Write("game/Modules/M/.ralvelin-staging/new/c.txt", "new c");
            var journal = new SwapJournal { ModuleFolder = module, ReleaseId = "20260110-120000-0123abcd", BackupDir = Path.Combine(s.Paths.BackupRoot, "x") };
            // The journal lists the ops in the order they were meant to run.
            journal.Ops.AddRange(new[] { (FileActionKind.Replace, "a.txt"), (FileActionKind.Add, "b.txt"), (FileActionKind.Replace, "c.txt") });
            journal.Save(new RealFileSystem());

            // Locating the game recovers an interrupted update before anything else.
            var service = s.Service();

            // Recovery restores a.txt and c.txt to their old content, removes the added b.txt, and
            // deletes the staging folder.
            Assert.Equal(new[] { "a.txt", "c.txt" }, Directory.GetFiles(module).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(("old a", "old c"), (File.ReadAllText(Path.Combine(module, "a.txt")), File.ReadAllText(Path.Combine(module, "c.txt"))));
            Assert.False(Directory.Exists(SwapJournal.StagingDir(module)));
            // A second recovery pass finds nothing left to undo and returns 0.
            Assert.Equal(0, service.Engine.RecoverInterrupted(Path.Combine(s.Game, "Modules")));
        }

        [Fact]
        public void A_failed_swap_rolls_back_the_files_already_moved()
        {
            using var s = new Setup();
            s.Publish(January, "first");
            var service = s.Service();
            service.InstallAsync(service.CheckAsync().GetAwaiter().GetResult().Plan).GetAwaiter().GetResult();
            // The second release adds zz-new.txt and changes the readme.
            s.T.Write("mods/RalveLinEvent/zz-new.txt", "added later");
            s.Publish(January.AddDays(1), "second");
            var plan = service.CheckAsync().GetAwaiter().GetResult().Plan;
            // A folder where the new file must go makes the last move of the swap fail.
            s.T.Dir("game/Modules/RalveLinEvent/zz-new.txt/blocked");

            var failed = Assert.Throws<InstallException>(() => service.InstallAsync(plan).GetAwaiter().GetResult());

            // Every move made before the failure is undone, so the first release's readme remains.
            Assert.True(failed.RolledBack);
            Assert.Equal("first", File.ReadAllText(Path.Combine(s.Game, "Modules", "RalveLinEvent", "readme.txt")));
            Assert.False(Directory.Exists(SwapJournal.StagingDir(Path.Combine(s.Game, "Modules", "RalveLinEvent"))));
        }

        private static (QueueSlotClient queue, List<TimeSpan> waits) Queue(SiteHandler site)
        {
            var waits = new List<TimeSpan>();
            // The retry delay records each wait instead of sleeping, so the test runs at once and
            // can check the waits.
            var fetcher = new HttpFetcher(new HttpClient(site), new RealFileSystem(), null,
                new RetryPolicy { Delay = (wait, ct) => { waits.Add(wait); return Task.CompletedTask; } });
            // The base URL's port is never reached, because the site handler answers every request
            // itself.
            return (new QueueSlotClient(fetcher, new ServerEndpoints("http://127.0.0.1:9"), null), waits);
        }

        [Fact]
        public void The_queue_client_takes_a_slot_waits_in_line_goes_direct_without_a_queue_and_sees_an_expired_lease()
        {
            using var t = new TempTree();
            var site = new SiteHandler(t.Root);
            int asked = 0;
            // The first two slot requests get 429 with positions 3-1=2 and 3-2=1 and a 7-second
            // retry. The third gets token T1. A heartbeat succeeds only for a body containing T1
            // and otherwise gets 410. Any other path falls through to the web root.
            site.Api = (path, body) => path switch
            {
                "/api/queue/slot" => ++asked < 3 ? SiteHandler.Json(429, "{\"position\":" + (3 - asked) + ",\"retryAfter\":7}") : SiteHandler.Json(200, "{\"token\":\"T1\",\"heartbeatSec\":2}"),
                "/api/queue/heartbeat" => body.Contains("T1") ? SiteHandler.Json(200, "{}") : SiteHandler.Json(410, "{}"),
                _ => null,
            };
            var (queue, waits) = Queue(site);
            var positions = new List<int>();

            Assert.Equal("T1", queue.AcquireAsync("pc", (position, wait) => positions.Add(position), CancellationToken.None).GetAwaiter().GetResult());
            Assert.Equal(new[] { 2, 1 }, positions);
            // Each of the two 429 answers causes one 7-second wait through the retry policy.
            Assert.Equal(new[] { TimeSpan.FromSeconds(7), TimeSpan.FromSeconds(7) }, waits);
            // The test expects 5 seconds here, not the 2 the site sent.
            Assert.Equal(TimeSpan.FromSeconds(5), queue.HeartbeatInterval);
            Assert.True(queue.HeartbeatAsync("T1", CancellationToken.None).GetAwaiter().GetResult());
            Assert.False(queue.HeartbeatAsync("T2", CancellationToken.None).GetAwaiter().GetResult());

            var (noQueue, _) = Queue(new SiteHandler(t.Root));
            // A site with no Api answers 404 on the slot path, and AcquireAsync returns null.
            Assert.Null(noQueue.AcquireAsync("pc", null, CancellationToken.None).GetAwaiter().GetResult());
        }

        [Fact]
        public void The_support_client_returns_the_code_and_words_each_refusal()
        {
            using var t = new TempTree();
            var site = new SiteHandler(t.Root);
            int status = 200;
            // posted keeps the last request body so the test can check what was sent.
            string posted = null;
            site.Api = (path, body) =>
            {
                posted = body;
                return status == 200 ? SiteHandler.Json(200, "{\"code\":\"ABCD2345\",\"expiresAt\":\"2026-02-01T00:00:00Z\"}")
                    : status == 400 ? SiteHandler.Json(400, "{\"error\":\"the log is empty\"}") : SiteHandler.Json(status, "busy");
            };
            // One attempt per call, so each refusal surfaces at once.
            var client = new SupportClient(new HttpFetcher(new HttpClient(site), new RealFileSystem(), null, new RetryPolicy { MaxAttempts = 1 }), new ServerEndpoints("http://127.0.0.1:9"));
            // Sets the status the site will answer with and returns the message of the exception
            // that follows.
            string Refusal(int code) { status = code; return Assert.Throws<HttpFetchException>(() => client.SendAsync("id", "0.2.0", "log", CancellationToken.None).GetAwaiter().GetResult()).Message; }

            Assert.Equal("ABCD2345", client.SendAsync("install-1", "0.2.0", "the log", CancellationToken.None).GetAwaiter().GetResult().Code);
            Assert.Contains("\"installId\":\"install-1\"", posted);
            Assert.Contains("Too many support requests", Refusal(429));
            // A 400 puts the site's error text into the message. A 403 with no JSON body gives
            // only the code.
            Assert.Equal("The support service refused the log (400: the log is empty).", Refusal(400));
            Assert.Equal("The support service refused the log (403).", Refusal(403));
        }

        [Fact]
        public void The_log_masker_takes_the_account_name_out_of_windows_and_linux_paths()
        {
            string user = Environment.UserName;
            // The same account name is followed by an extra "X" at the end, so that name is a
            // different one and must not be masked.
            string masked = LogMasker.Mask(@"game at C:\Users\" + user + @"\Games and /home/player/.steam; C:\Users\" + user + "X stays");

            // The Linux path is masked whatever its account name, while the Windows path is masked
            // only for the current user's name.
            Assert.Equal(@"game at C:\Users\<user>\Games and /home/<user>/.steam; C:\Users\" + user + "X stays", masked);
        }
    }
}
