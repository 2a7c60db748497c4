using System;
using System.IO;
using System.Text;
using RalveLin.Releases.Hashing;
using Ralvelin.Updater.Core.Logging;
using Ralvelin.Updater.Core.Model;

namespace Ralvelin.Updater.Core.SelfUpdate
{
    /// <summary>What <see cref="SelfUpdateSwap.ApplyPending"/> did.</summary>
    public sealed class SwapOutcome
    {
        /// <summary>True when the installed updater was in fact replaced: the caller relaunches that copy.</summary>
        public bool Swapped { get; set; }
        /// <summary>Set when <see cref="Swapped"/>.</summary>
        public string RelaunchExe { get; set; }

        /// <summary>Why nothing happened, when nothing did (for the debug log).</summary>
        public string Message { get; set; }

        public static SwapOutcome None(string why) { return new SwapOutcome { Message = why }; }
    }

    /// <summary>
    /// Carrying out a staged updater at the next start. Two steps: move the current installed exe over
    /// to the previous slot (which keeps it) and put the staged <c>.exe</c> in its place. And the
    /// rollback: put the kept copy back. Nothing here relaunches: the caller does that.
    /// </summary>
    public static class SelfUpdateSwap
    {
        /// <summary>Does the pending update, when there is one and it is worth doing.</summary>
        public static SwapOutcome ApplyPending(UpdaterPaths p, string runningExe, string runningVersion, IUpdaterLog log)
        {
            var pr = PendingSelfUpdate.Load(p);
            if (pr == null) { return SwapOutcome.None("nothing pending"); }
            // Does not run the installed copy: the update stays put and the next start of that install
            // does it.
            if (!SamePath(runningExe, p.InstalledExe)) { return SwapOutcome.None("not running the installed copy; the update stays pending"); }
            var staged = pr.FullPath(p);
            // Not newer than what is running, or the file is not there / not what was checked: clean up,
            // run the current copy.
            if (AppVersions.Compare(pr.Version, runningVersion) <= 0 || !File.Exists(staged) || Sha256Util.OfFile(staged) != pr.Sha256)
            {
                Discard(p, pr);
                if (log != null) { log.Write(LogLevel.Warn, "A staged updater (" + pr.Version + ") was not newer or no longer matched its checksum; it was discarded."); }
                return SwapOutcome.None("discarded");
            }

            // The current copy goes to the previous slot, the new one in its place. A copy that is still
            // held open keeps the current version running, and the next start tries again.
            try
            {
                // The previous rung is kept for one swap only.
                if (File.Exists(p.PreviousExe)) { File.Delete(p.PreviousExe); }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { return SwapOutcome.None("the previous updater is still in use (" + ex.Message + "); trying again next start"); }
            // Not guarded: a failure here escapes to the caller, with the installed exe still in
            // place.
            File.Move(p.InstalledExe, p.PreviousExe);
            try { File.Move(staged, p.InstalledExe); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Restores the current copy under its own name so the install is never left
                // without an exe.
                File.Move(p.PreviousExe, p.InstalledExe);   // put it back, the current version is running
                if (log != null) { log.Write(LogLevel.Error, "Could not put the new updater in place (" + ex.Message + "); kept " + runningVersion + "."); }
                return SwapOutcome.None("swap failed");
            }
            // Records what was running, for the rollback; a failure to write it is ignored.
            try { File.WriteAllText(Path.Combine(p.AppDir, "previous-version.txt"), runningVersion + "\n", new UTF8Encoding(false)); }
            catch (Exception) { }
            // Removed only after the swap succeeded; left behind, the next start sees a version no
            // newer than the running one and discards it.
            try { File.Delete(p.PendingUpdateFile); } catch (Exception) { }
            if (log != null) { log.Write(LogLevel.Info, "Updater " + runningVersion + " replaced by " + pr.Version + " (the previous one is kept as " + Path.GetFileName(p.PreviousExe) + " for rollback)."); }
            return new SwapOutcome { Swapped = true, RelaunchExe = p.InstalledExe, Message = "updated to " + pr.Version };
        }

        /// <summary>The rollback rung: back to the kept previous copy. Any pending update is discarded.</summary>
        public static SwapOutcome Rollback(UpdaterPaths p, IUpdaterLog log)
        {
            if (!File.Exists(p.PreviousExe)) { return SwapOutcome.None("no previous updater is kept"); }
            var keep = Path.Combine(p.AppDir, "LotRMPUpdater.rolledback.exe");
            // Only one rolled-back copy is kept; the one from an earlier rollback is overwritten.
            try { if (File.Exists(keep)) { File.Delete(keep); } } catch (Exception) { }
            // The copy being rolled back from is kept as well.
            if (File.Exists(p.InstalledExe)) { File.Move(p.InstalledExe, keep); }
            try { File.Move(p.PreviousExe, p.InstalledExe); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Puts the current copy back when the previous one could not be moved in, so an
                // exe stays installed.
                if (File.Exists(keep) && !File.Exists(p.InstalledExe)) { File.Move(keep, p.InstalledExe); }
                return SwapOutcome.None("rollback failed: " + ex.Message);
            }
            var pr = PendingSelfUpdate.Load(p);
            // A pending update is dropped so the next start does not at once swap forward again.
            if (pr != null) { Discard(p, pr); }
            if (log != null) { log.Write(LogLevel.Warn, "The updater was rolled back to the previous version."); }
            return new SwapOutcome { Swapped = true, RelaunchExe = p.InstalledExe, Message = "rolled back" };
        }

        /// <summary>The version recorded when the last swap happened, while the previous copy is still
        /// kept; null otherwise. Not an authority for anything.</summary>
        public static string PreviousVersion(UpdaterPaths p)
        {
            try
            {
                var w = Path.Combine(p.AppDir, "previous-version.txt");
                return File.Exists(p.PreviousExe) && File.Exists(w) ? File.ReadAllText(w).Trim() : null;
            }
            catch (Exception) { return null; }
        }

        static void Discard(UpdaterPaths p, PendingSelfUpdate pending)
        {
            try { File.Delete(pending.FullPath(p)); } catch (Exception) { }
            try { File.Delete(p.PendingUpdateFile); } catch (Exception) { }
        }

        static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) { return false; }
            // Full paths are compared case-insensitively with trailing backslashes stripped, as
            // Windows paths would match.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
