using System.Collections.Generic;

namespace RalveLin.Releases.Publishing
{
    /// <summary>
    /// A module folder and its packaging rules.
    /// </summary>
    public sealed class ModuleSource
    {
        /// <summary>Folder name on disk, relative to the mod folder.</summary>
        public string Folder { get; set; }

        /// <summary>
        /// The module's role in the release.
        /// </summary>
        public string Role { get; set; }

        /// <summary>
        /// A Workshop file or collection id that belongs to this module.
        /// </summary>
        public string WorkshopItem { get; set; }

        /// <summary>
        /// Relative paths (forward slashes) that still exist on disk but are
        /// not shipped as part of the module.
        /// </summary>
        public List<string> Excludes { get; set; }

        /// <summary>
        /// Starts empty so packaging code can add excludes without a null check.
        /// </summary>
        public ModuleSource()
        {
            Excludes = new List<string>();
        }
    }
}
