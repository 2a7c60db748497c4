using System;
using System.Collections.Generic;
using System.Linq;
using RalveLin.Releases.Install;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.Game;

namespace Ralvelin.Updater.Core.Planning
{
    public sealed class PlanAction
    {
        public FileActionKind Kind { get; set; }
        public string RelPath { get; set; }
        public long Size { get; set; }
        public long OldSize { get; set; }
        public ManifestFile Entry { get; set; }
        public FileAction Source { get; set; }
        /// <summary>Already-installed version in a LocalCache release (copy instead of re-download). Null otherwise.</summary>
        public string LocalSource { get; set; }
        /// <summary>Set when the file comes from a workshop folder rather than the cache/rebuild.</summary>
        public bool FromWorkshop { get; set; }
        public List<(RalveLin.Releases.Chunking.ChunkRef Chunk, LocalChunk Local)> Chunks { get; set; }

        public override string ToString() => Kind + " " + RelPath;
    }

    public sealed class ModulePlan
    {
        public ManifestModule Module { get; set; }
        /// <summary>
        /// Empty for _root-at-game-root, not null.
        /// </summary>
        public string TargetFolder { get; set; }      // full path ("" for _root-at-game-root)
        public bool IsNewFolder { get; set; }
        public string LocalId { get; set; }
        public List<PlanAction> Actions { get; } = new List<PlanAction>();
        public List<string> Extra { get; } = new List<string>();   // never touched in this mode
        public int UnchangedFiles { get; set; }
        public long UnchangedBytes { get; set; }

        public bool HasChanges => Actions.Count > 0;
        public int Count(FileActionKind k) => Actions.Count(a => a.Kind == k);
    }

    public sealed class DownloadItem
    {
        public string ObjectName { get; set; }
        public long ObjectSize { get; set; }
        /// <summary>
        /// -1 is the value until a size is set.
        /// </summary>
        public long Size { get; set; } = -1;
        public bool IsCore { get; set; }
        public long AlreadyHave { get; set; }       // partial already on disk
    }

    public sealed class PlanIssue
    {
        public PlanIssue(IssueSeverity severity, string text) { Severity = severity; Text = text; }
        public IssueSeverity Severity { get; }
        public string Text { get; }
        /// <summary>Wrap-up actions: a clickable link (site URL or local folder) shown next to the text in the launcher.</summary>
        public string LinkUrl { get; set; }
        public string LinkText { get; set; }
        public override string ToString() => Severity + ": " + Text;
    }

    public sealed class InstallPlan
    {
        public ReleaseManifest Manifest { get; set; }
        public byte[] ManifestBytes { get; set; }          // exact bytes that were signature-checked
        public string SignatureStatus { get; set; }
        public GameTarget Game { get; set; }
        public List<ModulePlan> Modules { get; } = new List<ModulePlan>();
        public List<DownloadItem> Downloads { get; } = new List<DownloadItem>();
        public List<PlanIssue> Issues { get; } = new List<PlanIssue>();
        public string BackupPath { get; set; }
        public List<string> ChunkIndexObjects { get; } = new List<string>();  // chunk index objects the plan relies on
        public string InstalledReleaseId { get; set; }

        /// <summary>Length and last write time of source files as seen while planning.</summary>
        public Dictionary<string, SourceStamp> SourceStamps { get; }
            = new Dictionary<string, SourceStamp>(OsPath.Comparer);

        /// <summary>
        /// Remaining bytes only; partial downloads already on disk are subtracted.
        /// </summary>
        public long DownloadBytes => Downloads.Sum(d => d.ObjectSize - d.AlreadyHave);
        public long DownloadTotalBytes => Downloads.Sum(d => d.ObjectSize);
        /// <summary>
        /// Removes stage nothing; Adds and replacements stage their new size.
        /// </summary>
        public long StagingBytes => Modules.SelectMany(m => m.Actions).Where(a => a.Kind != FileActionKind.Remove).Sum(a => a.Size);
        /// <summary>
        /// Adds have nothing to back up; every other kind backs up its old size.
        /// </summary>
        public long BackupBytes => Modules.SelectMany(m => m.Actions).Where(a => a.Kind != FileActionKind.Add).Sum(a => a.OldSize);
        public bool HasChanges => Modules.Any(m => m.HasChanges);
        /// <summary>
        /// A single Blocker issue blocks the whole plan.
        /// </summary>
        public bool IsBlocked => Issues.Any(i => i.Severity == IssueSeverity.Blocker);
        public long ReusedLocalBytes { get; set; }
        public int ReusedLocalChunks { get; set; }
        public long WorkshopReusedBytes { get; set; }
        public int WorkshopCopiedFiles { get; set; }
        public bool NeedsCoreSlot => Downloads.Any(d => d.IsCore);
    }

    /// <summary>
    /// A source file's length and last write time (UTC) as observed at inspection time; later checks
    /// compare these fields.
    /// </summary>
    public struct SourceStamp
    {
        public SourceStamp(long length, DateTime lastWriteUtc)
        {
            Length = length;
            LastWriteUtc = lastWriteUtc;
        }

        public long Length { get; }
        public DateTime LastWriteUtc { get; }
    }
}
