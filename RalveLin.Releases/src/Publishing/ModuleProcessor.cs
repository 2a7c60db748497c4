using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalveLin.Releases.Chunking;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Model;
using RalveLin.Releases.Modules;
using RalveLin.Releases.Transport;

namespace RalveLin.Releases.Publishing
{
    /// <summary>
    /// Turns one module's source folder into its manifest entry and the objects that entry
    /// refers to.
    /// </summary>
    public static class ModuleProcessor
    {
        /// <summary>
        /// Processes one module's source folder. Each file is hashed as a whole, and files of
        /// 16 MiB and over are also cut into chunks in the same pass. Each distinct body is
        /// encoded and placed exactly once, whether it was seen in this file or in another one earlier.
        /// </summary>
        public static ProcessedModule Process(ModuleSource source, ObjectStore store, ProcessMode mode,
            int threads, IProgress<ProcessProgress> progress = null, CancellationToken cancel = default)
        {
            // Elapsed covers the whole call, from the SubModule.xml check through the parallel
            // pass and the final report.
            var watch = Stopwatch.StartNew();
            var result = new ProcessedModule();
            string folder = Path.GetFullPath(source.Folder);
            string subModule = Path.Combine(folder, "SubModule.xml");
            // Only a folder with SubModule.xml at its top is taken as a module; anything else
            // fails here before any scan or hashing.
            if (!File.Exists(subModule))
                throw new FileNotFoundException("No SubModule.xml in " + folder + " (is this a module folder?)", subModule);

            var info = SubModuleReader.ReadFile(subModule);
            result.Warnings.AddRange(info.Warnings.Select(w => "SubModule.xml: " + w));
            var scenes = SceneReader.ReadModule(folder, result.Warnings);
            var files = ModuleScanner.Scan(folder, source.Excludes, result.Warnings);

            var module = new ManifestModule
            {
                Id = info.Id, Name = info.Name, Version = info.Version,
                Folder = Path.GetFileName(folder.TrimEnd('\\', '/')),
                Role = source.Role, WorkshopItem = source.WorkshopItem,
                DependsOn = info.DependedModules.ToList(),
                Scenes = scenes
            };
            // The byte total comes from the scan, so the progress bar and BytesHashed use scanned
            // sizes; a file that then changes size fails in ProcessWhole or ProcessChunked.
            var total = files.Sum(f => f.Size);
            long done = 0;
            int filesDone = 0;
            // Entries are written by original index, so the manifest keeps scan order even though
            // files are processed largest-first.
            var entries = new ManifestFile[files.Count];
            // Keyed by digest with TryAdd, so a body met in several files or chunks is listed
            // once, with the first entry kept.
            var objects = new ConcurrentDictionary<string, ObjectRef>(StringComparer.Ordinal);
            var lastReport = Stopwatch.StartNew();
            var reportLock = new object();

            // Throttled to one report per 250 ms across all threads; force bypasses the throttle
            // so the final 100% state is always sent.
            void Report(string current, bool force)
            {
                if (progress == null) return;
                lock (reportLock)
                {
                    if (!force && lastReport.ElapsedMilliseconds < 250) return;
                    lastReport.Restart();
                    progress.Report(new ProcessProgress
                    {
                        Phase = module.Name, FilesDone = Volatile.Read(ref filesDone), FilesTotal = files.Count,
                        BytesDone = Interlocked.Read(ref done), BytesTotal = total, Current = current
                    });
                }
            }

            // Big files first: they dominate the critical path, and the parallel loop can
            // otherwise be left waiting on one file that started last.
            var order = Enumerable.Range(0, files.Count)
                .OrderByDescending(i => files[i].Size).ToList();
            // A threads value of zero or less still runs one worker.
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, threads),
                CancellationToken = cancel
            };
            // Cancellation stops new files from starting and surfaces as
            // OperationCanceledException; files already running finish their current work.
            Parallel.ForEach(order, options, i =>
            {
                var f = files[i];
                // At 16 MiB (16,777,216 bytes) and over, the file is chunked; a file of 16,777,215
                // bytes is stored whole.
                entries[i] = f.Size >= FastCdc.ChunkThreshold
                    ? ProcessChunked(f, store, mode, objects,
                        threads, n => { Interlocked.Add(ref done, n); Report(f.Path, false); })
                    : ProcessWhole(f, store, mode, objects, n => Interlocked.Add(ref done, n));
                Interlocked.Increment(ref filesDone);
                Report(f.Path, false);
            });
            // Forced so the last state is reported even if the previous report fell inside the 250
            // ms window.
            Report(null, true);

