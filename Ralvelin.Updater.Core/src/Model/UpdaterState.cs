/*
 * Holds the updater's per-install settings and progress, and round-trips them through one JSON
 * file. Load reads every field back with its default, and any failure gives a fresh default state.
 * Save writes all fields to a temporary file and then swaps that file in. The key names in Load
 * and Save must stay in step: a field Save writes but Load skips silently reverts to its default
 * on the next run.
 */
using System;
using System.IO;
using System.Text;
using Ralvelin.Updater.Core.Json;

namespace Ralvelin.Updater.Core.Model
{
    /// <summary>Persistent updater state, stored as JSON.</summary>
    public sealed class UpdaterState
    {
        /// <summary>
        /// A new state gets a fresh GUID in hyphenated "D" form. Load normalises a stored id to the
        /// same form, so the id reads identically after each save.
        /// </summary>
        public string InstallId { get; set; } = Guid.NewGuid().ToString("D");
        public string GamePath { get; set; }
        public string Channel { get; set; } = "stable";
        public string InstalledReleaseId { get; set; }
        public string PreviousReleaseId { get; set; }
        public string InstalledAt { get; set; }

        // Whether updates are fetched ahead of time, and the longest random delay
        // before doing so.
        public bool PreDownload { get; set; } = true;
        /// <summary>
        /// Upper bound of the random pre-download delay in minutes, 360 by default. Load falls back
        /// to the same 360 when the key is absent.
        /// </summary>
        public int PreDownloadMaxJitterMinutes { get; set; } = 360;

        // Persisted so the jitter is chosen once per release, not on every status check.
        public string PendingReleaseId { get; set; }
        public string PendingSeenAtUtc { get; set; }
        /// <summary>
        /// Chosen per pending release. Load reads a missing key as 0, which means no delay.
        /// </summary>
        public int PendingJitterMinutes { get; set; }
        public bool PendingDownloaded { get; set; }

        public string LastCheckUtc { get; set; }

        /// <summary>A release the user approved rolling back to.</summary>
        public string AllowRollbackTo { get; set; }

        /// <summary>The updater version whose self-update the user declined.</summary>
        public string SkippedUpdaterVersion { get; set; }

        public bool AutoTickLauncherMods { get; set; }

        public static UpdaterState Load(string file)
        {
            // Any exception from reading or parsing lands in the catch below. The catch returns a
            // default state with a new InstallId, so a corrupt file loses every stored setting.
            try
            {
                // A missing file yields defaults, and nothing is written until Save is called.
                if (!File.Exists(file)) return new UpdaterState();
                var o = Json.Json.ParseObject(File.ReadAllText(file, Encoding.UTF8));
                // A damaged install id is replaced by a fresh one.
                return new UpdaterState
                {
                    InstallId = Guid.TryParse(o.Str("installId"), out var id)
                        ? id.ToString("D") : Guid.NewGuid().ToString("D"),
                    GamePath = o.Str("gamePath"),
                    Channel = o.Str("channel") ?? "stable",
                    InstalledReleaseId = o.Str("installedReleaseId"),
                    PreviousReleaseId = o.Str("previousReleaseId"),
                    InstalledAt = o.Str("installedAt"),
                    PreDownload = o.Bool("preDownload", true),
                    PreDownloadMaxJitterMinutes = (int)o.Long("preDownloadMaxJitterMinutes", 360),
                    PendingReleaseId = o.Str("pendingReleaseId"),
                    PendingSeenAtUtc = o.Str("pendingSeenAtUtc"),
                    PendingJitterMinutes = (int)o.Long("pendingJitterMinutes"),
                    PendingDownloaded = o.Bool("pendingDownloaded"),
                    LastCheckUtc = o.Str("lastCheckUtc"),
                    AllowRollbackTo = o.Str("allowRollbackTo"),
                    SkippedUpdaterVersion = o.Str("skippedUpdaterVersion"),
                    AutoTickLauncherMods = o.Bool("autoTickLauncherMods"),
                };
            }
            catch (Exception) { return new UpdaterState(); }
        }

        public void Save(string file)
        {
            // Every key here must match the one Load reads.
            var o = new JsonObject
            {
                ["installId"] = InstallId, ["gamePath"] = GamePath, ["channel"] = Channel,
                ["installedReleaseId"] = InstalledReleaseId, ["previousReleaseId"] = PreviousReleaseId,
                ["installedAt"] = InstalledAt, ["preDownload"] = PreDownload,
                ["preDownloadMaxJitterMinutes"] = PreDownloadMaxJitterMinutes,
                ["pendingReleaseId"] = PendingReleaseId, ["pendingSeenAtUtc"] = PendingSeenAtUtc,
                ["pendingJitterMinutes"] = PendingJitterMinutes, ["pendingDownloaded"] = PendingDownloaded,
                ["lastCheckUtc"] = LastCheckUtc,
                ["allowRollbackTo"] = AllowRollbackTo,
                ["skippedUpdaterVersion"] = SkippedUpdaterVersion,
                ["autoTickLauncherMods"] = AutoTickLauncherMods,
            };
            // Creates the parent folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // .NET Framework's File.Move has no overwrite parameter; File.Replace swaps
            // an existing file, with a plain move for the first save.
            var tmp = file + ".tmp";
            // The full text goes to a ".tmp" sibling first, overwriting any leftover copy. The
            // file is UTF-8 without a byte-order mark.
            File.WriteAllText(tmp, Json.Json.Write(o, true), new UTF8Encoding(false));
            // A crash before this point leaves the old state file intact. The null argument means
            // Replace keeps no backup of the previous file.
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }
    }
}
