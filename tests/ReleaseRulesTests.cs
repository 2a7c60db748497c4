/*
 * Checks the release library's core rules by calling it directly, one rule per test. The rules
 * covered are canonical manifest bytes and release ids, refusal of damaged JSON, manifest
 * signatures, manifest validation, relative-path safety, content-defined chunking with the
 * transport codecs, the download planner and the installed-module verifier. Each test builds its
 * own inputs in a TempTree, which deletes them afterwards, so no test depends on another. The only
 * shared helper is the static Publish method, which pins the publish time so release ids can be
 * compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RalveLin.Releases.Chunking;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Install;
using RalveLin.Releases.Json;
using RalveLin.Releases.Model;
using RalveLin.Releases.Publishing;
using RalveLin.Releases.Signing;
using RalveLin.Releases.Transport;
using Xunit;

namespace Program.Tests
{
    /// <summary>The rules 003's publishing and install jobs rest on.</summary>
    public class ReleaseRulesTests
    {
        /// <summary>
        /// Publishes the given module folders, each with the Event role, into a releases root named
        /// by root under the temp tree. It uses one signer and a fixed UTC time, so the time part
        /// of the release id is the same on every call.
        /// </summary>
        private static PublishResult Publish(TempTree t, string root, ReleaseSigner signer, params string[] moduleFolders)
            => ReleasePublisher.Publish(new PublishRequest
            {
                ReleasesRoot = Path.Combine(t.Root, root),
                Modules = moduleFolders.Select(f => new ModuleSource { Folder = f, Role = ModuleRoles.Event }).ToList(),
                Signers = { signer },
                NowUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            });

        [Fact]
        public void Canonical_manifest_round_trips_byte_for_byte_and_the_release_id_is_stable()
        {
            // Both the tree and the signer are disposed when the test ends.
            using var t = new TempTree();
            using var signer = new ReleaseSigner(EcKeys.Generate());
            // Alpha gets a nested file, a non-ASCII file name and content with quotes and a
            // newline, so the manifest needs escaping and raw UTF-8. Beta is written with no extra
            // file pairs.
            string a = ModuleFolders.Write(t, "mods/Alpha", ("bin/Alpha.dll", "code"), ("Ünïcode name.txt", "\"quoted\"\n"));
            string b = ModuleFolders.Write(t, "mods/Beta");

            // The same folders, signer and time are published into two different roots. Equal ids
            // at the end therefore show that the id does not depend on where the release is
            // written.
            var first = Publish(t, "one", signer, a, b);
            var second = Publish(t, "two", signer, a, b);
            byte[] bytes = File.ReadAllBytes(Path.Combine(first.ReleaseDir, "manifest.json"));

            // Parsing the manifest on disk and encoding it again must give the identical bytes, so
            // the publisher already writes the canonical form.
            Assert.Equal(bytes, ManifestCodec.ToCanonicalBytes(ManifestCodec.Parse(bytes)));
            // A newer publisher's keys inside a file, dependency or scene entry ride along too.
            var newer = JsonParser.Parse(bytes).AsObject();
            // The keys added below are a "mode" on the first file, a dependsOn entry with an extra
            // "since", and a scene with an extra "lighting". The codec must carry keys it does not
            // model through a parse and encode unchanged.
            var alpha = newer["modules"].AsArray()[0].AsObject();
            alpha["files"].AsArray()[0].AsObject()["mode"] = "0644";
            alpha["dependsOn"] = new JsonArray(new JsonNode[] { new JsonObject { ["id"] = "Native", ["since"] = "v1.2" } });
            alpha["scenes"] = new JsonArray(new JsonNode[] { new JsonObject { ["name"] = "Main", ["uniqueToken"] = "T", ["revision"] = "1", ["lighting"] = "dusk" } });
            Assert.Equal(newer.ToCanonicalBytes(), ManifestCodec.ToCanonicalBytes(ManifestCodec.Parse(newer.ToCanonicalBytes())));
            Assert.Equal(first.ReleaseId, second.ReleaseId);
            // The id is NowUtc as yyyyMMdd-HHmmss, a dash, then eight lowercase hex characters.
            Assert.Matches(@"^20260102-030405-[0-9a-f]{8}$", first.ReleaseId);
            // Sorted keys, no whitespace, raw UTF-8, escapes only where JSON needs them.
            var node = JsonParser.Parse(Encoding.UTF8.GetBytes("{ \"b\" : \"é/\\n\\u0001\", \"a\" : [1, -2, true, null, {}] }"));
            Assert.Equal("{\"a\":[1,-2,true,null,{}],\"b\":\"é/\\n\\u0001\"}", node.ToCanonicalString());
        }

        [Fact]
        public void Damaged_json_is_refused_as_a_format_error()
        {
            foreach (var bad in new[]
            {
                new byte[] { (byte)'"', 0xC3, 0x28, (byte)'"' },     // invalid UTF-8
                Encoding.UTF8.GetBytes("{\"a\":1,\"a\":2}"),
                Encoding.UTF8.GetBytes("{\"a\":1.5}"),
                Encoding.UTF8.GetBytes("{\"a\":\"\\u00"),
                Encoding.UTF8.GetBytes("[1,]"),
                Encoding.UTF8.GetBytes("{} {}"),
            })
                Assert.IsAssignableFrom<FormatException>(Record.Exception(() => JsonParser.Parse(bad)));
            // A channel index whose value is not in release-id form is refused with the same
            // exception type.
            Assert.IsAssignableFrom<FormatException>(Record.Exception(() => ChannelIndex.Parse(Encoding.UTF8.GetBytes("{\"stable\":\"not-an-id\"}"))));
        }

        [Fact]
        public void A_signature_verifies_and_refuses_a_changed_byte_or_an_untrusted_key()
        {
            // Only key is trusted. The other key exists solely to play an untrusted signer.
            using var key = EcKeys.Generate();
            using var other = EcKeys.Generate();
            byte[] manifest = Encoding.UTF8.GetBytes("{\"schema\":1}");
            // Create takes a list of signers. Here there is one.
            byte[] sig = ManifestSignature.Create(manifest, new[] { new ReleaseSigner(key) });
            var trusted = new[] { new TrustedKey(EcKeys.ExportSpki(key)) };
            byte[] changed = (byte[])manifest.Clone();
            // Flipping the lowest bit of byte 2 turns the 's' of "schema" into 'r'. The length
            // stays the same, so only the content changes.
            changed[2] ^= 1;

            Assert.True(ManifestSignature.Verify(manifest, sig, trusted).Valid);
            Assert.False(ManifestSignature.Verify(changed, sig, trusted).Valid);
            // A valid signature is still refused when the only trusted key is a different one.
            Assert.False(ManifestSignature.Verify(manifest, sig, new[] { new TrustedKey(EcKeys.ExportSpki(other)) }).Valid);
        }

        [Fact]
        public void Validation_refuses_unsafe_paths_unknown_roles_and_duplicate_files()
        {
            // Builds the smallest manifest the validator accepts: one Core module with one file.
            // The change is applied to the module before the manifest wraps it, so each assertion
            // differs from the baseline in one field only.
            ReleaseManifest Manifest(Action<ManifestModule> change)
            {
                // 64 hex characters give a well-formed SHA-256 string. The object name is that
                // hash plus ".raw".
                string sha = new string('a', 64);
                var module = new ManifestModule
                {
                    Id = "M", Name = "M", Version = "v1.0.0", Folder = "M", Role = ModuleRoles.Core,
                    Files = { new ManifestFile { Path = "SubModule.xml", Size = 1, Sha256 = sha, Object = sha + ".raw", ObjectSize = 1 } },
                };
                change(module);
                return new ReleaseManifest
                {
                    ReleaseId = "20260102-030405-0123abcd", Channel = "stable", PublishedAt = "2026-01-02T03:04:05Z",
                    PublishedBy = "test", Modules = { module },
                };
            }
            // Copies every content field and swaps only the path, so any error comes from the path
            // alone.
            ManifestFile Copy(ManifestFile f, string path) => new ManifestFile { Path = path, Size = f.Size, Sha256 = f.Sha256, Object = f.Object, ObjectSize = f.ObjectSize };

            // The unchanged manifest must pass, otherwise the refusals below would prove nothing.
            Assert.True(ManifestValidator.Validate(Manifest(m => { })).IsValid);
            Assert.Contains("unsafe path", string.Join("\n", ManifestValidator.Validate(Manifest(m => m.Files.Add(Copy(m.Files[0], "../x.dll")))).Errors));
            Assert.Contains("role 'boss'", string.Join("\n", ManifestValidator.Validate(Manifest(m => m.Role = "boss")).Errors));
            // "submodule.XML" differs from "SubModule.xml" only in letter case. It is still
            // reported as listed twice, so paths are compared without regard to case.
            Assert.Contains("listed twice", string.Join("\n", ManifestValidator.Validate(Manifest(m => m.Files.Add(Copy(m.Files[0], "submodule.XML")))).Errors));
            // A module folder must be one segment. "a/b" has two.
            Assert.Contains("single safe folder name", string.Join("\n", ManifestValidator.Validate(Manifest(m => m.Folder = "a/b")).Errors));
        }

        [Fact]
        public void Relative_paths_stay_inside_the_module_folder()
        {
            // Refused, in order: null, empty, absolute, backslash, drive-style, an empty segment,
            // a leading ".", climbing past the start, a trailing "." and an embedded NUL. Each
            // path is passed as the assertion message so a failure names the case.
            foreach (var bad in new[] { null, "", "/etc/passwd", "a\\b", "C:x", "a//b", "./a", "a/../../b", "a/.", "a\0b" })
                Assert.False(RelativePath.IsSafe(bad, out _), bad);
            // Spaces and "&" inside segments are allowed.
            Assert.True(RelativePath.IsSafe("bin/Win64_Shipping_Client/My Mod & Co.dll", out _));
            Assert.True(RelativePath.IsSafeSegment("Mount & Blade II Bannerlord"));
            Assert.False(RelativePath.IsSafeSegment("a/b"));
            // ToFileSystem throws when the relative path would leave the base folder.
            Assert.Throws<InvalidDataException>(() => RelativePath.ToFileSystem("/game/Modules/M", "../Other/x"));
            // FromFileSystem turns a full path back into a '/'-separated path relative to the
            // base. Here the base is the current directory.
            Assert.Equal("bin/a.dll", RelativePath.FromFileSystem(".", Path.GetFullPath(Path.Combine("bin", "a.dll"))));
        }

        [Fact]
        public void Chunks_and_both_transport_codecs_give_back_the_bytes()
        {
            // There are 3 MiB of seeded random bytes, so every run splits the same data.
            var data = new byte[3 * 1024 * 1024];
            new Random(7).NextBytes(data);
            Array.Clear(data, 0, 512 * 1024);   // a compressible stretch
            var chunks = new List<byte[]>();
            // Each segment is copied with ToArray before it is kept. The offset is not used.
            FastCdc.Contract.Split(new MemoryStream(data), (segment, offset) => chunks.Add(segment.ToArray()));

            Assert.Equal(data, chunks.SelectMany(c => c).ToArray());
            Assert.True(chunks.Count > 2);
            // Every chunk except the last must lie between the minimum and maximum sizes. The last
            // chunk is only what remains.
            Assert.All(chunks.Take(chunks.Count - 1), c => Assert.InRange(c.Length, FastCdc.ContractMin, FastCdc.ContractMax));
            foreach (var chunk in chunks)
            {
                var encoded = TransportCodecs.EncodeBest(new ArraySegment<byte>(chunk));
                // Each chunk is encoded with whichever codec EncodeBest picks. It is then decoded
                // through the codec looked up by its extension and the known original length.
                Assert.Equal(chunk, TransportCodecs.Get(encoded.Extension).Decode(encoded.Bytes, chunk.Length));
            }
            // The first chunk begins in the zeroed stretch and is expected to come out as zstd.
            // The second is expected to stay raw.
            Assert.Equal(new[] { "zst", "raw" }, chunks.Take(2).Select(c => TransportCodecs.EncodeBest(new ArraySegment<byte>(c)).Extension));
            // A zstd object cut off mid-frame is refused when streamed, not read as a shorter file.
            byte[] zst = ZstdCodec.Instance.Encode(new ArraySegment<byte>(chunks[0]));
            // Half of a valid zstd frame is streamed. Reading it through must throw an IOException
            // or subclass.
            using (var cut = ZstdCodec.Instance.OpenDecoded(new MemoryStream(zst, 0, zst.Length / 2)))
                Assert.ThrowsAny<IOException>(() => cut.CopyTo(Stream.Null));
        }

        /// <summary>
        /// Describes bytes as one unchunked raw object named by their hash, with object size equal
        /// to file size.
        /// </summary>
        private static ManifestFile FileOf(string path, byte[] bytes)
        {
            string sha = Sha256Util.Of(bytes);
            return new ManifestFile { Path = path, Size = bytes.Length, Sha256 = sha, Object = sha + ".raw", ObjectSize = bytes.Length };
        }

        [Fact]
        public void The_planner_keeps_copies_downloads_and_rebuilds_from_local_content()
        {
            using var t = new TempTree();
            byte[] keep = Encoding.UTF8.GetBytes("kept"), copy = Encoding.UTF8.GetBytes("copied"), fetch = Encoding.UTF8.GetBytes("fetched");
            byte[] partA = Encoding.UTF8.GetBytes("chunk A"), partB = Encoding.UTF8.GetBytes("chunk B"), partOld = Encoding.UTF8.GetBytes("old");
            // keep.txt is already installed with the target content.
            string folder = t.Dir("Modules/M");
            File.WriteAllBytes(Path.Combine(folder, "keep.txt"), keep);
            // A file with the content "copied" exists outside the module, so copy.txt can come
            // from disk.
            string elsewhere = t.Write("other/copy-source.txt", "copied");
            string oldBig = Path.Combine(t.Root, "other/old.bin");
            // old.bin holds "chunk A" followed by "old": 7 + 3 = 10 bytes. Its first chunk equals
            // big.bin's first chunk.
            File.WriteAllBytes(oldBig, partA.Concat(partOld).ToArray());

            ChunkRef Chunk(byte[] b) => new ChunkRef { Sha256 = Sha256Util.Of(b), Size = b.Length, ObjectSize = b.Length, Ext = "raw" };
            byte[] big = partA.Concat(partB).ToArray();
            var index = new ChunkIndex { Sha256 = Sha256Util.Of(big), Size = big.Length, Chunks = { Chunk(partA), Chunk(partB) } };
            // The chunk index is stored under the hash of its canonical bytes. The resolver below
            // matches on that name.
            string indexName = Sha256Util.Of(index.ToCanonicalBytes()) + ".raw";
            var bigFile = new ManifestFile { Path = "big.bin", Size = big.Length, Sha256 = index.Sha256, Chunked = true, ChunkIndex = indexName };
            // The file order here, keep, copy, fetch, big, is the order the plan's actions are
            // checked in.
            var module = new ManifestModule { Id = "M", Folder = "M", Files = { FileOf("keep.txt", keep), FileOf("copy.txt", copy), FileOf("fetch.txt", fetch), bigFile } };
            var target = new ReleaseManifest { Modules = { module } };
            // The previous install also listed gone.txt. The target lacks it, so it must become a
            // delete.
            var installed = new ReleaseManifest { Modules = { new ManifestModule { Id = "M", Folder = "M", Files = { FileOf("keep.txt", keep), FileOf("gone.txt", fetch) } } } };

            var local = new LocalContent();
            var check = InstalledModuleVerifier.Verify(folder, module);
            local.AddInstalled(check);
            local.AddFile(Sha256Util.Of(copy), elsewhere);
            // old.bin is registered with its chunk index, so the planner can read chunk A from
            // offset 0 of that file.
            local.AddChunks(oldBig, new ChunkIndex { Sha256 = Sha256Util.Of(File.ReadAllBytes(oldBig)), Size = 10, Chunks = { Chunk(partA), Chunk(partOld) } });
            // The resolver returns the index only for its own name, and null otherwise.
            var plan = DownloadPlanner.Compute(target, new Dictionary<string, InstallCheck> { ["M"] = check }, installed,
                name => name == indexName ? index : null, local);

            // keep.txt matches what is installed, copy.txt's hash is found elsewhere on disk,
            // fetch.txt is found nowhere, and big.bin is rebuilt from chunks.
            Assert.Equal(new[] { FileAction.Keep, FileAction.CopyLocal, FileAction.Download, FileAction.Rebuild }, plan.Files.Select(f => f.Action));
            Assert.Equal(elsewhere, plan.Files[1].LocalSource);
            var (reusedRef, reused) = plan.Files[3].Chunks[0];
            // Chunk A is reused from old.bin: 7 bytes at offset 0.
            Assert.Equal((partA.Length, oldBig, 0L), (reusedRef.Size, reused.FullPath, reused.Offset));
            // Chunk B has no local source, so it must be downloaded.
            Assert.Null(plan.Files[3].Chunks[1].Item2);
            // Only fetch.txt's object and chunk B are fetched.
            Assert.Equal(new[] { module.Files[2].Object, Chunk(partB).Object }, plan.Downloads.Select(d => d.Object));
            // Reuse is 6 bytes of "copied" plus 7 bytes of chunk A, which makes 13.
            Assert.Equal(copy.Length + partA.Length, plan.LocalReuseBytes);
            Assert.Equal(("M", "gone.txt"), Assert.Single(plan.Deletes));
            Assert.False(plan.NeedsIndexes);
            // With no resolver and no local content, the planner reports that it needs the chunk
            // indexes.
            Assert.True(DownloadPlanner.Compute(target, null, null, null, new LocalContent()).NeedsIndexes);
        }

        [Fact]
        public void The_verifier_reports_missing_changed_and_extra_files()
        {
            using var t = new TempTree();
            string folder = t.Dir("M");
            var module = new ManifestModule
            {
                Id = "M", Folder = "M",
                Files = { FileOf("ok.txt", Encoding.UTF8.GetBytes("same")), FileOf("changed.txt", Encoding.UTF8.GetBytes("abcd")),
                          FileOf("resized.txt", Encoding.UTF8.GetBytes("abcd")), FileOf("sub/missing.txt", Encoding.UTF8.GetBytes("x")) },
            };
            t.Write("M/ok.txt", "same");
            // "abce" has the same length as "abcd" but different content, so only the hash check
            // catches it. "abcde" is one byte longer, so the size check catches it.
            t.Write("M/changed.txt", "abce");
            t.Write("M/resized.txt", "abcde");
            // extra.txt is not in the manifest and must be reported as extra.
            t.Write("M/sub/extra.txt", "?");

            var check = InstalledModuleVerifier.Verify(folder, module);

            // States come back in manifest order. The missing file is sub/missing.txt, which was
            // never written.
            Assert.Equal(new[] { InstalledFileState.Ok, InstalledFileState.HashDiffers, InstalledFileState.SizeDiffers, InstalledFileState.Missing },
                check.Files.Select(f => f.State));
            Assert.Equal("sub/extra.txt", Assert.Single(check.Extra));
            Assert.False(check.Ok);
        }
    }
}