            module.Files = entries.ToList();
            result.Module = module;
            foreach (var kv in objects)
                result.Objects[kv.Key] = kv.Value;
            result.BytesHashed = total;
            result.Elapsed = watch.Elapsed;
            return result;
        }

        private static ManifestFile ProcessWhole(ScannedFile f, ObjectStore store, ProcessMode mode,
            ConcurrentDictionary<string, ObjectRef> objects, Action<long> onBytes)
        {
            // The whole file is held in memory, which is acceptable only because files here are
            // under 16 MiB.
            var data = File.ReadAllBytes(f.FullPath);
            // A size that differs from the scan means the file was edited mid-run; the manifest
            // would not match the source, so publishing stops.
            if (data.Length != f.Size)
                throw new IOException(f.Path + " changed size while publishing");
            string sha = Sha256Util.Of(data);
            onBytes(data.Length);
            // The digest is of the raw bytes, so identical files anywhere share one object
            // regardless of its encoding.
            var stored = Resolve(sha, new ArraySegment<byte>(data), store, mode);
            // Estimated is true only when PlanFast gave no extension, making ObjectSize the raw
            // size.
            objects.TryAdd(sha, new ObjectRef
            {
                Sha256 = sha, Ext = stored.Ext, ObjectSize = stored.ObjectSize,
                Estimated = stored.Ext == null, Kind = "file"
            });
            return new ManifestFile
            {
                Path = f.Path, Size = f.Size, Sha256 = sha,
                Object = stored.Ext == null ? null : ObjectNames.Make(sha, stored.Ext),
                ObjectSize = stored.ObjectSize,
                Exec = RelativePath.IsExecutable(f.Path)
            };
        }

        private static ManifestFile ProcessChunked(ScannedFile f, ObjectStore store, ProcessMode mode,
            ConcurrentDictionary<string, ObjectRef> objects, int parallel, Action<long> onBytes)
        {
            // Size is recorded up front; the chunk sizes must add up to it, which is checked after
            // the split.
            var index = new ChunkIndex { Size = f.Size };
            bool estimated = false;
            // Distinct bodies of one file are encoded and staged on this many threads, so the
            // work on a file is spread over several cores; pending chunks are held as one copy
            // each, bounded by the gate.
            var pending = new List<Task>();
            // The gate bounds both concurrently encoding tasks and the copies held in memory: at
            // most `parallel` copies wait or run at once.
            using (var gate = new SemaphoreSlim(Math.Max(1, parallel)))
            {
                try
                {
                    using (var whole = System.Security.Cryptography.SHA256.Create())
                    using (var stream = Sha256Util.OpenSequential(f.FullPath))
                    {
                        FastCdc.Contract.Split(stream,
                            (chunk, offset) =>
                            {
                                // One pass over the bytes handles both hashes, so the file is read
                                // only once.
                                whole.TransformBlock(chunk.Array, chunk.Offset, chunk.Count, null, 0);

                                // The chunk buffer is owned by the splitter, so anything that outlives
                                // this callback must use its own copy.
                                string sha = Sha256Util.Of(chunk);
                                var row = new ChunkRef { Sha256 = sha, Size = chunk.Count };
                                // Rows are appended in stream order and filled later by tasks, so the
                                // index order matches file offsets.
                                index.Chunks.Add(row);
                                onBytes(chunk.Count);

                                // A body already present in the store, or any body when only a fast
                                // plan is made, is filled in right away; nothing of it is copied.
                                // Other bodies are copied and handed to a task, so encoding of
                                // distinct bodies proceeds in parallel and reading overlaps with that work.
                                // PlanFast never encodes, so there is nothing to run in parallel and
                                // no copy is needed.
                                if (mode == ProcessMode.PlanFast || store.TryGetExisting(sha, out _))
                                {
                                    Fill(row, Resolve(sha, chunk, store, mode), objects, ref estimated);
                                }
                                else
                                {
                                    var copy = new byte[chunk.Count];
                                    Buffer.BlockCopy(chunk.Array, chunk.Offset, copy, 0, chunk.Count);
                                    // Blocks the reading thread until a slot frees, so reading pauses
                                    // rather than piling up copies.
                                    gate.Wait();
                                    pending.Add(Task.Run(() =>
                                    {
                                        try
                                        {
                                            // Resolve here never yields an estimate (PlanFast took the
                                            // other branch), so the flag is discarded.
                                            bool e = false;
                                            Fill(row, Resolve(sha, new ArraySegment<byte>(copy), store, mode), objects, ref e);
                                        }
                                        finally { gate.Release(); }
                                    }));
                                }
                            });
                        whole.TransformFinalBlock(new byte[0], 0, 0);
                        index.Sha256 = Sha256Util.Hex(whole.Hash);
                    }
                }
                catch
                {
                    // The chunk tasks still use the gate and the store: they finish before either goes,
                    // and the read error is the one reported.
                    try { Task.WaitAll(pending.ToArray()); } catch (AggregateException) { }
                    throw;
                }
                // All rows must be filled before the index is serialized or summed.
                Task.WaitAll(pending.ToArray());
            }
            // Chunk sizes must add up to the scanned size; a mismatch means the file changed
            // during reading.
            if (index.Chunks.Sum(c => c.Size) != f.Size)
                throw new IOException(f.Path + " changed size while publishing");

            string objectName = null;
            // With any estimated chunk the index would carry "?" extensions, so it is neither
            // stored nor named.
            if (!estimated)
            {
                // The index and every chunk are all transport-encoded objects in objects/.
                byte[] canonical = index.ToCanonicalBytes();
                string indexSha = Sha256Util.Of(canonical);
                var indexStored = Resolve(indexSha, new ArraySegment<byte>(canonical), store, mode);
                objects.TryAdd(indexSha, new ObjectRef
                {
                    Sha256 = indexSha, Ext = indexStored.Ext, ObjectSize = indexStored.ObjectSize, Kind = "index"
                });
                objectName = ObjectNames.Make(indexSha, indexStored.Ext);
            }

            return new ManifestFile
            {
                Path = f.Path, Size = f.Size, Sha256 = index.Sha256,
                Chunked = true, ChunkIndex = objectName,
                // The bytes one client downloads, with a chunk counted once per file.
                ObjectSize = index.DistinctObjectBytes,
                Exec = RelativePath.IsExecutable(f.Path)
            };
        }

        private static void Fill(ChunkRef row, StoredObject obj, ConcurrentDictionary<string, ObjectRef> objects, ref bool estimated)
        {
            // Once any chunk is an estimate, the whole file counts as estimated.
            estimated |= obj.Ext == null;
            // "?" marks an unknown extension in the index row; such an index is never stored.
            row.Ext = obj.Ext ?? "?";
            row.ObjectSize = obj.ObjectSize;
            objects.TryAdd(row.Sha256, new ObjectRef
            {
                Sha256 = row.Sha256, Ext = obj.Ext, ObjectSize = obj.ObjectSize,
                Estimated = obj.Ext == null, Kind = "chunk"
            });
        }

        private static StoredObject Resolve(string sha, ArraySegment<byte> data, ObjectStore store, ProcessMode mode)
        {
            StoredObject existing;
            if (store.TryGetExisting(sha, out existing))
                return mode == ProcessMode.Publish ? store.Place(sha, null) : existing;
            switch (mode)
            {
                case ProcessMode.PlanFast:
                    // Nothing is encoded here: the raw size stands in, and the extension is unknown.
                    return new StoredObject { Sha256 = sha, Ext = null, ObjectSize = data.Count };
                case ProcessMode.PlanExact:
                    var encoded = TransportCodecs.EncodeBest(data);
                    return new StoredObject { Sha256 = sha, Ext = encoded.Extension, ObjectSize = encoded.Bytes.Length };
                default:
                    // Place may skip the encoder when another caller already placed this digest.
                    return store.Place(sha, () => TransportCodecs.EncodeBest(data));
            }
        }

    }
}
