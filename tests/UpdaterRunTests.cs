/*
 * Runs the updater's command-line entry point end to end against a real update server process. The
 * UpdateSite fixture publishes a release and the Windows and Linux updaters through the publish
 * CLI into a web root. It then starts the server on a free loopback port and waits until the
 * server answers. xUnit builds one UpdateSite for all tests of UpdaterRunTests. Each test makes a
 * fresh game folder and updater home, runs Program.RunAsync, and checks the key=value lines it
 * prints together with the files on disk. The updater home is passed through a process-wide
 * environment variable, so these tests rely on running one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Ralvelin.Updater.Core;
using Xunit;
using Start = Ralvelin.Updater.Program;

namespace Program.Tests
{
    /// <summary>
    /// A release of two modules (one core) and the updaters published with ralvelin-publish into a
    /// web root, served by stubs/UpdateServer on a free loopback port.
    /// </summary>
    public sealed class UpdateSite : IDisposable
    {
        /// <summary>
        /// The server runs as a separate dotnet process. Dispose kills it.
        /// </summary>
        private readonly Process _server;

        /// <summary>
        /// The order matters. Keys come first, because publishing needs them. The port comes next,
        /// because the release records the base URL. The server starts last, because it serves the
        /// published web root.
        /// </summary>
        public UpdateSite()
        {
            (Key, Pub) = PublishCliTests.Key(Tree);
            (_, OtherPub) = PublishCliTests.Key(Tree, "other");
            // Binding to port 0 lets the system pick a free port. The listener is stopped at once
            // so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string web = Path.Combine(Tree.Root, "web");
            Modules = PublishCliTests.Modules(Tree);
            Publish(new[] { "publish", "--releases-root", Path.Combine(web, "files", "releases"), "--key", Key, "--base-url", BaseUrl }.Concat(Modules).ToArray());
            string staging = Path.Combine(Tree.Root, "staging");
            // Stages updater version 1.2.3 from a small exe file. install-updater then moves its
            // latest.json into the web root, given the public key as --trusted.
            Publish("publish-updater", "--exe", Tree.Write("build/LotRMPUpdater.exe", "MZ the next updater"), "--updater-dir", staging, "--key", Key, "--version", "1.2.3");
            Publish("install-updater", "--latest", Path.Combine(staging, "latest.json"), "--updater-dir", Path.Combine(web, "files", "updater"), "--trusted", Pub);
            // The same two steps are repeated for a Linux archive at version 1.4.0.
            Publish("publish-linux-updater", "--archive", PublishCliTests.LinuxArchive(Tree, "1.4.0"), "--updater-dir", staging, "--key", Key);
            Publish("install-linux-updater", "--latest", Path.Combine(staging, "linux", "latest.json"), "--updater-dir", Path.Combine(web, "files", "updater"), "--trusted", Pub);

            // The server is started with one queue slot. A run therefore has to be granted that
            // slot, which the first test finds in the log.
            _server = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "UpdateServer.dll"), web, "--urls", BaseUrl, "--Queue:Slots=1" })
                { RedirectStandardOutput = true, RedirectStandardError = true });
            using var http = new HttpClient();
            // Polls channels.json every 200 ms. Connection errors are ignored for the first 150
            // tries, about 30 seconds. After that the exception filter no longer matches, so the
            // error escapes and the fixture fails.
            for (int i = 0; ; i++)
            {
                try { if (http.GetAsync(BaseUrl + "/files/releases/channels.json").Result.IsSuccessStatusCode) break; }
                catch (AggregateException) when (i < 150) { }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// The auto-property initializer runs before the constructor body, so Tree exists by the
        /// time the keys are written into it.
        /// </summary>
        public TempTree Tree { get; } = new TempTree();
        public string Key { get; }
        public string Pub { get; }
        /// <summary>
        /// OtherPub belongs to a second key pair that never signs anything. It serves the
        /// untrusted-key test.
        /// </summary>
        public string OtherPub { get; }
        public string BaseUrl { get; }
        /// <summary>The publish command line's module flags: --core dir --event dir.</summary>
        public string[] Modules { get; }

        private static void Publish(params string[] args)
        {
            var (code, output, error) = PublishCliTests.Run(args);
            // A non-zero exit code fails the fixture, with the command's output and error as the
            // message.
            Assert.True(code == 0, output + error);
        }

        public void Dispose()
        {
            // Kill(true) also ends any child processes, before the temp tree is deleted.
            _server.Kill(true);
            _server.WaitForExit();
            Tree.Dispose();
        }
    }

    /// <summary>The updater's jobs through ralvelin-updater's own wiring, against the stand-in site.</summary>
    public class UpdaterRunTests : IClassFixture<UpdateSite>
    {
        private readonly UpdateSite _site;

        public UpdaterRunTests(UpdateSite site) { _site = site; }

        /// <summary>A fresh updater home and a game folder with nothing of the release in it.</summary>
        private (string game, string home) Fresh(TempTree t, string gameFolder = "game")
        {
            // Each test gets its own game folder inside its own temp tree.
            DetectionTests.Game(t, gameFolder);
            string home = t.Dir("updater-home");
            // The updater reads its home from the environment, as on a player's machine; the tests of
            // this class run one at a time.
            Environment.SetEnvironmentVariable("RALVELIN_UPDATER_HOME", home);
            // Returns the game root, which is what --game expects.
            return (Path.Combine(t.Root, gameFolder), home);
        }

        private UpdaterConfig Config(string trustedPem = null)
        {
            var config = new UpdaterConfig { BaseUrl = _site.BaseUrl };
            // The file at trustedPem, or the site's own public key by default, is read and trusted
            // as PEM text.
            config.TrustedKeysPem.Add(File.ReadAllText(trustedPem ?? _site.Pub));
            return config;
        }

        private (int code, string[] lines) Run(UpdaterConfig config, params string[] args)
        {
            var output = new StringWriter();
            int code = Start.RunAsync(args, config, output, CancellationToken.None).GetAwaiter().GetResult();
            // The printed lines are split on '\n' with empty lines dropped. Tests look lines up by
            // their key prefix, and some take the last line as the result.
            return (code, output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void A_first_run_installs_every_file_and_a_second_run_has_nothing_to_do()
        {
            using var t = new TempTree();
            var (game, home) = Fresh(t);

            var (code, lines) = Run(Config(), "--game", game);

            Assert.Equal(0, code);
            Assert.Contains("check=ok", lines);
            // Four files in total: SubModule.xml and Core.dll in the core module, SubModule.xml
            // and readme.txt in the event module.
            Assert.Contains("planAdd=4", lines);
            Assert.Contains("planCoreSlot=True", lines);
            Assert.Contains("install=ok", lines);
            Assert.Contains("verifyHealthy=True", lines);
            Assert.Equal("result=PASS", lines.Last());
            // Every installed file must equal its source under the site's mods folder, byte for
            // byte.
            foreach (var (module, file) in new[] { ("RalveLinCore", "SubModule.xml"), ("RalveLinCore", "bin/Core.dll"), ("RalveLinEvent", "SubModule.xml"), ("RalveLinEvent", "readme.txt") })
                Assert.Equal(File.ReadAllBytes(Path.Combine(_site.Tree.Root, "mods", module, file)), File.ReadAllBytes(Path.Combine(game, "Modules", module, file)));
            Assert.Contains("Download slot granted", string.Concat(Directory.GetFiles(Path.Combine(home, "logs")).Select(File.ReadAllText)));

            var again = Run(Config(), "--game", game);
            Assert.Equal(0, again.code);
            // The second run reads the same release and finds every file in place, so it downloads
            // nothing.
            Assert.Contains("planDownloadObjects=0", again.lines);
            Assert.Contains("install=nothing to do", again.lines);

            // A home where the installed manifest can't be written still installs and records it.
            using var blocked = new TempTree();
            var (game2, home2) = Fresh(blocked);
            // A directory sitting at the installed manifest's path makes writing that file fail.
            Directory.CreateDirectory(Path.Combine(home2, "installed-manifest.json"));
            var third = Run(Config(), "--game", game2);
            Assert.Equal((0, "install=ok"), (third.code, third.lines.Single(l => l.StartsWith("install="))));
            // Substring(10) drops the "installed=" prefix, leaving the value the first run
            // printed. That value must appear in state.json.
            Assert.Contains(lines.Single(l => l.StartsWith("installed=")).Substring(10), File.ReadAllText(Path.Combine(home2, "state.json")));
        }

        [Fact]
        public void A_changed_file_makes_verify_unhealthy_and_the_repair_plan_puts_it_back()
        {
            using var t = new TempTree();
            var (game, _) = Fresh(t);
            Run(Config(), "--game", game);
            string readme = Path.Combine(game, "Modules", "RalveLinEvent", "readme.txt");
            // "EVENT" has the same five bytes of length as "event", so only the hash shows the
            // change.
            File.WriteAllText(readme, "EVENT");   // same size, other content
            var config = Config();
            // Builds the service the way the entry point does: parse the arguments into the
            // config, then locate the game.
            Start.Parse(new[] { "--game", game }, config);
            var service = new UpdaterService(config);
            service.LocateGame();

            var report = service.VerifyAsync().GetAwaiter().GetResult();
            Assert.False(report.Healthy);
            // Modified files are named as module folder, slash, relative path.
            Assert.Equal("RalveLinEvent/readme.txt", Assert.Single(report.Modified));
            service.InstallAsync(report.RepairPlan).GetAwaiter().GetResult();

            Assert.Equal("event", File.ReadAllText(readme));
            Assert.True(service.VerifyAsync().GetAwaiter().GetResult().Healthy);
        }

        [Fact]
        public void A_release_signed_by_an_untrusted_key_is_refused_and_the_game_folder_is_untouched()
        {
            using var t = new TempTree();
            var (game, _) = Fresh(t);

            // Only the other key is trusted, so the published signature does not verify.
            var (code, lines) = Run(Config(_site.OtherPub), "--game", game);

            Assert.Equal(1, code);
            Assert.StartsWith("check=error", lines.Single(l => l.StartsWith("check=")));
            Assert.Equal("result=FAIL", lines.Last());
            // The refused run leaves nothing but the Native folder in Modules.
            Assert.Equal(new[] { "Native" }, Directory.GetDirectories(Path.Combine(game, "Modules")).Select(Path.GetFileName));
        }

        [Fact]
        public void Send_support_leaves_a_masked_log_on_the_site_and_prints_its_code()
        {
            using var t = new TempTree();
            // The game sits under a home/player path, so the uploaded log contains an account name
            // to mask.
            var (game, _) = Fresh(t, "home/player/Games/Bannerlord");

            var (code, lines) = Run(Config(), "--game", game, "--check-only", "--send-support");

            Assert.Equal(0, code);
            string supportCode = lines.Single(l => l.StartsWith("supportCode=")).Substring("supportCode=".Length);
            // The server writes the support log under the site tree as <code>.txt. This test reads
            // it from there.
            string kept = File.ReadAllText(Path.Combine(_site.Tree.Root, "support", supportCode + ".txt"));
            Assert.Contains("/home/<user>/Games/Bannerlord", kept);
            Assert.DoesNotContain("/home/player", kept);
        }

        [Fact]
        public void Self_update_stages_the_published_updater_and_names_the_newer_linux_updater()
        {
            using var t = new TempTree();
            var (game, home) = Fresh(t);

            // --check-only keeps the run from installing while the self-update step still stages
            // the updater.
            var (code, lines) = Run(Config(), "--game", game, "--check-only", "--self-update");

            Assert.Equal(0, code);
            Assert.Contains("selfUpdate=staged 1.2.3", lines);
            // The staged file carries the published version in its name and holds the exe content
            // published by the fixture.
            Assert.Equal("MZ the next updater", File.ReadAllText(Path.Combine(home, "app", "update", "LotRMPUpdater-1.2.3.exe")));
            // The Linux updater line is expected only when the test does not run on Windows.
            if (!OperatingSystem.IsWindows()) Assert.Contains("linuxUpdater=ralvelin-updater 1.4.0", lines);
        }

        [Fact]
        public void No_game_found_gives_game_not_found_and_FAIL()
        {
            using var t = new TempTree();
            Fresh(t);

            var (code, lines) = Run(Config(), "--game", t.Dir("empty"));

            Assert.Equal(1, code);
            // Without a game, the run's last two lines are the not-found report and FAIL.
            Assert.Equal(new[] { "game=not found", "result=FAIL" }, lines.Skip(lines.Length - 2));
        }
    }
}
