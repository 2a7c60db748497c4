/*
 * Drives the ralvelin-publish command line through Cli.Run with string writers, so each test reads
 * the exit code, standard output and standard error as values. In these tests exit 0 means
 * success, 1 means a check failed (verify, review, attach, install) and 2 means a bad command
 * line. Keys come from keygen under the tree's keys folder and modules from ModuleFolders.Write.
 * Releases go under web/files/releases, and Current reads channels.json there to find the release
 * the stable channel points at.
 */
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using RalveLin.Releases.Json;
using RalveLin.Releases.Model;
using RalveLin.Releases.Signing;
using Xunit;
using Cli = RalveLin.Publish.Program;

namespace Program.Tests
{
    /// <summary>The publishing jobs (P1-P9) through ralvelin-publish's own entry.</summary>
    public class PublishCliTests
    {
        /// <summary>
        /// Cli.Run writes to the given writers rather than to the console, so nothing is printed
        /// and the tests can search both texts.
        /// </summary>
        internal static (int code, string output, string error) Run(params string[] args)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            int code = Cli.Run(args, output, error);
            return (code, output.ToString(), error.ToString());
        }

        /// <summary>A plain team key and its public .pem, made by keygen.</summary>
        internal static (string key, string pub) Key(TempTree t, string name = "team")
        {
            // For the default name the key goes to keys/team.key, and Key expects keygen to have
            // written keys/team.pub.pem beside it.
            string key = Path.Combine(t.Root, "keys", name + ".key");
            Assert.Equal(0, Run("keygen", "--key", key, "--protection", "plain").code);
            return (key, Path.Combine(t.Root, "keys", name + ".pub.pem"));
        }

        private static string Releases(TempTree t) => Path.Combine(t.Root, "web", "files", "releases");

        /// <summary>
        /// This reads the "stable" member of channels.json as a release id, which is also the name
        /// of that release's folder under the releases root.
        /// </summary>
        private static string Current(TempTree t) => JsonParser.Parse(File.ReadAllBytes(Path.Combine(Releases(t), "channels.json"))).AsObject()["stable"].AsString();

        [Fact]
        public void Keygen_writes_a_key_and_its_public_pem_and_export_key_reprotects_it()
        {
            using var t = new TempTree();
            var (key, pub) = Key(t);
            string backup = Path.Combine(t.Root, "keys", "backup.key");
            string restored = Path.Combine(t.Root, "keys", "restored.key");
            const string passphrase = "a long enough passphrase for tests";

            Assert.Contains("BEGIN PUBLIC KEY", File.ReadAllText(pub));
            // A second keygen to the same path must fail rather than replace the key.
            Assert.Contains("Refusing to overwrite", Run("keygen", "--key", key, "--protection", "plain").error);
            Assert.Equal(0, Run("export-key", "--key", key, "--out", backup, "--protection", "passphrase", "--passphrase", passphrase).code);
            Assert.Contains("RALVELIN PASSPHRASE PRIVATE KEY", File.ReadAllText(backup));
            // Reading a passphrase-protected backup without --passphrase fails, and the error
            // shows the command form to use.
            Assert.Contains("export-key --key <backup>", Run("export-key", "--key", backup, "--out", restored, "--protection", "plain").error);
            Assert.Equal(0, Run("export-key", "--key", backup, "--out", restored, "--protection", "plain", "--passphrase", passphrase).code);
            // Equal SPKI bytes show that the key restored from the backup is the same key pair as
            // the original.
            Assert.Equal(EcKeys.ExportSpki(KeyStore.Load(key)), EcKeys.ExportSpki(KeyStore.Load(restored)));
            if (!System.OperatingSystem.IsWindows())
                Assert.Contains("Windows only", Run("keygen", "--key", Path.Combine(t.Root, "keys", "d.key"), "--protection", "dpapi-user").error);
        }
        /// <summary>Two modules, one of them the core, as the team keeps them.</summary>
        internal static string[] Modules(TempTree t)
            => new[] { "--core", ModuleFolders.Write(t, "mods/RalveLinCore", ("bin/Core.dll", "core code")),
                       "--event", ModuleFolders.Write(t, "mods/RalveLinEvent", ("readme.txt", "event")) };

