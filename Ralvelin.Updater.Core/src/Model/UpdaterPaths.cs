using System;
using System.IO;

namespace Ralvelin.Updater.Core.Model
{
    /// <summary>Where the updater lives on a user's PC.
    /// By default everything is under %LocalAppData%\LotRMPUpdater; the game folder
    /// UpdaterState.GamePath points at is not part of it.</summary>
    public sealed class UpdaterPaths
    {
        public UpdaterPaths(string home)
        {
            // The path is made absolute once here, so a relative override resolves against the
            // working directory at construction.
            Home = Path.GetFullPath(home);
        }

        /// <summary>RALVELIN_UPDATER_HOME overrides the default — used by tests, and by anyone
        /// running the updater from a USB stick.</summary>
        public static UpdaterPaths Default()
        {
            var overridePath = Environment.GetEnvironmentVariable("RALVELIN_UPDATER_HOME");
            // An empty variable counts as not set.
            if (!string.IsNullOrEmpty(overridePath)) return new UpdaterPaths(overridePath);
            return new UpdaterPaths(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LotRMPUpdater"));
        }

        public string Home { get; }
        public string AppDir => Path.Combine(Home, "app");
        public string InstalledExe => Path.Combine(AppDir, "LotRMPUpdater.exe");
        public string PreviousExe => Path.Combine(AppDir, "LotRMPUpdater.old.exe");
        /// <summary>Where a downloaded updater release waits to be swapped in.</summary>
        public string UpdateDir => Path.Combine(AppDir, "update");
        public string PendingUpdateFile => Path.Combine(UpdateDir, "pending.json");

        public string ObjectCache => Path.Combine(Home, "cache", "objects");
        public string HashCacheFile => Path.Combine(Home, "cache", "hashes.json");
        public string LogDir => Path.Combine(Home, "logs");
        public string StateFile => Path.Combine(Home, "state.json");

        public string BackupRoot => Path.Combine(Home, "backup");
        /// <summary>One backup per release id.</summary>
        public string BackupDir(string releaseId) => Path.Combine(BackupRoot, releaseId);

        /// <summary>Content-addressed store: the object's first two characters name
        /// its subfolder.</summary>
        public string CachedObjectPath(string objectName) =>
            Path.Combine(ObjectCache, objectName.Substring(0, 2), objectName);
    }
}
