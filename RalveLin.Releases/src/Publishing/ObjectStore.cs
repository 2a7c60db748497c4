using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using RalveLin.Releases.Model;
using RalveLin.Releases.Transport;

namespace RalveLin.Releases.Publishing
{
    /// <summary>One body's placed form. Ext is null when the size is only an estimate.</summary>
    public sealed class StoredObject
    {
        public string Sha256 { get; set; }
        public string Ext { get; set; }
        public long ObjectSize { get; set; }
        public string ExistingPath { get; set; }
        public string Name => ObjectNames.Make(Sha256, Ext);
    }

    /// <summary>
    /// Bodies addressed by uncompressed digest, and each body encoded at most once per run.
    /// A body already present in the store is kept untouched, under whatever encoding it has.
    /// </summary>
    public sealed class ObjectStore
    {
        private readonly ConcurrentDictionary<string, StoredObject> existing = new ConcurrentDictionary<string, StoredObject>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, Lazy<StoredObject>> placed = new ConcurrentDictionary<string, Lazy<StoredObject>>(StringComparer.Ordinal);
        /// <summary>
        /// Linked bytes also count copied objects, since both give the release a reused body.
        /// </summary>
        private long writtenObjects, writtenBytes;   // encoded and written in this run
        private long linkedObjects, linkedBytes;     // already in the store, hard-linked in place
        private long copiedObjects;

        /// <param name="releasesRoot">The shared store: bodies of earlier releases are reused from here.</param>
        /// <param name="stagingDir">The release being written. Null in planning modes.</param>
        public ObjectStore(string releasesRoot, string stagingDir)
        {
            ReleasesRoot = releasesRoot;
            StagingDir = stagingDir;
            // The shared store is the union of the objects/ subtrees of this folder's
            // releases; what is already there is not encoded again.
            if (Directory.Exists(releasesRoot))
                foreach (string releaseDir in Directory.GetDirectories(releasesRoot))
                {
                    // Dot folders are skipped, e.g. in-progress or hidden releases.
                    if (Path.GetFileName(releaseDir).StartsWith(".", StringComparison.Ordinal)) continue;
                    string objs = Path.Combine(releaseDir, "objects");
                    if (!Directory.Exists(objs)) continue;
                    foreach (string entry in Directory.EnumerateFiles(objs, "*.*", SearchOption.AllDirectories))
                    {
                        string file = Path.GetFileName(entry);
                        string sha = ObjectNames.Sha(file);
                        string ext = ObjectNames.Extension(file);
                        // Only complete objects with a 64-character digest and a known codec
                        // count; .partial leftovers from an interrupted write are ignored.
                        if (sha.Length != 64 || TransportCodecs.Find(ext) == null
                            || file.EndsWith(".partial", StringComparison.Ordinal)) continue;
                        // When several releases hold the same digest, the first one enumerated
                        // wins.
                        existing.TryAdd(sha, new StoredObject
                            { Sha256 = sha, Ext = ext, ObjectSize = new FileInfo(entry).Length, ExistingPath = entry });
                    }
                }
        }

        public string ReleasesRoot { get; }
        public string StagingDir { get; }

        public int ExistingCount => existing.Count;
        public long WrittenObjects => Interlocked.Read(ref writtenObjects);
        public long WrittenBytes => Interlocked.Read(ref writtenBytes);
        public long LinkedObjects => Interlocked.Read(ref linkedObjects);
        public long LinkedBytes => Interlocked.Read(ref linkedBytes);
        public long CopiedObjects => Interlocked.Read(ref copiedObjects);

        public bool TryGetExisting(string sha, out StoredObject obj) => existing.TryGetValue(sha, out obj);

        /// <summary>
        /// Stores a body under its digest. First caller encodes it; later callers wait on the
        /// same result. Bodies already in the store are reused and linked into this
        /// release's own folder, so a release folder is self-contained.
        /// </summary>
        public StoredObject Place(string sha, Func<EncodedObject> encode)
        {
            // ExecutionAndPublication makes the encoder run once per digest even under concurrent
            // calls; an exception is cached and rethrown to every later caller.
            var lazy = placed.GetOrAdd(sha, _ => new Lazy<StoredObject>(() => PlaceCore(sha, encode),
                LazyThreadSafetyMode.ExecutionAndPublication));
            return lazy.Value;
        }

        public IEnumerable<StoredObject> Placed { get { foreach (var kv in placed) yield return kv.Value.Value; } }

        private StoredObject PlaceCore(string sha, Func<EncodedObject> encode)
        {
            StoredObject present;
            if (existing.TryGetValue(sha, out present))
            {
                if (StagingDir != null)
                {
                    // Object files are immutable and keyed by digest, so a hard link is exact.
                    // Copy instead when linking is unavailable.
                    string target = TargetPath(present.Name);
                    // The target may already exist from an earlier placement into this staging
                    // folder; it is then neither linked nor counted.
                    if (!File.Exists(target))
                    {
                        if (HardLink.TryCreate(target, present.ExistingPath)) Interlocked.Increment(ref linkedObjects);
                        else { File.Copy(present.ExistingPath, target); Interlocked.Increment(ref copiedObjects); }
                        Interlocked.Add(ref linkedBytes, present.ObjectSize);
                    }
                }
                return present;
            }
            var encoded = encode();
            var stored = new StoredObject { Sha256 = sha, Ext = encoded.Extension, ObjectSize = encoded.Bytes.Length };
            if (StagingDir != null)
            {
                string target = TargetPath(stored.Name);
                // Writing to .partial then renaming means a crash never leaves a truncated file
                // under the final name, and the store scan skips .partial.
                string partial = target + ".partial";
                File.WriteAllBytes(partial, encoded.Bytes);
                File.Move(partial, target);   // atomic rename on the same volume
                Interlocked.Increment(ref writtenObjects);
                Interlocked.Add(ref writtenBytes, stored.ObjectSize);
            }
            return stored;
        }

        private string TargetPath(string objectName)
        {
            // Object names map to nested relative paths; '/' is turned into the local separator.
            string relative = ObjectNames.RelativePath(objectName).Replace('/', Path.DirectorySeparatorChar);
            string path = Path.Combine(StagingDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }
    }

    /// <summary>
    /// Hard links on the same volume. A hard link costs no extra disk space; object files are
    /// never edited in place, so sharing them between releases is safe.
    /// </summary>
    public static class HardLink
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateHardLinkW")]
        private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        /// <summary>False when the link cannot be made, typically across volumes (ERROR_NOT_SAME_DEVICE).</summary>
        public static bool TryCreate(string newPath, string existingPath)
        {
            // Reports false on anything but Windows NT rather than calling into kernel32.
            try { return Environment.OSVersion.Platform == PlatformID.Win32NT && CreateHardLinkW(newPath, existingPath, IntPtr.Zero); }
            catch (EntryPointNotFoundException) { return false; }
            catch (DllNotFoundException) { return false; }          // not Windows
        }
    }
}