        [Fact]
        public void Publish_writes_a_release_that_verifies_and_a_flipped_object_byte_fails_verify()
        {
            using var t = new TempTree();
            var (key, pub) = Key(t);
            // plan runs before anything exists: it must report the modules as added and must not
            // create the releases root.
            var plan = Run(new[] { "plan", "--releases-root", Releases(t) }.Concat(Modules(t)).ToArray());
            Assert.Equal(0, plan.code);
            Assert.Contains("\"status\": \"added\"", plan.output);
            Assert.False(Directory.Exists(Releases(t)));

            var published = Run(new[] { "publish", "--releases-root", Releases(t), "--key", key }.Concat(Modules(t)).ToArray());
            Assert.Equal(0, published.code);
            string release = Path.Combine(Releases(t), Current(t));
            var verified = Run("verify", release, "--trusted", pub);
            // verify may print several lines; the test checks only that the last one is OK.
            Assert.Equal((0, "OK"), (verified.code, verified.output.Trim().Split('\n').Last()));

            string obj = Directory.GetFiles(Path.Combine(release, "objects"), "*", SearchOption.AllDirectories).First();
            byte[] bytes = File.ReadAllBytes(obj);
            // XOR with 0x40 flips one bit of the middle byte, at index 4 for a 9-byte file, so the
            // object's bytes change while its size stays the same.
            bytes[bytes.Length / 2] ^= 0x40;
            File.WriteAllBytes(obj, bytes);
            var broken = Run("verify", release, "--trusted", pub);
            Assert.Equal(1, broken.code);
            // The failure is written to standard output, not to the error writer.
            Assert.Contains("error: ", broken.output);
        }

        [Fact]
        public void Set_channel_moves_the_channel_back_to_an_earlier_release()
        {
            using var t = new TempTree();
            var (key, _) = Key(t);
            string[] modules = Modules(t);
            Run(new[] { "publish", "--releases-root", Releases(t), "--key", key }.Concat(modules).ToArray());
            string first = Current(t);
            // Changing one module file makes the second publish differ from the first.
            t.Write("mods/RalveLinEvent/readme.txt", "event, second edition");
            // Release ids carry the second they were made in.
            System.Threading.Thread.Sleep(1100);
            // The same modules array is reused, so the changed readme is the only difference
            // between the two releases.
            Run(new[] { "publish", "--releases-root", Releases(t), "--key", key }.Concat(modules).ToArray());
            Assert.NotEqual(first, Current(t));

            Assert.Equal(0, Run("set-channel", "stable", first, "--releases-root", Releases(t)).code);
            Assert.Equal(first, Current(t));
        }

        [Fact]
        public void A_pending_release_is_reviewed_signed_and_attached_which_moves_the_channel()
        {
            using var t = new TempTree();
            var (key, pub) = Key(t);
            // A --pending publish gets no --key, and it is expected to write a release folder
            // without creating channels.json.
            var pending = Run(new[] { "publish", "--releases-root", Releases(t), "--pending" }.Concat(Modules(t)).ToArray());
            Assert.Equal(0, pending.code);
            Assert.False(File.Exists(Path.Combine(Releases(t), "channels.json")));
            // Subfolders whose names start with "." are skipped, which leaves the release folder
            // as the only match.
            string id = Directory.GetDirectories(Releases(t)).Select(Path.GetFileName).Single(n => !n.StartsWith("."));
            string manifest = Path.Combine(Releases(t), id, "manifest.json");
            // A first release that names its queue endpoint has no live endpoints to keep.
            var drafted = ManifestCodec.Parse(File.ReadAllBytes(manifest));
            // The manifest is rewritten with its canonical bytes, so the file that sign reads
            // later is exactly those bytes.
            drafted.Endpoints = new ReleaseEndpoints { Base = "https://example.org", Queue = "https://example.org/api/queue" };
            File.WriteAllBytes(manifest, ManifestCodec.ToCanonicalBytes(drafted));

            var review = Run("review", "--releases-root", Releases(t), "--trusted", pub, "--modules-root", Path.Combine(t.Root, "mods"));
            Assert.Equal(0, review.code);
            Assert.Contains("\"status\": \"verified\"", review.output);
            // Without --modules-root the same review fails with exit 1.
            Assert.Equal(1, Run("review", "--releases-root", Releases(t), "--trusted", pub).code);
            string sig = Path.Combine(t.Root, "manifest.json.sig");
            Assert.Equal(0, Run("sign", manifest, "--key", key, "--out", sig).code);
            // A signature checked against a freshly made "other" key must be refused, and the
            // channel must not move.
            Assert.Equal(1, Run("attach", id, "--releases-root", Releases(t), "--sig", sig, "--trusted", Key(t, "other").pub).code);
            var attach = Run("attach", id, "--releases-root", Releases(t), "--sig", sig, "--trusted", pub);

            Assert.Equal(0, attach.code);
            Assert.Equal(id, Current(t));
            // A successful attach moves the stable channel to the release and removes
            // pending.json.
            Assert.False(File.Exists(Path.Combine(Releases(t), "pending.json")));
        }

