using System;
using System.Collections.Generic;
using RalveLin.GameDetection;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.IO;

namespace Ralvelin.Updater.Core.Game
{
    /// <summary>What we already know about one installed module.</summary>
    public sealed class LauncherModule
    {
        /// <summary>
        /// An empty display name falls back to the id, the same as a null one.
        /// </summary>
        public LauncherModule(string id, string version, string displayName = null)
        {
            Id = id;
            Version = version;
            // Falls back to the id when no display name is given.
            DisplayName = string.IsNullOrEmpty(displayName) ? id : displayName;
        }
        /// <summary>The module's Id.</summary>
        public string Id { get; }
        public string Version { get; }
        /// <summary>Name as the launcher shows it.</summary>
        public string DisplayName { get; }
    }

    /// <summary>
    /// What is needed to undo a write to the launcher's saved module list.
    /// </summary>
    public sealed class LauncherSelectionUndo
    {
        /// <summary>The settings file we wrote to.</summary>
        public string FilePath { get; set; }
        /// <summary>What was there before (paired with <see cref="LauncherSelectionResult.CreatedFile"/>).</summary>
        public string BackupPath { get; set; }
        /// <summary>SHA-256 of what we wrote, to refuse to undo over the launcher's own later save.</summary>
        public string WrittenSha256 { get; set; }
    }

    public sealed class LauncherSelectionResult
    {
        public LauncherSelectionOutcome Outcome { get; set; }
        /// <summary>Plain language, never exception text.</summary>
        public string Message { get; set; }
        public string FilePath { get; set; }
        public string BackupPath { get; set; }
        public bool CreatedFile { get; set; }
        /// <summary>
        /// Get-only and created empty, so it is never null.
        /// </summary>
        public List<string> OtherRalveLinEntries { get; } = new List<string>();
        public LauncherSelectionUndo Undo { get; set; }
        /// <summary>
        /// Only the Changed and AlreadyTicked outcomes count as success.
        /// </summary>
        public bool Ok { get { return Outcome == LauncherSelectionOutcome.Changed || Outcome == LauncherSelectionOutcome.AlreadyTicked; } }
    }
}
