/*
 * Checks an installed module folder against a manifest module. Each listed file is inspected in
 * parallel, then the folder is scanned for files the manifest does not list. Each file ends in one
 * state: missing, wrong size, wrong hash, unreadable, or Ok. Hashing happens only in Full mode and
 * only after the size matches. Results are stored by manifest position, so their order does not
 * depend on thread scheduling, and the hashed byte count is summed atomically across workers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Model;

namespace RalveLin.Releases.Install
{
    /// <summary>
    /// Missing and SizeDiffers are decided without reading file contents; HashDiffers arises only
    /// in Full mode.
    /// </summary>
    public enum InstalledFileState
    {
        Ok,
        Missing,
        SizeDiffers,
        HashDiffers,
        Unreadable
    }

    public sealed class InstalledFile
    {
        public string Path { get; set; }
        public string FullPath { get; set; }
        public ManifestFile Expected { get; set; }
        public InstalledFileState State { get; set; }
        public long ActualSize { get; set; }
        public string ActualSha256 { get; set; }
        public string Error { get; set; }
    }

    public sealed class InstallCheck
    {
        public string ModuleId { get; set; }
        public string ModuleFolder { get; set; }
        public List<InstalledFile> Files { get; } = new List<InstalledFile>();
        public List<string> Extra { get; } = new List<string>();
        /// <summary>
        /// True when every file is Ok, including when the module lists no files.
        /// </summary>
        public bool Ok
        {
            get
            {
                foreach (var f in Files) if (f.State != InstalledFileState.Ok) return false;
                return true;
            }
        }
        public IEnumerable<InstalledFile> Problems
        {
            get
            {
                foreach (var f in Files) if (f.State != InstalledFileState.Ok) yield return f;
            }
        }
        /// <summary>
        /// Total bytes hashed during this check; zero in SizeOnly mode.
        /// </summary>
        public long BytesHashed { get; set; }
    }

    public enum InstallCheckMode
    {
        /// <summary>Every file is hashed — the only mode that can detect silent corruption.</summary>
        Full,

        /// <summary>Size only — cheap, but blind to changes that keep the size.</summary>
        SizeOnly
    }

    /// <summary>
    /// Checks an installed module against its recorded manifest: every file must exist, be
    /// the recorded size and hash. Missing, modified and corrupted files are reported
    /// individually, and files the manifest does not list are reported as extra.
    /// </summary>
    public static class InstalledModuleVerifier
    {
        public static InstallCheck Verify(
            string moduleFolder,
            ManifestModule module,
            InstallCheckMode mode = InstallCheckMode.Full,
            int threads = 4,
            IProgress<long> bytesProgress = null,
            CancellationToken cancel = default,
            StringComparer pathComparer = null)
        {
            // ModuleFolder is stored as a full path, while the checks below use the folder string
            // as passed in.
            var result = new InstallCheck
            {
                ModuleId = module.Id,
                ModuleFolder = Path.GetFullPath(moduleFolder)
            };

            var files = module.Files;
            var results = new InstalledFile[files.Count];
            long hashed = 0;
            // A thread count below one is raised to one; cancellation makes Parallel.For throw,
            // and no partial result is returned.
            Parallel.For(0, files.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads), CancellationToken = cancel }, i =>
            {
                var expected = files[i];
                var f = new InstalledFile { Path = expected.Path, Expected = expected };
                try
                {
                    f.FullPath = RelativePath.ToFileSystem(moduleFolder, expected.Path);
                    var info = new FileInfo(f.FullPath);
                    if (!info.Exists)
                    {
                        f.State = InstalledFileState.Missing;
                    }
                    else
                    {
                        f.ActualSize = info.Length;
                        // A size mismatch skips hashing, so ActualSha256 stays null for such
                        // files.
                        if (info.Length != expected.Size)
                        {
                            f.State = InstalledFileState.SizeDiffers;
                        }
                        else if (mode == InstallCheckMode.Full)
                        {
                            // The callback runs on worker threads, so the total is added with
                            // Interlocked and bytesProgress must accept concurrent per-block
                            // reports.
                            f.ActualSha256 = Sha256Util.OfFile(f.FullPath, n =>
                            {
                                Interlocked.Add(ref hashed, n);
                                bytesProgress?.Report(n);
                            });
                            f.State = f.ActualSha256 == expected.Sha256 ? InstalledFileState.Ok : InstalledFileState.HashDiffers;
                        }
                        else
                        {
                            // A matching size counts as Ok without reading the contents;
                            // ActualSha256 stays null, and DownloadPlanner then falls back to the
                            // recorded hash.
                            f.State = InstalledFileState.Ok;
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
                {
                    // Only IO, access and invalid-data errors become Unreadable; any other
                    // exception propagates out of Parallel.For and ends the whole check.
                    f.State = InstalledFileState.Unreadable;
                    f.Error = ex.Message;
                }
                results[i] = f;
            });
            result.Files.AddRange(results);
            result.BytesHashed = hashed;

            if (Directory.Exists(moduleFolder))
            {
                // Uses the given comparer or the OS default, so with a case-insensitive comparer a
                // file that differs only in case is not reported as extra.
                var recorded = new HashSet<string>(files.Count, pathComparer ?? OsPath.Comparer);
                foreach (var f in files) recorded.Add(f.Path);
                foreach (var path in Directory.EnumerateFiles(moduleFolder, "*", SearchOption.AllDirectories))
                {
                    var rel = RelativePath.FromFileSystem(moduleFolder, path);
                    if (!recorded.Contains(rel)) result.Extra.Add(rel);
                }
                // Sorted ordinally so the report is stable whatever order enumeration returns.
                result.Extra.Sort(StringComparer.Ordinal);
            }
            return result;
        }

    }
}
