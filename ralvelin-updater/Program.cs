using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalveLin.Releases.Model;
using RalveLin.Releases.Publishing;
using Ralvelin.Updater.Core;
using Ralvelin.Updater.Core.Headless;
using Ralvelin.Updater.Core.SelfUpdate;

namespace Ralvelin.Updater
{
    /// <summary>
    /// ralvelin-updater: the updater run from a terminal. It checks, installs and verifies the
    /// current release (HeadlessRunner) and prints key=value lines; exit code 0 is PASS.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: ralvelin-updater [--game <folder>] [--check-only] [--self-update] [--send-support]";

        public static int Main(string[] args)
        {
            using (var cancel = new CancellationTokenSource())
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; cancel.Cancel(); };
                try { return RunAsync(args, new UpdaterConfig(), Console.Out, cancel.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { Console.Out.WriteLine("result=CANCELLED"); return 1; }
            }
        }

        /// <summary>The whole run, as Main starts it; the server address and trusted keys come with <paramref name="config"/>.</summary>
        public static async Task<int> RunAsync(string[] args, UpdaterConfig config, TextWriter output, CancellationToken ct)
        {
            HeadlessOptions options;
            try { options = Parse(args, config); }
            catch (ArgumentException e)
            {
                output.WriteLine(e.Message);
                output.WriteLine(Usage);
                return 2;
            }
            var service = new UpdaterService(config);
            // The Linux updater is replaced by hand, so a newer one is announced rather than staged.
            if (options.SelfUpdate && !OsPath.IsWindows)
            {
                var notice = await new LinuxLauncherCheck(service.Endpoints, service.Fetcher, config.TrustedKeysPem, service.Log, config.AppVersion).CheckAsync(ct).ConfigureAwait(false);
                output.WriteLine("linuxUpdater=" + (notice == null ? "none" : LinuxUpdaterArchive.ProgramName + " " + notice.Version));
                if (notice != null) output.WriteLine("linuxUpdaterPage=" + notice.DownloadPage);
            }
            return await HeadlessRunner.RunAsync(service, options, output, ct).ConfigureAwait(false);
        }

        /// <summary>The switches; --game sets the fixed game folder of <paramref name="config"/>.</summary>
        public static HeadlessOptions Parse(string[] args, UpdaterConfig config)
        {
            var options = new HeadlessOptions();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--game":
                        if (++i == args.Length) throw new ArgumentException("--game needs a folder");
                        config.FixedGamePath = args[i];
                        break;
                    case "--check-only": options.CheckOnly = true; break;
                    case "--self-update": options.SelfUpdate = true; break;
                    case "--send-support": options.SendSupport = true; break;
                    default: throw new ArgumentException("unknown argument " + args[i]);
                }
            }
            return options;
        }
    }
}
