/*
 * Records a module's file swap as journal.json inside a staging folder in that module. The journal
 * holds the swap state, release id, backup directory and the ordered add, replace and remove
 * operations. Staged new files, saved old files and targets are all derived from the module folder
 * plus a relative path. Save publishes the journal by writing a temporary file and replacing or
 * moving it into place. Load rebuilds the journal and rejects any unsafe path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.IO;
using Ralvelin.Updater.Core.Json;
using Ralvelin.Updater.Core.Planning;

namespace Ralvelin.Updater.Core.Install {
    public sealed class SwapJournal {
        /// <summary>
        /// New journals start as Swapping. Load keeps whatever state string the file holds, without
        /// checking it against these two values.
        /// </summary>
        public const string Swapping = "swapping", Committed = "committed";
        /// <summary>
        /// Operations are kept in the order they were added, each with a relative path inside the
        /// module.
        /// </summary>
        public List<(FileActionKind kind, string path)> Ops { get; } = new List<(FileActionKind, string)>();
        public string State { get; set; } = Swapping; public string? ModuleFolder { get; set; }
        public string? ReleaseId { get; set; }
        public string? BackupDir { get; set; }
        public static string StagingDir(string moduleFolder) => Path.Combine(moduleFolder, ".ralvelin-staging");
        public static string JournalFile(string moduleFolder) => Path.Combine(StagingDir(moduleFolder), "journal.json");
        /// <summary>
        /// The three path helpers and Save need ModuleFolder to be set first; with it null,
        /// Path.Combine throws.
        /// </summary>
        public string NewPath(string rel) => InstallPlanner.ToLocal(Path.Combine(StagingDir(ModuleFolder!), "new"), rel);
        public string OldPath(string rel) => InstallPlanner.ToLocal(Path.Combine(StagingDir(ModuleFolder!), "old"), rel);
        public string TargetPath(string rel) => InstallPlanner.ToLocal(ModuleFolder!, rel);
        public void Save(IFileSystem fs) {
            // Kinds are stored as enum names so that Load can parse them back with Enum.Parse.
            var ops = Ops.Select(o => (object)new JsonObject { ["kind"] = o.kind.ToString(), ["path"] = o.path }).ToList();
            var txt = Json.Json.Write(new JsonObject { ["state"] = State, ["releaseId"] = ReleaseId, ["backupDir"] = BackupDir, ["ops"] = ops }, pretty: true, forSigning: false);
            var file = JournalFile(ModuleFolder!); fs.CreateDirectory(Path.GetDirectoryName(file)!);
            // Durable publish: a kill between write and move must leave the previous
            // journal (or none), never a half-written one — recovery keys off it.
            var tmp = file + ".tmp"; var bytes = new UTF8Encoding(false).GetBytes(txt);
            // Only a FileStream is flushed through to disk; other stream types get just the write.
            using (var w = fs.OpenWrite(tmp, append: false)) { w.Write(bytes, 0, bytes.Length); if (w is FileStream fsh) fsh.Flush(true); }
            // The new journal replaces the old one in one step, so a crash leaves one of the two,
            // never no journal; File.Replace needs the target to exist, hence the move on the first save.
            if (fs.FileExists(file)) fs.ReplaceFile(tmp, file);
            else fs.MoveFile(tmp, file);
        }
        /// <summary>
        /// Returns null when no journal exists. ModuleFolder comes from the argument, not from the
        /// file.
        /// </summary>
        public static SwapJournal? Load(IFileSystem fs, string moduleFolder) {
            var file = JournalFile(moduleFolder); if (!fs.FileExists(file)) return null;
            JsonObject o; using (var s = fs.OpenRead(file)) using (var r = new StreamReader(s, Encoding.UTF8)) o = Json.Json.ParseObject(r.ReadToEnd());
            var j = new SwapJournal { ModuleFolder = moduleFolder, State = o.Str("state"), ReleaseId = o.Str("releaseId"), BackupDir = o.Str("backupDir") };
            // One unsafe path fails the whole load with InvalidDataException instead of being
            // skipped; an unknown kind name makes Enum.Parse throw.
            foreach (var op in o.Objs("ops")) { var path = op.Str("path"); if (!RelativePath.IsSafe(path, out _)) throw new InvalidDataException("Unsafe path in swap journal: " + path); j.Ops.Add(((FileActionKind)Enum.Parse(typeof(FileActionKind), op.Str("kind")), path)); }
            return j;
        }
    }
}
