/*
 * Checks a release folder on its own and collects every finding into one ReleaseVerification
 * instead of throwing. It opens the folder, checks the signature, validates the manifest and its
 * folder name, and then checks each manifest file on a thread pool. Worker threads share an error
 * bag, a set of referenced names and counters updated through Interlocked. After the parallel
 * pass, files under objects that no manifest entry named are reported as warnings. Elapsed time
 * covers the whole run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RalveLin.Releases.Chunking;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Model;
using RalveLin.Releases.Signing;

namespace RalveLin.Releases.Publishing
{
    /// <summary>
    /// Integrity of a release folder, without the store: the manifest's own validity and (when
    /// trusted keys are given) its signature; that every object/chunk file the manifest names
    /// is present with a content that matches its name; that chunked files reassemble to the
    /// file sha/size of their entries. Files are verified in parallel; chunked files are
    /// hashed chunk by chunk.
    /// </summary>
    public static class ReleaseVerifier
    {
        public static ReleaseVerification Verify(string releaseDir, IEnumerable<TrustedKey> trusted, int threads = 4, IProgress<string> log = null, bool signatureRequired = true)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // ReleaseId is the folder's last path component after trailing separators are trimmed,
            // so "out/r42/" yields "r42" rather than the empty name GetFileName returns for a path
            // ending in a separator.
            ReleaseVerification result = new ReleaseVerification
            {
                ReleaseId = Path.GetFileName(Path.GetFullPath(releaseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                SignatureOptional = !signatureRequired
            };
            ReleaseFolder rel;
            // Only IO, format and access errors are caught here; the early return still fills
            // Signature, so callers reading it on this path find a value.
            try { rel = ReleaseFolder.Open(releaseDir); }
            catch (Exception ex) when (ex is IOException || ex is FormatException || ex is UnauthorizedAccessException)
            { result.Errors.Add("manifest unreadable: " + ex.Message); result.Signature = new SignatureCheck { Valid = false, Message = "not checked" }; return result; }

            result.Signature = rel.SignatureBytes != null
                ? ManifestSignature.Verify(rel.ManifestBytes, rel.SignatureBytes, trusted)
                : new SignatureCheck { Valid = false, Message = signatureRequired ? "manifest.json.sig is missing" : "not signed yet (pending the team signature)" };
            // A missing signature is an error only when one is required, but a signature that is
            // present and invalid is an error either way; with signatureRequired false and no .sig
            // file, the message is kept but Errors stays clean.
            if (!result.Signature.Valid && (signatureRequired || rel.SignatureBytes != null)) result.Errors.Add("signature: " + result.Signature.Message);

            ReleaseManifest m = rel.Manifest;
            ValidationResult mv = ManifestValidator.Validate(m);
            result.Errors.AddRange(mv.Errors.Select(e => "manifest: " + e));
            result.Warnings.AddRange(mv.Warnings.Select(w => "manifest: " + w));
            // The manifest is re-encoded canonically and compared byte for byte with the file; a
            // difference is only a warning because verification used the raw bytes.
            if (!ManifestCodec.ToCanonicalBytes(m).SequenceEqual(rel.ManifestBytes))
                result.Warnings.Add("manifest.json is not in canonical form (hand-edited?); the signature still covers its exact bytes");
            if (!string.Equals(m.ReleaseId, rel.Id, StringComparison.Ordinal))
                result.Errors.Add("folder name '" + rel.Id + "' differs from releaseId '" + m.ReleaseId + "'");

            // The files, in parallel; the biggest first, so the long pole starts early.
            ConcurrentBag<string> errors = new ConcurrentBag<string>();
            // Names of every object, chunk index and chunk the manifest reaches; the byte value is
            // unused. It is read after the parallel pass to find leftover files.
            ConcurrentDictionary<string, byte> referenced = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
            int objects = 0; long decoded = 0, stored = 0;
            // Each (module, file) pair is flattened into one list sorted by logical size,
            // descending.
            List<(ManifestModule mod, ManifestFile f)> files = m.Modules.SelectMany(mod => mod.Files.Select(f => (mod, f))).OrderByDescending(x => x.f.Size).ToList();
            Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) }, x =>
            {
                string id = x.mod.Folder + "/" + x.f.Path;
                try
                {
                    if (!x.f.Chunked)
                    {
                        // The name is recorded before the check, so an object that fails its check
                        // is reported once as an error and not also warned about as unreferenced.
                        referenced.TryAdd(x.f.Object, 0);
                        long physical = CheckObject(rel, x.f.Object, x.f.Size, x.f.ObjectSize);
                        // Counters are shared across worker threads, hence Interlocked; decoded
                        // adds the logical file size, stored the bytes read from disk.
                        Interlocked.Increment(ref objects); Interlocked.Add(ref decoded, x.f.Size); Interlocked.Add(ref stored, physical);
                        return;
                    }
                    referenced.TryAdd(x.f.ChunkIndex, 0);
                    ChunkIndex ci = rel.ReadChunkIndex(x.f.ChunkIndex);
                    Interlocked.Increment(ref objects);
                    // A sha/size mismatch means the index belongs to another file, so its chunks
                    // are not read; the chunker and objectSize mismatches below are recorded but
                    // checking continues.
                    if (ci.Sha256 != x.f.Sha256 || ci.Size != x.f.Size) { errors.Add(id + ": chunk index describes another file (sha/size mismatch)"); return; }
                    if (ci.Chunker != ChunkIndex.ContractChunker) errors.Add(id + ": chunk index made with '" + ci.Chunker + "', contract is '" + ChunkIndex.ContractChunker + "'");
                    if (ci.DistinctObjectBytes != x.f.ObjectSize) errors.Add(id + ": objectSize " + x.f.ObjectSize + " differs from the distinct chunk bytes " + ci.DistinctObjectBytes);
                    // SHA-256 of the file; every chunk checked against its own name.
                    using (SHA256 sha = SHA256.Create())
                    {
                        foreach (ChunkRef c in ci.Chunks)
                        {
                            referenced.TryAdd(c.Object, 0);
                            // A missing chunk surfaces as FileNotFoundException, an IOException,
                            // and is caught below; any throw inside this loop ends the file's
                            // check at that chunk.
                            byte[] chunkBytes = File.ReadAllBytes(rel.ObjectPath(c.Object));
                            if (chunkBytes.Length != c.ObjectSize) throw new InvalidDataException("chunk " + c.Object + " is " + chunkBytes.Length + " bytes, index says " + c.ObjectSize);
                            byte[] plain = ObjectIO.Decode(chunkBytes, c.Ext, c.Size);
                            if (Sha256Util.Of(plain) != c.Sha256) throw new InvalidDataException("chunk " + c.Object + " content does not match its name");
                            // Decoded chunks feed one running hash in index order, so the final
                            // hash is that of the reassembled file without holding it whole in
                            // memory.
                            sha.TransformBlock(plain, 0, plain.Length, null, 0);
                            Interlocked.Increment(ref objects); Interlocked.Add(ref stored, chunkBytes.Length);
                        }
                        // An empty final block closes the hash so that sha.Hash becomes readable.
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        if (Sha256Util.Hex(sha.Hash) != x.f.Sha256) errors.Add(id + ": chunks reassemble to a different file");
                    }
                    Interlocked.Add(ref decoded, x.f.Size);
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is FormatException || ex is UnauthorizedAccessException)
                { errors.Add(id + ": " + ex.Message); }
            });
            // Bag order depends on thread scheduling, so errors are sorted ordinally to keep
            // reports stable between runs.
            result.Errors.AddRange(errors.OrderBy(e => e, StringComparer.Ordinal));
            // FilesChecked counts every listed file, including ones that produced errors.
            result.FilesChecked = files.Count; result.ObjectsChecked = objects; result.BytesDecoded = decoded; result.ObjectBytes = stored;

            string objDir = Path.Combine(rel.Path, "objects");
            // Matching is by leaf file name only, so a file in any subfolder counts as referenced
            // if its name appears anywhere in the set.
            if (Directory.Exists(objDir))
                foreach (string leftover in Directory.EnumerateFiles(objDir, "*", SearchOption.AllDirectories))
                    if (!referenced.ContainsKey(Path.GetFileName(leftover))) result.Warnings.Add("unreferenced object " + Path.GetFileName(leftover));

            result.Elapsed = sw.Elapsed;
            return result;
        }

        /// <summary>One stored object (whole file or chunk): present, of its manifest
        /// size, and content that matches its name. The physical size is returned for the
        /// I/O accounting: it is what actually crosses the disk, not the file's size.</summary>
        private static long CheckObject(ReleaseFolder rel, string objectName, long size, long objectSize)
        {
            string path = rel.ObjectPath(objectName);
            if (!File.Exists(path)) throw new FileNotFoundException("object " + objectName + " is missing");
            byte[] stored = File.ReadAllBytes(path);
            if (stored.Length != objectSize) throw new InvalidDataException("object " + objectName + " is " + stored.Length + " bytes, manifest says " + objectSize);
            // The object is decoded with the extension taken from its own name and the expected
            // logical size, and the SHA-256 of the result must equal the sha embedded in that
            // name.
            if (Sha256Util.Of(ObjectIO.Decode(stored, ObjectNames.Extension(objectName), size)) != ObjectNames.Sha(objectName)) throw new InvalidDataException("object " + objectName + " content does not match its name");
            return stored.Length;
        }
    }
}
