using System;
using System.Collections.Generic;
using System.IO;
using RalveLin.Releases.Chunking;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Model;
using RalveLin.Releases.Transport;

namespace RalveLin.Releases.Publishing
{
    /// <summary>
    /// A release folder on the share: release-&lt;id&gt;/manifest.json,
    /// manifest.json.sig, and the object store. Everything an updater or a
    /// verifier needs, with no database in between.
    /// </summary>
    public sealed class ReleaseFolder
    {
        public const string ManifestFile  = "manifest.json";
        public const string SignatureFile = "manifest.json.sig";
        public const string ChannelsFile  = "channels.json";

        /// <summary>
        /// How much memory we will spend on one object's plaintext when its
        /// size is not given by the caller (a chunk index). Checked before the
        /// decoder runs.
        /// </summary>
        public const long MaxIndexBytes = 64L * 1024 * 1024;

        ReleaseFolder(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
            // The id is the last path segment, so a trailing separator is trimmed first;
            // "C:\rel\20240101-000000-ab12cd34\" gives "20240101-000000-ab12cd34".
            Id = System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'));
        }

        public string Path { get; }
        public string Id { get; }
        public byte[] ManifestBytes { get; private set; }
        /// <summary>Null when the folder is not signed (a pending release).</summary>
        public byte[] SignatureBytes { get; private set; }
        public ReleaseManifest Manifest { get; private set; }

        public static ReleaseFolder Open(string path)
        {
            var f = new ReleaseFolder(path);
            string mp = System.IO.Path.Combine(f.Path, ManifestFile);
            if (!File.Exists(mp)) throw new FileNotFoundException("No manifest.json in " + f.Path, mp);
            f.ManifestBytes = File.ReadAllBytes(mp);
            string sp = System.IO.Path.Combine(f.Path, SignatureFile);
            // A missing signature file is not an error here; callers decide whether an unsigned
            // folder is acceptable.
            f.SignatureBytes = File.Exists(sp) ? File.ReadAllBytes(sp) : null;
            // The raw bytes are kept alongside the parsed manifest because signatures are checked
            // over the exact bytes, not a re-serialisation.
            f.Manifest = ManifestCodec.Parse(f.ManifestBytes);
            return f;
        }

        /// <summary>Full path to an object (or any file under objects/) inside the folder.</summary>
        public string ObjectPath(string objectName)
        {
            // Object names map to forward-slash relative paths; they are converted to the platform
            // separator before combining.
            return System.IO.Path.Combine(Path, ObjectNames.RelativePath(objectName).Replace('/', System.IO.Path.DirectorySeparatorChar));
        }

        public bool HasObject(string objectName)
        {
            return File.Exists(ObjectPath(objectName));
        }

        /// <summary>
        /// Decode an object to its plaintext and prove it. The expected size
        /// goes to the decoder; the SHA-256 check is against the object's own
        /// name, so it holds for every encoding.
        /// </summary>
        public byte[] ReadObject(string objectName, long expectedSize)
        {
            byte[] raw = File.ReadAllBytes(ObjectPath(objectName));
            byte[] plain = ObjectIO.Decode(raw, ObjectNames.Extension(objectName), expectedSize);
            string got = Sha256Util.Of(plain);
            // Ordinal comparison: the name's hex must match the computed hash exactly, including
            // case.
            if (!string.Equals(got, ObjectNames.Sha(objectName), StringComparison.Ordinal))
                throw new InvalidDataException("object " + objectName + " decodes to content with SHA-256 " + got);
            return plain;
        }

        public ChunkIndex ReadChunkIndex(string indexObject)
        {
            // A chunk index has no size in the manifest, so -1 makes the decoder take the size
            // from the object itself, capped by MaxIndexBytes.
            return ChunkIndex.Parse(ReadObject(indexObject, -1));
        }

        /// <summary>
        /// Every object this release needs: the files, the chunk indexes of
        /// chunked files, and their chunks, each with its on-disk extension and
        /// size. This is both the gc roots for stores and the download list for
        /// updaters.
        /// </summary>
        public Dictionary<string, ObjectRef> CollectObjects(ManifestModule only = null)
        {
            var map = new Dictionary<string, ObjectRef>(System.StringComparer.Ordinal);
            // With a module given, only that module's files are collected; otherwise every file in
            // the manifest.
            foreach (RalveLin.Releases.Model.ManifestFile f in (only == null ? Manifest.AllFiles : only.Files))
            {
                if (!f.Chunked)
                {
                    // Keyed by SHA-256, so a file shared by several modules or paths appears once;
                    // a later entry overwrites an earlier one.
                    map[f.Sha256] = new ObjectRef
                    {
                        Sha256 = f.Sha256, Ext = ObjectNames.Extension(f.Object),
                        ObjectSize = f.ObjectSize, Kind = "file"
                    };
                    continue;
                }
                string hex = ObjectNames.Sha(f.ChunkIndex);
                // The index's stored size is read from disk because the manifest records only its
                // name; this throws if the index object is absent.
                long isize = new FileInfo(ObjectPath(f.ChunkIndex)).Length;
                map[hex] = new ObjectRef
                {
                    Sha256 = hex, Ext = ObjectNames.Extension(f.ChunkIndex),
                    ObjectSize = isize, Kind = "index"
                };
                // Each chunked file's index is decoded and hash-checked here, so collecting
                // objects for a large release reads every index.
                foreach (ChunkRef c in ReadChunkIndex(f.ChunkIndex).Chunks)
                    map[c.Sha256] = new ObjectRef { Sha256 = c.Sha256, Ext = c.Ext, ObjectSize = c.ObjectSize, Kind = "chunk" };
            }
            return map;
        }
    }

    /// <summary>
    /// Decodes an object's bytes from its transport encoding to its plaintext.
    /// </summary>
    public static class ObjectIO
    {
        /// <summary>
        /// Return an object's plaintext. expectedSize &gt;= 0 is the manifest's
        /// word; tampering is caught by the object-name check after. A negative
        /// size is taken from the zstd frame header (or the raw length) and
        /// bounded by MaxIndexBytes before any decode.
        /// </summary>
        public static byte[] Decode(byte[] objectBytes, string ext, long expectedSize)
        {
            ITransportCodec codec = TransportCodecs.Get(ext);
            if (expectedSize < 0)
            {
                // For zstd the declared content size comes from the frame header, for other
                // encodings the stored length is the plaintext length.
                expectedSize = codec is ZstdCodec ? ZstdFrame.Inspect(objectBytes).ContentSize : objectBytes.Length;
                // The cap applies only when the caller gave no size; a size taken from the
                // manifest is trusted and the hash check catches tampering.
                if (expectedSize > ReleaseFolder.MaxIndexBytes)
                    throw new InvalidDataException("object declares " + expectedSize + " bytes, more than allowed here");
            }
            return codec.Decode(objectBytes, expectedSize);
        }
    }
}
