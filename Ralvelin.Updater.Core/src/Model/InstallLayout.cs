using System;

namespace Ralvelin.Updater.Core.Model
{
    /// <summary>The updater's own working area inside a game folder.</summary>
    public static class InstallLayout
    {
        public const string StagingFolderName = ".ralvelin-staging";

        /// <summary>Whether a normalised relative path is the updater's working
        /// folder or sits inside it — a place a manifest may never ship files.</summary>
        public static bool IsStagingPath(string relPath) =>
            relPath.StartsWith(StagingFolderName + "/", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(relPath, StagingFolderName, StringComparison.OrdinalIgnoreCase);
    }
}
