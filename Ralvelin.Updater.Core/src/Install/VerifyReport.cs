using System.Collections.Generic;
using Ralvelin.Updater.Core.Game;
using Ralvelin.Updater.Core.Planning;

namespace Ralvelin.Updater.Core.Install
{
    /// <summary>What "Verify" found in the installed modules, with the plan that repairs them.</summary>
    public sealed class VerifyReport
    {
        public InstallPlan RepairPlan { get; set; }
        public int Checked { get; set; }
        public int Ok { get; set; }
        /// <summary>"Folder/path" of each missing file.</summary>
        public List<string> Missing { get; } = new List<string>();
        /// <summary>"Folder/path" of each file whose size or content differs, or that could not be read.</summary>
        public List<string> Modified { get; } = new List<string>();
        /// <summary>"Folder/path" of files the release does not list; they are left alone.</summary>
        public List<string> Extra { get; } = new List<string>();
        public int MarkOfTheWebCleared { get; set; }
        public List<DuplicateModule> Duplicates { get; } = new List<DuplicateModule>();
        /// <summary>Extra files and duplicates do not make an install unhealthy.</summary>
        public bool Healthy => Missing.Count == 0 && Modified.Count == 0;
    }
}
