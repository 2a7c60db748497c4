/*
 * Caches SHA-256 hex digests of files under a key made of full path, length and last-write ticks,
 * so a file whose size and timestamp are unchanged is not read again, and also maps each file
 * digest to a chunk index object name. The constructor loads both maps from the JSON file once.
 * Save writes them back through a temporary file. After construction every map access goes through
 * _gate. File metadata and reads go through IFileSystem, while loading and saving use File
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.IO;
using Ralvelin.Updater.Core.Json;
using Ralvelin.Updater.Core.Objects;

namespace Ralvelin.Updater.Core.Planning
{
    /// <summary>
    /// Thread-safe hash cache (path+size+mtime -> sha256), persisted to a JSON file together with
    /// the known chunk index object of each file hash.
    /// </summary>
    public sealed class HashCache
    {
        /// <summary>
        /// JSON cache path; null turns both Load and Save into no-ops.
        /// </summary>
        readonly string _file;
        readonly IFileSystem _fs;
        /// <summary>
        /// Keys have the form "fullpath|size|ticks", matched with OsPath.Comparer.
        /// </summary>
        readonly Dictionary<string, string> _hashes = new Dictionary<string, string>(OsPath.Comparer);
        /// <summary>
        /// File digest to chunk index object name, compared ordinally.
        /// </summary>
        readonly Dictionary<string, string> _indexes = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly object _gate = new object();

        public HashCache(string file, IFileSystem fs)
        {
            _file = file;
            _fs = fs;
            Load();
        }

        void Load()
        {
            // Any read or parse failure empties both maps instead of keeping a partial load, so
            // the cache simply starts cold.
            try
            {
                if (_file == null || !File.Exists(_file)) return;
                var o = Json.Json.ParseObject(File.ReadAllText(_file, System.Text.Encoding.UTF8));
                var h = o.Obj("hashes");
                if (h != null) foreach (var kv in h) _hashes[kv.Key] = Convert.ToString(kv.Value);
                var i = o.Obj("chunkIndexes");
                if (i != null) foreach (var kv in i) _indexes[kv.Key] = Convert.ToString(kv.Value);
            }
            catch (Exception) { _hashes.Clear(); _indexes.Clear(); }
        }

        public void Save()
        {
            if (_file == null) return;
            JsonObject json;
            // Only the snapshot is taken under the lock, so disk writes never block concurrent
            // Hash calls.
            lock (_gate)
            {
                var h = new JsonObject();
                foreach (var kv in _hashes) h[kv.Key] = kv.Value;
                var i = new JsonObject();
                foreach (var kv in _indexes) i[kv.Key] = kv.Value;
                json = new JsonObject { ["hashes"] = h, ["chunkIndexes"] = i };
            }
            // IO and access errors are swallowed; the in-memory maps stay intact and a later Save
            // can retry.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                // Writing a .tmp first means a failed write leaves the previous file untouched. A
                // crash between Delete and Move leaves no file, which Load treats as an empty
                // cache.
                File.WriteAllText(_file + ".tmp", Json.Json.Write(json), new System.Text.UTF8Encoding(false));
                if (File.Exists(_file)) File.Delete(_file);
                File.Move(_file + ".tmp", _file);
            }
            catch (IOException) { /* best effort */ }
            catch (UnauthorizedAccessException) { /* best effort */ }
        }

        /// <summary>
        /// For example, size 1024 gives "&lt;full path&gt;|1024|&lt;ticks&gt;". Invariant culture
        /// keeps the digits identical across machines.
        /// </summary>
        string Key(string path, long size, DateTime mtime)
            => Path.GetFullPath(path) + "|" + size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + mtime.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// force skips the lookup but still records the fresh digest.
        /// </summary>
        public string Hash(string path, bool force, CancellationToken ct, Action<long> progress = null)
        {
            long size = _fs.GetFileLength(path);
            var mtime = _fs.GetLastWriteTimeUtc(path);
            string key = Key(path, size, mtime);
            if (!force)
            {
                lock (_gate)
                {
                    if (_hashes.TryGetValue(key, out var cachedHash))
                    {
                        // Cache hit: the bytes are not touched again, but the work bar must still move.
                        if (progress != null) progress(size);
                        // A hit reports the whole size at once so callers' byte totals match a
                        // real read.
                        return cachedHash;
                    }
                }
            }
            string sha;
            using (var s = _fs.OpenRead(path))
            {
                sha = ObjectCodec.Sha256Hex(s, ct, progress);
            }
            lock (_gate)
            {
                // Drop any other known hash for this path (file was modified) BEFORE recording the new one.
                string prefix = Path.GetFullPath(path) + "|";
                // Removes entries for the same path with any other size or mtime, keeping one
                // entry per path. The trailing "|" stops "a.dat" from matching "a.dat2". ToList is
                // needed because removing while enumerating the dictionary throws.
                foreach (var k in _hashes.Keys.Where(k => k.StartsWith(prefix, OsPath.Comparison)).ToList()) _hashes.Remove(k);
                _hashes[key] = sha;
            }
            return sha;
        }

        /// <summary>
        /// Seed the cache with a known hash if the path still exists.
        /// </summary>
        public void Remember(string path, string sha)
        {
            if (!_fs.FileExists(path)) return;
            // The digest is bound to the current size and mtime without checking content. Unlike
            // Hash, older entries for the path are not pruned.
            string key = Key(path, _fs.GetFileLength(path), _fs.GetLastWriteTimeUtc(path));
            lock (_gate) _hashes[key] = sha;
        }

        public void RememberChunkIndex(string fileSha, string indexObject)
        {
            // A later call for the same digest replaces the earlier index.
            lock (_gate) _indexes[fileSha] = indexObject;
        }

        public string ChunkIndexFor(string fileSha)
        {
            // Returns null when the digest has no known index.
            lock (_gate) return _indexes.TryGetValue(fileSha, out var v) ? v : null;
        }

        public IReadOnlyCollection<string> KnownIndexObjects
        {
            // Returns a copy, so callers can enumerate without holding the lock. Values can repeat
            // if several digests share one index object.
            get { lock (_gate) return _indexes.Values.ToList(); }
        }
    }
}