        [Fact]
        public void Publish_updater_and_install_updater_put_a_signed_latest_json_where_the_site_serves_it()
        {
            using var t = new TempTree();
            var (key, pub) = Key(t);
            string exe = t.Write("build/LotRMPUpdater.exe", "MZ not really a program");
            string staging = Path.Combine(t.Root, "staging");
            string served = Path.Combine(t.Root, "web", "files", "updater");

            Assert.Equal(0, Run("publish-updater", "--exe", exe, "--updater-dir", staging, "--key", key, "--version", "1.2.3").code);
            // With the wrong trusted key, install-updater fails before it creates the served
            // folder.
            Assert.Equal(1, Run("install-updater", "--latest", Path.Combine(staging, "latest.json"), "--updater-dir", served, "--trusted", Key(t, "other").pub).code);
            Assert.False(Directory.Exists(served));
            Assert.Equal(0, Run("install-updater", "--latest", Path.Combine(staging, "latest.json"), "--updater-dir", served, "--trusted", pub).code);

            Assert.Equal("1.2.3", JsonParser.Parse(File.ReadAllBytes(Path.Combine(served, "latest.json"))).AsObject()["version"].AsString());
            Assert.True(File.Exists(Path.Combine(served, "latest.json.sig")));
            // The executable is copied unchanged and renamed with its version.
            Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(served, "LotRMPUpdater-1.2.3.exe")));
        }

        /// <summary>A .tar.gz as the Linux updater ships: ralvelin-updater-&lt;v&gt;/ralvelin-updater, an x86-64 ELF program.</summary>
        internal static string LinuxArchive(TempTree t, string version)
        {
            // This is a 64-byte ELF header: the magic, class 2 (64-bit) and data 1
            // (little-endian), with e_machine at offset 18 set to 0x3E (x86-64).
            var elf = new byte[64];
            new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1 }.CopyTo(elf, 0);
            elf[18] = 0x3E;
            string path = Path.Combine(t.Dir("build"), "ralvelin-updater-" + version + "-linux-x64.tar.gz");
            using (var gz = new GZipStream(File.Create(path), CompressionLevel.Fastest))
            using (var tar = new TarWriter(gz, TarEntryFormat.Ustar))
            {
                // The directory entry comes before the file inside it, giving the layout
                // ralvelin-updater-<version>/ralvelin-updater.
                tar.WriteEntry(new UstarTarEntry(TarEntryType.Directory, "ralvelin-updater-" + version + "/"));
                // 0b111_101_101 is octal 0755, so the owner can read, write and run the file and
                // everyone else can read and run it.
                tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "ralvelin-updater-" + version + "/ralvelin-updater")
                    { Mode = (UnixFileMode)0b111_101_101, DataStream = new MemoryStream(elf) });
            }
            return path;
        }

        [Fact]
        public void The_linux_updater_archive_is_published_and_installed_signed()
        {
            using var t = new TempTree();
            var (key, pub) = Key(t);
            string staging = Path.Combine(t.Root, "staging");
            string served = Path.Combine(t.Root, "web", "files", "updater");

            // No --version is passed, so the 1.4.0 checked later must come from the archive, whose
            // file name and folder both carry it.
            Assert.Equal(0, Run("publish-linux-updater", "--archive", LinuxArchive(t, "1.4.0"), "--updater-dir", staging, "--key", key).code);
            Assert.Equal(0, Run("install-linux-updater", "--latest", Path.Combine(staging, "linux", "latest.json"), "--updater-dir", served, "--trusted", pub).code);

            var latest = JsonParser.Parse(File.ReadAllBytes(Path.Combine(served, "linux", "latest.json"))).AsObject();
            // The url is a site path; /files/updater/linux matches where web/files/updater/linux
            // sits under the web root.
            Assert.Equal(("1.4.0", "/files/updater/linux/ralvelin-updater-1.4.0-linux-x64.tar.gz"), (latest["version"].AsString(), latest["url"].AsString()));
            Assert.True(File.Exists(Path.Combine(served, "linux", "ralvelin-updater-1.4.0-linux-x64.tar.gz")));
        }

        [Fact]
        public void Export_site_writes_the_document_with_the_current_release()
        {
            using var t = new TempTree();
            var (key, pub) = Key(t);
            Run(new[] { "publish", "--releases-root", Releases(t), "--key", key }.Concat(Modules(t)).ToArray());
            string doc = Path.Combine(t.Root, "web", "site.json");

            // After one publish, the exported document must name the stable release as current and
            // hold exactly one history entry.
            Assert.Equal(0, Run("export-site", "--releases-root", Releases(t), "--out", doc, "--trusted", pub).code);
            var site = JsonParser.Parse(File.ReadAllBytes(doc)).AsObject();
            Assert.Equal(Current(t), site["current"].AsObject()["releaseId"].AsString());
            Assert.Equal(1, site["history"].AsArray().Count);
        }

        [Fact]
        public void A_wrong_command_line_is_refused_with_its_reason()
        {
            // Every command-line fault here gives exit 2: no arguments, a misspelled command, a
            // missing required flag, an unknown flag, and a flag with no value at the end.
            Assert.Equal(2, Run().code);
            var unknown = Run("publsh");
            Assert.Equal((2, true), (unknown.code, unknown.error.Contains("unknown command 'publsh'")));
            var missing = Run("publish", "--core", "x");
            Assert.Equal((2, true), (missing.code, missing.error.Contains("--releases-root is required")));
            Assert.Contains("unknown flag --pendng", Run("publish", "--pendng").error);
            Assert.Contains("needs a value", Run("verify", "dir", "--trusted").error);
        }
    }
}
