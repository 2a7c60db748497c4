/*
 * Turns a command line into one publishing job: Run reads the command word, parses the remaining
 * arguments once into Args, and hands them to a handler that builds a request for the
 * RalveLin.Releases library, calls it and prints what comes back. Handlers read flags only through
 * Need, Get, All, Pairs and Positional, which throw UsageException when something is missing or
 * malformed. Run is the single place where exceptions become exit codes and messages. Library
 * progress reaches the output writer through Lines, which may be called from several threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RalveLin.Releases.Json;
using RalveLin.Releases.Model;
using RalveLin.Releases.Publishing;
using RalveLin.Releases.Signing;

namespace RalveLin.Publish
{
    /// <summary>
    /// ralvelin-publish: the team's command line over RalveLin.Releases, one command per
    /// publishing job. Exit code 0 on success, 1 when the job fails, 2 for a wrong command line.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Only printed after a usage error; parsing is driven by the flag sets in Args and by the
        /// handlers, so a new flag must be added there as well as here.
        /// </summary>
        private const string Usage =
            "usage: ralvelin-publish <command> [flags]\n" +
            "  keygen [--key <file>] [--protection dpapi|dpapi-user|passphrase|plain] [--passphrase <text>] [--force]\n" +
            "  export-key --key <file> [--out <file>] --protection <p> [--passphrase <text>] [--force]\n" +
            "  plan|publish --releases-root <dir> (--core|--event|--admin-client <module dir>)... [--workshop-item <Folder>=<id>]\n" +
            "               [--exclude <Folder>=<path>] [--channel <c>] [--game-min <v>] [--game-max <v>] [--notes <lang>=<text>]\n" +
            "               [--base-url <url>] [--trusted <pem>]... (--key <file>... | --pending) [--exact (plan)]\n" +
            "  set-channel <channel> <releaseId> --releases-root <dir>\n" +
            "  verify <release dir> --trusted <pem>...\n" +
            "  review --releases-root <dir> --trusted <pem>... [--module <Folder>=<dir>]... [--modules-root <dir>]... [--base-url <url>]\n" +
            "  sign <manifest.json> --key <file> [--out <file>]\n" +
            "  attach <releaseId> --releases-root <dir> --sig <file> --trusted <pem>... [--force]\n" +
            "  publish-updater --exe <file> --updater-dir <dir> [--key <file>] [--version <v>] [--base-url <url>] [--channel <c>] [--force]\n" +
            "  install-updater --latest <latest.json> --updater-dir <served dir> --trusted <pem>... [--force]\n" +
            "  publish-linux-updater --archive <file> --updater-dir <dir> [--key <file>] [--version <v>] [--base-url <url>] [--force]\n" +
            "  install-linux-updater --latest <linux/latest.json> --updater-dir <served dir> --trusted <pem>... [--force]\n" +
            "  export-site --releases-root <dir> --out <file> [--updater-dir <served dir>] [--channel <c>] [--trusted <pem>]...";

        /// <summary>
        /// Run takes its writers as parameters, so it can run against any TextWriter pair; Main
        /// only supplies the console ones.
        /// </summary>
        public static int Main(string[] args) => Run(args, Console.Out, Console.Error);

        /// <summary>The whole program, as Main runs it.</summary>
        public static int Run(string[] args, TextWriter output, TextWriter error)
        {
            // The try also covers the Args constructor, so an unknown flag or a flag missing its
            // value ends as a usage error with exit code 2.
            try
            {
                if (args.Length == 0) throw new UsageException("no command given");
                // Args sees everything after the command word, so for "verify dir --trusted k.pem"
                // Positional(0) is "dir".
                var a = new Args(args.Skip(1));
                switch (args[0])
                {
                    case "keygen": return Keygen(a, output);
                    case "export-key": return ExportKey(a, output);
                    case "plan": return Plan(a, output);
                    case "publish": return Publish(a, output);
                    // Positional 0 is the channel and 1 the release id, so "set-channel beta R"
                    // moves beta to R and prints "channel beta -> R".
                    case "set-channel":
                        ReleasePublisher.SetChannel(a.Need("--releases-root"), a.Positional(0, "channel"), a.Positional(1, "release id"));
                        output.WriteLine("channel " + a.Positional(0, "channel") + " -> " + a.Positional(1, "release id"));
                        return 0;
                    case "verify": return Verify(a, output);
                    case "review": return Review(a, output);
                    case "sign": return Sign(a, output);
                    case "attach": return Attach(a, output);
                    case "publish-updater": return PublishUpdater(a, output);
                    case "install-updater":
                        // Arguments are evaluated left to right, so a missing --latest is reported
                        // before a missing --updater-dir or --trusted.
                        return Installed(UpdaterInstaller.Apply(a.Need("--latest"), a.Need("--updater-dir"), Trusted(a, true), a.Has("--force")), output);
                    case "publish-linux-updater": return PublishLinuxUpdater(a, output);
                    case "install-linux-updater":
                        // The Linux files live in a "linux" subfolder of the same served root, so
                        // --updater-dir /srv/updater becomes /srv/updater/linux.
                        return Installed(UpdaterInstaller.ApplyLinux(a.Need("--latest"), Path.Combine(a.Need("--updater-dir"), "linux"), Trusted(a, true), a.Has("--force")), output);
                    case "export-site": return ExportSite(a, output);
                    // Args is built before this switch, so an unknown flag is reported ahead of an
                    // unknown command.
                    default: throw new UsageException("unknown command '" + args[0] + "'");
                }
            }
            catch (UsageException e)
            {
                error.WriteLine("ralvelin-publish: " + e.Message);
                error.WriteLine(Usage);
                return 2;
            }
            catch (PlatformNotSupportedException e)
            {
                // Every PlatformNotSupportedException, whichever call raised it, gets this DPAPI
                // hint and exit code 1 rather than the usage text.
                error.WriteLine("ralvelin-publish: DPAPI-protected keys work on Windows only; on this system use --protection plain or passphrase (" + e.Message + ")");
                return 1;
            }
            catch (Exception e)
            {
                // Any other failure prints only its message, with no usage text and no stack
                // trace.
                error.WriteLine("ralvelin-publish: " + e.Message);
                return 1;
            }
        }

        // ------------------------------------------------------------------ keys (P1)

        private static int Keygen(Args a, TextWriter output)
        {
            // Without --key the key goes to the KeyStore default path.
            string path = a.Get("--key") ?? KeyStore.DefaultPcKeyPath;
            // A team member's PC keeps its key under DPAPI; other systems have no DPAPI.
            var protection = KeyStore.ParseProtection(a.Get("--protection"), OperatingSystem.IsWindows() ? KeyProtection.DpapiUser : KeyProtection.Plain);
            // The generated key is disposed once it is saved and its public half exported.
            using (var key = EcKeys.Generate())
            {
                // --force maps to overwrite, and a missing --passphrase is passed on as null.
                KeyStore.Save(path, key, protection, applyAcl: false, overwrite: a.Has("--force"), passphrase: a.Get("--passphrase"));
                byte[] spki = EcKeys.ExportSpki(key);
                // The public key sits next to the private one: "team.key" gives "team.pub.pem", a
                // name without extension just gains ".pub.pem". File.WriteAllText replaces an
                // existing file of that name.
                string pem = Path.ChangeExtension(path, ".pub.pem");
                File.WriteAllText(pem, EcKeys.ToPem("PUBLIC KEY", spki));
                output.WriteLine("key: " + path + " (" + KeyStore.Describe(protection) + ")");
                output.WriteLine("public key: " + pem + " (give it to the updater's trusted keys and to --trusted)");
                // The fingerprint comes from the same SPKI bytes written to the PEM, so it
                // identifies that public key file.
                output.WriteLine("fingerprint: " + EcKeys.Fingerprint(spki));
            }
            return 0;
        }

        /// <summary>
        /// Loads an existing key and saves it again under a new protection; one --passphrase value
        /// serves both the load and the save.
        /// </summary>
        private static int ExportKey(Args a, TextWriter output)
        {
            string path = a.Get("--out") ?? KeyStore.DefaultPcKeyPath;
            // Unlike keygen, --protection is required here, so Need throws before ParseProtection
            // sees a null.
            var protection = KeyStore.ParseProtection(a.Need("--protection"), KeyProtection.Plain);
            using (var key = KeyStore.Load(a.Need("--key"), a.Get("--passphrase")))
            {
                KeyStore.Save(path, key, protection, applyAcl: false, overwrite: a.Has("--force"), passphrase: a.Get("--passphrase"));
                output.WriteLine("key: " + path + " (" + KeyStore.Describe(protection) + ")");
                output.WriteLine("fingerprint: " + EcKeys.Fingerprint(EcKeys.ExportSpki(key)));
            }
            return 0;
        }

        /// <summary>
        /// One signer per --key, all loaded with the same passphrase; ToList loads every key up
        /// front, so an unreadable key fails before the library runs. No --key gives an empty list,
        /// which Sign rejects and the updater commands report as "NOT signed".
        /// </summary>
        private static List<ReleaseSigner> Signers(Args a)
            => a.All("--key").Select(k => new ReleaseSigner(KeyStore.Load(k, a.Get("--passphrase")))).ToList();

        /// <summary>
        /// When not required and no --trusted is given, the result is an empty list rather than an
        /// error.
        /// </summary>
        private static List<TrustedKey> Trusted(Args a, bool required)
        {
            if (required && !a.Has("--trusted")) throw new UsageException("--trusted <public key .pem> is required");
            return a.All("--trusted").Select(TrustedKey.FromPemFile).ToList();
        }

        // --------------------------------------------------------- releases (P2, P4-P6)

        private static PublishRequest Request(Args a, TextWriter output)
        {
            // The channel defaults to "stable" when --channel is absent.
            var req = new PublishRequest
            {
                ReleasesRoot = a.Need("--releases-root"),
                Channel = a.Get("--channel") ?? "stable",
                GameMinVersion = a.Get("--game-min"),
                GameMaxVersion = a.Get("--game-max"),
                BaseUrl = a.Get("--base-url"),
                Pending = a.Has("--pending"),
                Signers = Signers(a),
                TrustedKeys = Trusted(a, false),
                Log = new Lines(output),
            };
            // Each role name in ModuleRoles.All is read as the flag "--" plus that name, which
            // Args must also list in Valued or it rejects the flag before this point.
            foreach (string role in ModuleRoles.All)
                req.Modules.AddRange(a.All("--" + role).Select(dir => new ModuleSource { Folder = dir, Role = role }));
            // Modules are collected before the pair flags, because --workshop-item and --exclude
            // look their module up by folder name.
            if (req.Modules.Count == 0) throw new UsageException("give at least one module: --core, --event or --admin-client <module dir>");
            foreach (var (folder, id) in a.Pairs("--workshop-item")) Module(req, folder).WorkshopItem = id;
            foreach (var (folder, path) in a.Pairs("--exclude")) Module(req, folder).Excludes.Add(path);
            // A later --notes for the same language replaces an earlier one.
            foreach (var (lang, text) in a.Pairs("--notes")) req.Notes[lang] = text;
            return req;
        }

        /// <summary>
        /// Matches on the last segment of the full path with a trailing separator trimmed, so
        /// "--core ./mods/MyMod/" is found as "MyMod"; the comparison is ordinal and
        /// case-sensitive, and the first module with that name wins.
        /// </summary>
        private static ModuleSource Module(PublishRequest req, string folder)
            => req.Modules.FirstOrDefault(m => Path.GetFileName(Path.GetFullPath(m.Folder).TrimEnd(Path.DirectorySeparatorChar)) == folder)
               ?? throw new UsageException("no module folder named " + folder);

        private static int Plan(Args a, TextWriter output)
        {
            // --exact only affects plan; publish does not read it.
            var plan = ReleasePublisher.Plan(Request(a, output), a.Has("--exact"));
            // The diff is printed as indented UTF-8 JSON, and the warnings follow it.
            output.Write(Encoding.UTF8.GetString(JsonWriter.ToPrettyBytes(plan.Diff.ToJson())));
            foreach (var w in plan.Warnings) output.WriteLine("warning: " + w);
            return 0;
        }

        private static int Publish(Args a, TextWriter output)
        {
            var result = ReleasePublisher.Publish(Request(a, output));
            foreach (var w in result.Plan.Warnings) output.WriteLine("warning: " + w);
            output.WriteLine((result.Pending ? "published PENDING (unsigned) " : "published ") + result.ReleaseId + " in " + result.ReleaseDir);
            output.WriteLine(result.ChannelUpdated ? "channel " + result.Plan.Manifest.Channel + " -> " + result.ReleaseId : "channel not moved");
            return 0;
        }

        private static int Verify(Args a, TextWriter output)
        {
            // The release folder is the first positional argument; at least one --trusted key is
            // required.
            var v = ReleaseVerifier.Verify(a.Positional(0, "release dir"), Trusted(a, true), log: new Lines(output));
            // A verification without a signature result prints no signature line.
            return Report(output, v.Signature?.Message, v.Warnings, v.Errors, v.Ok);
        }

        /// <summary>
        /// The exit code follows ok alone; warnings are printed but never change it.
        /// </summary>
        private static int Report(TextWriter output, string signature, IEnumerable<string> warnings, IEnumerable<string> errors, bool ok)
        {
            if (signature != null) output.WriteLine("signature: " + signature);
            foreach (var w in warnings) output.WriteLine("warning: " + w);
            foreach (var e in errors) output.WriteLine("error: " + e);
            output.WriteLine(ok ? "OK" : "FAILED");
            return ok ? 0 : 1;
        }

        private static int Review(Args a, TextWriter output)
        {
            string root = a.Need("--releases-root");
            // A root without a pending marker is a job failure (exit 1), not a usage error.
            var pending = PendingMarker.Read(root) ?? throw new InvalidOperationException("no pending release in " + root);
            var req = new PendingReviewRequest
            {
                ManifestBytes = File.ReadAllBytes(Path.Combine(root, pending.ReleaseId, ReleaseFolder.ManifestFile)),
                ExpectedReleaseId = pending.ReleaseId,
                ExpectedChannel = pending.Channel,
                ExpectedBaseUrl = a.Get("--base-url"),
                Log = new Lines(output),
            };
            // At least one --trusted key is required to review.
            req.Trusted.AddRange(Trusted(a, true));
            // The live release of the channel is the baseline: unchanged modules need no local copy.
            string live = ChannelIndex.Load(Path.Combine(root, ReleaseFolder.ChannelsFile)).Get(pending.Channel);
            // A channel with no live release yet leaves the current manifest and signature unset,
            // so the review has no baseline.
            if (live != null)
            {
                req.CurrentManifestBytes = File.ReadAllBytes(Path.Combine(root, live, ReleaseFolder.ManifestFile));
                string sig = Path.Combine(root, live, ReleaseFolder.SignatureFile);
                // A live release without a signature file is passed on as null signature bytes.
                req.CurrentSignatureBytes = File.Exists(sig) ? File.ReadAllBytes(sig) : null;
            }
            // A later --module for the same folder replaces an earlier directory.
            foreach (var (folder, dir) in a.Pairs("--module")) req.ModuleFolders[folder] = dir;
            req.ModuleRoots.AddRange(a.All("--modules-root"));
            var review = PendingReviewer.Review(req);
            output.Write(Encoding.UTF8.GetString(JsonWriter.ToPrettyBytes(review.ToJson())));
            // The review JSON comes first, then the warnings, errors and OK or FAILED verdict.
            return Report(output, null, review.Warnings, review.Errors, review.Ok);
        }

        private static int Sign(Args a, TextWriter output)
        {
            string manifest = a.Positional(0, "manifest.json");
            // By default the signature goes beside the manifest: "rel/manifest.json" gives
            // "rel/manifest.json.sig".
            string sigPath = a.Get("--out") ?? manifest + ".sig";
            var signers = Signers(a);
            // Keys are loaded first, so a bad key file fails before this check; only an empty
            // --key list reaches it.
            if (signers.Count == 0) throw new UsageException("--key <file> is required");
            File.WriteAllBytes(sigPath, ManifestSignature.Create(File.ReadAllBytes(manifest), signers));
            // Lists the fingerprint of every signer, in --key order.
            output.WriteLine("signed " + manifest + " with " + string.Join(", ", signers.Select(s => EcKeys.Fingerprint(s.Spki))) + " -> " + sigPath);
            return 0;
        }

        private static int Attach(Args a, TextWriter output)
        {
            var r = ReleaseSignatureAttacher.Attach(a.Need("--releases-root"), a.Positional(0, "release id"), File.ReadAllBytes(a.Need("--sig")),
                Trusted(a, true), force: a.Has("--force"), log: new Lines(output));
            // These lines print before the verdict; the exit code follows r.Verification.Ok alone.
            output.WriteLine("attached the signature of " + r.ReleaseId + " (" + r.SignedBy + ")");
            output.WriteLine(r.ChannelUpdated ? "channel " + r.Channel + " -> " + r.ReleaseId : "channel " + r.Channel + " not moved");
            // The attacher's own warnings come first, then those of the verification.
            return Report(output, null, r.Warnings.Concat(r.Verification.Warnings), r.Verification.Errors, r.Verification.Ok);
        }

        // --------------------------------------------------------- updaters (P7, P8)

        private static int PublishUpdater(Args a, TextWriter output)
        {
            var req = new UpdaterPublishRequest
            {
                ExePath = a.Need("--exe"),
                UpdaterDir = a.Need("--updater-dir"),
                Version = a.Get("--version"),
                BaseUrl = a.Get("--base-url"),
                Channel = a.Get("--channel") ?? "stable",
                Force = a.Has("--force"),
            };
            // With no --key the publish runs unsigned and the result has no signature file.
            req.Signers.AddRange(Signers(a));
            var r = UpdaterPublisher.Publish(req);
            output.WriteLine("updater " + r.Latest.Version + ": " + r.ExeFile + " (Authenticode: " + r.Authenticode.Status + ")");
            // A null SignatureFile means no signer was given.
            output.WriteLine(r.LatestFile + (r.SignatureFile != null ? " signed: " + r.SignatureFile : " NOT signed (give --key)"));
            return 0;
        }

        private static int PublishLinuxUpdater(Args a, TextWriter output)
        {
            // Unlike the Windows updater request, no channel is set here.
            var req = new LinuxUpdaterPublishRequest
            {
                ArchivePath = a.Need("--archive"),
                UpdaterDir = a.Need("--updater-dir"),
                Version = a.Get("--version"),
                BaseUrl = a.Get("--base-url"),
                Force = a.Has("--force"),
            };
            req.Signers.AddRange(Signers(a));
            var r = LinuxUpdaterPublisher.Publish(req);
            output.WriteLine("Linux updater " + r.Latest.Version + ": " + r.ArchiveFile);
            output.WriteLine(r.LatestFile + (r.SignatureFile != null ? " signed: " + r.SignatureFile : " NOT signed (give --key)"));
            return 0;
        }

        private static int Installed(UpdaterApplyResult r, TextWriter output)
        {
            // Returns 0 both when the version was already live and when it was installed; a
            // missing previous version prints "none".
            output.WriteLine(r.AlreadyLive ? "updater " + r.Version + " is already live" : "installed updater " + r.Version + " (was " + (r.PreviousVersion ?? "none") + "): " + r.LatestFile);
            output.WriteLine("signature: " + r.SignedBy);
            return 0;
        }

        // ------------------------------------------------------------- site (P9)

        private static int ExportSite(Args a, TextWriter output)
        {
            string updaterDir = a.Get("--updater-dir");
            var warnings = new List<string>();
            // The updater's latest file is looked up under the "stable" channel name whatever
            // --channel says; without --updater-dir no path is passed.
            var doc = SiteExporter.Build(a.Need("--releases-root"), a.Get("--channel") ?? "stable", Trusted(a, false),
                updaterDir == null ? null : Path.Combine(updaterDir, UpdaterPublisher.LatestFileName("stable")), warnings);
            // Need("--out") is first called here, so a missing --out is reported only after Build
            // has run.
            SiteExporter.Write(a.Need("--out"), doc);
            foreach (var w in warnings) output.WriteLine("warning: " + w);
            output.WriteLine("site document: " + a.Need("--out"));
            return 0;
        }

        /// <summary>Progress lines from the library, printed as they come (from several threads).</summary>
        private sealed class Lines : IProgress<string>
        {
            private readonly TextWriter _output;

            public Lines(TextWriter output) { _output = output; }

            /// <summary>
            /// Locks the writer so lines reported at the same time from different threads are
            /// written whole and one at a time.
            /// </summary>
            public void Report(string value) { lock (_output) _output.WriteLine(value); }
        }

        /// <summary>
        /// Private to this program; Run is the only place that catches it.
        /// </summary>
        private sealed class UsageException : Exception
        {
            public UsageException(string message) : base(message) { }
        }

        /// <summary>Positional arguments and --flags; every flag but the switches takes one value and may repeat.</summary>
        private sealed class Args
        {
            /// <summary>
            /// Switches take no value; any flag in neither set is rejected.
            /// </summary>
            private static readonly HashSet<string> Switches = new HashSet<string> { "--force", "--pending", "--exact" };
            private static readonly HashSet<string> Valued = new HashSet<string>
            {
                "--key", "--out", "--protection", "--passphrase", "--releases-root", "--core", "--event", "--admin-client",
                "--workshop-item", "--exclude", "--channel", "--game-min", "--game-max", "--notes", "--base-url", "--trusted",
                "--module", "--modules-root", "--sig", "--exe", "--archive", "--version", "--updater-dir", "--latest",
            };
            /// <summary>
            /// Each flag maps to its values in command-line order, one per occurrence; a switch
            /// maps to an empty list.
            /// </summary>
            private readonly Dictionary<string, List<string>> _flags = new Dictionary<string, List<string>>();
            private readonly List<string> _positional = new List<string>();

            public Args(IEnumerable<string> args)
            {
                using (var e = args.GetEnumerator())
                    while (e.MoveNext())
                    {
                        string name = e.Current;
                        // Only a leading "--" marks a flag; anything else, "-x" included, is
                        // positional.
                        if (!name.StartsWith("--", StringComparison.Ordinal)) { _positional.Add(name); continue; }
                        if (!Switches.Contains(name) && !Valued.Contains(name)) throw new UsageException("unknown flag " + name);
                        // The list is created even for a switch, so Has reports it.
                        if (!_flags.TryGetValue(name, out var values)) _flags[name] = values = new List<string>();
                        if (Valued.Contains(name))
                            values.Add(e.MoveNext() ? e.Current : throw new UsageException(name + " needs a value"));
                    }
            }

            public bool Has(string name) => _flags.ContainsKey(name);

            public List<string> All(string name) => _flags.TryGetValue(name, out var v) ? v : new List<string>();

            /// <summary>
            /// The last occurrence wins: "--channel a --channel b" gives "b".
            /// </summary>
            public string Get(string name) => All(name).LastOrDefault();

            public string Need(string name) => Get(name) ?? throw new UsageException(name + " is required");

            /// <summary>Values of the form key=value.</summary>
            public IEnumerable<(string, string)> Pairs(string name)
                => All(name).Select(v => v.IndexOf('=') > 0 ? (v.Substring(0, v.IndexOf('=')), v.Substring(v.IndexOf('=') + 1))
                                                          : throw new UsageException(name + " takes <name>=<value>, not " + v));

            /// <summary>
            /// Index 0 is the first non-flag argument after the command word.
            /// </summary>
            public string Positional(int index, string what)
                => index < _positional.Count ? _positional[index] : throw new UsageException("<" + what + "> is required");
        }
    }
}
