using System;
using System.IO;
using Ralvelin.Updater.Core.Json;
using Ralvelin.Updater.Core.Model;

namespace Ralvelin.Updater.Core.SelfUpdate
{
    /// <summary>The probation note of a self-replaced updater: commit the new version (clear the note) or
    /// roll back exactly one step (put the kept previous copy back). It is kept in
    /// <see cref="UpdaterPaths.AppDir"/>.</summary>
    public sealed class SelfUpdateProbation
    {
        /// <summary>
        /// After this many counted starts the new version has not been committed, and a kept
        /// previous copy is restored.
        /// </summary>
        public const int MaxStarts = 2;

        public string Version { get; set; }
        public string PreviousVersion { get; set; }
        public int Starts { get; set; }
        public string SwappedAtUtc { get; set; }

        /// <summary>The file inside <see cref="UpdaterPaths.AppDir"/>.</summary>
        public static string FileOf(UpdaterPaths p) { return Path.Combine(p.AppDir, "probation.json"); }

        public static SelfUpdateProbation Load(UpdaterPaths p)
        {
            try
            {
                var f = FileOf(p);
                if (!File.Exists(f)) { return null; }
                var j = Json.Json.ParseObject(File.ReadAllText(f, System.Text.Encoding.UTF8));
                // A missing "starts" field reads as zero.
                var r = new SelfUpdateProbation { Version = j.Str("version"), PreviousVersion = j.Str("previousVersion"), Starts = (int)j.Long("starts", 0), SwappedAtUtc = j.Str("swappedAtUtc") };
                // A note without a version counts as no note at all.
                return r.Version == null ? null : r;
            }
            catch (Exception) { return null; }
        }

        public void Save(UpdaterPaths p)
        {
            Directory.CreateDirectory(p.AppDir);
            // Written in place, not through a temporary file; a torn write reads back as no note.
            File.WriteAllText(FileOf(p), Json.Json.Write(new JsonObject { ["version"] = Version, ["previousVersion"] = PreviousVersion, ["starts"] = Starts, ["swappedAtUtc"] = SwappedAtUtc }, pretty: true), new System.Text.UTF8Encoding(false));
        }

        public static void Clear(UpdaterPaths p)
        {
            try { File.Delete(FileOf(p)); } catch (Exception) { }
        }

        /// <summary>What a start means for the self-update probation, and nothing side-effecting: the
        /// caller does whatever the verdict says (clear it, or hand over to the previous copy).</summary>
        public enum Verdict
        {
            None,
            OnProbation,
            RollBack,
        }

        public static Verdict AtStart(SelfUpdateProbation pr, string runningVersion, bool previousExeKept)
        {
            // A note for another version is ignored, so a note written for one version never
            // triggers a rollback of a different one.
            if (pr == null || !string.Equals(pr.Version, runningVersion, StringComparison.OrdinalIgnoreCase))
            {
                return Verdict.None;
            }
            if (pr.Starts >= MaxStarts)
            {
                // Enough starts counted: roll back when a previous copy is kept, else run as is.
                return previousExeKept ? Verdict.RollBack : Verdict.None;
            }
            return Verdict.OnProbation;
        }
    }
}
