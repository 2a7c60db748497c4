/*
 * Builds a download plan by walking every file of every target module and taking the first source
 * that works: the installed copy, a local file with the same hash, a cached object, a direct
 * download, or a rebuild from chunks. Objects to fetch are collected once per name across all
 * modules, and bytes taken from local files or chunks are counted as reuse. Files recorded for an
 * installed module but missing from its target version are queued for deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveLin.Releases.Model;

namespace RalveLin.Releases.Install
{
    /// <summary>For each target file, decides how to get it: keep the file on disk, copy it
    /// from local content, take it from the cache, or download its object.</summary>
    public static class DownloadPlanner
    {
        public static DownloadPlan Compute(
            ReleaseManifest target,
            IReadOnlyDictionary<string, InstallCheck> installed,
            ReleaseManifest installedManifest,
            Func<string, Chunking.ChunkIndex> chunkIndexes,
            LocalContent local)
        {
            var plan = new DownloadPlan();
            var downloads = new Dictionary<string, PlannedDownload>(StringComparer.Ordinal);

            // Registers an object once by name; a later request for the same name, from any
            // module, is ignored and the first sizes are kept.
            void Need(string obj, long objectSize, long size, string kind)
            {
                if (downloads.ContainsKey(obj)) return;
                var d = new PlannedDownload { Object = obj, ObjectSize = objectSize, Size = size, Kind = kind };
                downloads[obj] = d;
                plan.Downloads.Add(d);
            }

            foreach (var module in target.Modules)
            {
                InstallCheck found = null;
                installed?.TryGetValue(module.Id, out found);
                // The lookup ignores case, so a file whose name differs only in case is found and
                // then refused by the ordinal path check below.
                var byPath = found?.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase)
                             ?? new Dictionary<string, InstalledFile>(StringComparer.OrdinalIgnoreCase);

                foreach (var want in module.Files)
                {
                    var p = new PlannedFile { ModuleFolder = module.Folder, Target = want };
                    plan.Files.Add(p);

                    var recordedSha = installedManifest?.FindModule(module.Id)?.FindFile(want.Path)?.Sha256;

                    // Uses the hash computed during verification when there is one, otherwise the
                    // hash the installed manifest recorded, which is what remains after a
                    // size-only check.
                    if (byPath.TryGetValue(want.Path, out var existing) && existing.State == InstalledFileState.Ok
                        && (existing.ActualSha256 != null ? existing.ActualSha256 == want.Sha256 : recordedSha == want.Sha256)
                        && string.Equals(existing.Path, want.Path, StringComparison.Ordinal))
                    {
                        p.Action = FileAction.Keep;
                        continue;
                    }

                    // Order matters: whole local files come before cached objects, which come
                    // before downloads, so nothing available locally is fetched.
                    if (local.TryGetFile(want.Sha256, out var src))
                    {
                        p.Action = FileAction.CopyLocal;
                        p.LocalSource = src;
                        plan.LocalReuseBytes += want.Size;
                        continue;
                    }
                    if (local.HasCachedObject(want.Sha256))
                    {
                        p.Action = FileAction.FromCache;
                        continue;
                    }

                    if (!want.Chunked)
                    {
                        p.Action = FileAction.Download;
                        Need(want.Object, want.ObjectSize, want.Size, "file");
                        continue;
                    }

                    // A null resolver and an unknown index both lead to NeedsIndex; the index is
                    // queued with size -1 and object size 0, and the file gets no chunk list in
                    // this plan.
                    var index = chunkIndexes?.Invoke(want.ChunkIndex);
                    if (index == null)
                    {
                        p.Action = FileAction.NeedsIndex;
                        Need(want.ChunkIndex, 0, -1, "index");
                        continue;
                    }
                    // An index for other content would rebuild wrong bytes, so a hash or size
                    // mismatch aborts the whole computation.
                    if (index.Sha256 != want.Sha256 || index.Size != want.Size)
                        throw new System.IO.InvalidDataException($"chunk index {want.ChunkIndex} does not describe {want.Path}");

                    p.Action = FileAction.Rebuild;
                    p.Chunks = new List<(Chunking.ChunkRef Chunk, LocalChunk Local)>();
                    // Keeps file order; each entry pairs a chunk with its local copy, or with null
                    // when it has to be downloaded.
                    foreach (var c in index.Chunks)
                    {
                        if (local.TryGetChunk(c.Sha256, out var lc))
                        {
                            p.Chunks.Add((c, lc));
                            plan.LocalReuseBytes += c.Size;
                        }
                        else
                        {
                            p.Chunks.Add((c, null));
                            Need(c.Object, c.ObjectSize, c.Size, "chunk");
                        }
                    }
                }

                var oldModule = installedManifest?.FindModule(module.Id);
                if (oldModule != null)
                {
                    // Paths are compared ignoring case, so a rename that only changes case does
                    // not delete the file.
                    var keep = new HashSet<string>(module.Files.Select(x => x.Path), StringComparer.OrdinalIgnoreCase);
                    foreach (var gone in oldModule.Files.Where(o => !keep.Contains(o.Path)))
                        plan.Deletes.Add((oldModule.Folder, gone.Path));
                }
            }
            return plan;
        }
    }
}
