using System;
using System.Collections.Generic;
using System.Linq;
using RalveLin.Releases.Chunking;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Model;

namespace RalveLin.Releases.Install
{
    /// <summary>What <see cref="DownloadPlanner.Compute"/> decided: one entry per target file, the objects to fetch and the files to delete.</summary>
    public sealed class DownloadPlan
    {
        public List<PlannedFile> Files { get; } = new List<PlannedFile>();
        public List<PlannedDownload> Downloads { get; } = new List<PlannedDownload>();
        /// <summary>(module folder, module-relative path) of files the installed release had and the target drops.</summary>
        public List<(string folder, string path)> Deletes { get; } = new List<(string folder, string path)>();
        /// <summary>Plaintext bytes taken from local files instead of the network.</summary>
        public long LocalReuseBytes { get; set; }
        /// <summary>A chunked file's index was not available, so the plan is incomplete.</summary>
        public bool NeedsIndexes => Files.Any(f => f.Action == FileAction.NeedsIndex);
    }

    public sealed class PlannedFile
    {
        public string ModuleFolder { get; set; }
        public ManifestFile Target { get; set; }
        public FileAction Action { get; set; }
        /// <summary>CopyLocal: full path of a local file with the target's sha256.</summary>
        public string LocalSource { get; set; }
        /// <summary>Rebuild: the file's chunks in order, each with a local source or null when it is downloaded.</summary>
        public List<(ChunkRef Chunk, LocalChunk Local)> Chunks { get; set; }
    }

    public sealed class PlannedDownload
    {
        public string Object { get; set; }
        /// <summary>0 when not known in advance.</summary>
        public long ObjectSize { get; set; }
        /// <summary>Plaintext size; -1 for an index of unknown length.</summary>
        public long Size { get; set; }
        /// <summary>"file", "chunk" or "index".</summary>
        public string Kind { get; set; }
    }

    /// <summary>Bytes of a chunk found inside a local file.</summary>
    public sealed class LocalChunk
    {
        public string FullPath { get; set; }
        public long Offset { get; set; }
        public long Size { get; set; }
    }

    /// <summary>Content already on this machine, by sha256: whole files and chunks inside files.</summary>
    public sealed class LocalContent
    {
        // The first source registered for a hash is kept, so installed module files win over later finds.
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, LocalChunk> _chunks = new Dictionary<string, LocalChunk>(StringComparer.Ordinal);

        /// <summary>Every checked file whose hash was computed, under its actual hash.</summary>
        public void AddInstalled(InstallCheck check)
        {
            foreach (var f in check.Files.Where(f => f.ActualSha256 != null)) AddFile(f.ActualSha256, f.FullPath);
        }

        public void AddFile(string sha256, string fullPath)
        {
            if (!_files.ContainsKey(sha256)) _files[sha256] = fullPath;
        }

        /// <summary>Each chunk of an index that describes this file's bytes, at its cumulative offset.</summary>
        public void AddChunks(string fullPath, ChunkIndex index)
        {
            long offset = 0;
            foreach (var c in index.Chunks)
            {
                AddChunk(c.Sha256, fullPath, offset, c.Size);
                offset += c.Size;
            }
        }

        /// <summary>Cuts the file with the contract chunker and registers every chunk; throws IOException when unreadable.</summary>
        public void AddChunksByScanning(string fullPath)
        {
            using (var stream = Sha256Util.OpenSequential(fullPath))
                FastCdc.Contract.Split(stream, (segment, offset) => AddChunk(Sha256Util.Of(segment), fullPath, offset, segment.Count));
        }

        private void AddChunk(string sha256, string fullPath, long offset, long size)
        {
            if (!_chunks.ContainsKey(sha256)) _chunks[sha256] = new LocalChunk { FullPath = fullPath, Offset = offset, Size = size };
        }

        public bool TryGetFile(string sha256, out string fullPath) => _files.TryGetValue(sha256, out fullPath);

        /// <summary>No caller registers cached objects, so the cache is never chosen over a download.</summary>
        public bool HasCachedObject(string sha256) => false;

        public bool TryGetChunk(string sha256, out LocalChunk chunk) => _chunks.TryGetValue(sha256, out chunk);
    }
}
