using System.Linq;
using RalveLin.Releases.Model;

namespace Ralvelin.Updater.Core.Model
{
    /// <summary>The updater's admission rules about a manifest's contents, on top of
    /// the shape validation the shared model does: modules may not put files into the
    /// game's own folders, nor into the updater's working area, and no two modules may
    /// use the same folder.</summary>
    public static class UpdaterManifestRules
    {
        /// <summary>The game's own folders, compared case-insensitively: a
        /// manifest module may never target them.</summary>
        static readonly string[] OfficialFolders =
        {
            "Native", "SandBoxCore", "Sandbox", "Multiplayer",
            "CustomBattle", "StoryMode", "BirthAndDeath", "NavalDLC",
        };

        /// <summary>Why the release is unusable, in one sentence, or null when it
        /// passes.</summary>
        public static string Check(ReleaseManifest m)
        {
            foreach (var mod in m.Modules)
            {
                // This is checked before the segment test, so an official folder gets its own
                // clearer message.
                if (OfficialFolders.Any(o =>
                        string.Equals(o, mod.Folder, System.StringComparison.OrdinalIgnoreCase)))
                    return "Module " + mod.Id + " targets an official game folder (" + mod.Folder + ").";
                // Folder names are checked one segment at a time here; file paths are checked only
                // for the staging area.
                if (!RelativePath.IsSafeSegment(mod.Folder))
                    return "Module " + mod.Id + " has an unsafe folder name.";
                foreach (var f in mod.Files)
                    if (InstallLayout.IsStagingPath(f.Path))
                        return "Module " + mod.Id + " ships a file inside the updater's working folder (" + f.Path + ").";
            }
            // Case-insensitive grouping, so "Foo" and "foo" clash just as they would on a Windows
            // disk; only the first clash is reported.
            var taken = m.Modules.GroupBy(x => x.Folder, System.StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (taken != null)
                return "Two modules use the folder " + taken.Key + ".";
            return null;
        }
    }
}
