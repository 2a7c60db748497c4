using System.Collections.Generic;
using System.Linq;
using RalveLin.GameDetection;

namespace Ralvelin.Updater.Core.Game
{
    /// <summary>
    /// A concrete place to install the RalveLin modules to: the game root folder plus the exact
    /// Modules folder to write into. Built from the detection library's <see cref="GameInstall"/>.
    /// </summary>
    public sealed class GameTarget
    {
        /// <summary>
        /// Never left null by From, which copies it from the detection result. The Steam Workshop
        /// lookup climbs two folder levels up from it.
        /// </summary>
        public string Root { get; set; }
        public string ModulesPath { get; set; }
        public GameStore Store { get; set; }
        public string GameVersion { get; set; }
        /// <summary>Whether the install is writable; null if unknown.</summary>
        public bool? Writable { get; set; }
        /// <summary>
        /// Copied from the detection details as-is. This class does not consult it anywhere.
        /// </summary>
        public bool IsProtectedLocation { get; set; }
        public string BinFolderName { get; set; }
        /// <summary>Where the store identification came from.</summary>
        public string Evidence { get; set; }
        /// <summary>
        /// Not filled in by From. It stays null unless a caller sets it.
        /// </summary>
        public string ProtonPrefix { get; set; }
        /// <summary>
        /// Not filled in by From. It stays null unless a caller sets it.
        /// </summary>
        public string LauncherDataPath { get; set; }

        /// <summary>
        /// Fixed English label for each store. Any store value not listed here, including ones
        /// added to the enum later, shows as "Unknown store".
        /// </summary>
        public string StoreLabel
        {
            get
            {
                switch (Store)
                {
                    case GameStore.Steam: return "Steam";
                    case GameStore.Epic: return "Epic Games";
                    case GameStore.Gog: return "GOG";
                    case GameStore.Xbox: return "Xbox PC app";
                    default: return "Unknown store";
                }
            }
        }

        /// <summary>
        /// Copies a detection result into a target. Warnings are appended after the object
        /// initializer because the Warnings list is get-only.
        /// </summary>
        public static GameTarget From(GameInstall i)
        {
            var t = new GameTarget
            {
                Root = i.Root,
                ModulesPath = i.ModulesPath,
                Store = i.Store,
                GameVersion = i.GameVersion,
                Writable = i.Writable,
                IsProtectedLocation = i.Details.IsProtectedLocation,
                BinFolderName = i.Details.BinFolderName,
                Evidence = i.Details.StoreEvidence
            };
            return t.WithWarnings(i.Details.Warnings);
        }

        private GameTarget WithWarnings(IEnumerable<string> w)
        {
            // A null warning list from the library adds nothing instead of throwing.
            Warnings.AddRange(w ?? Enumerable.Empty<string>());
            return this;
        }

        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>
    /// Result of an auto-detect or a manual pick: zero, one or several install targets plus a
    /// message for the UI and a separate report for the log file.
    /// </summary>
    public sealed class GameSearch
    {
        public List<GameTarget> Found { get; } = new List<GameTarget>();
        public string Message { get; set; }
        public string ReportForLog { get; set; }
    }

    public sealed class DetectionGameLocator : IGameLocator
    {
        public GameSearch FindAll()
        {
            return Map(GameLocator.FindAll(new DetectionOptions()));
        }

        public GameSearch Validate(string path)
        {
            return Map(GameLocator.Validate(path, new DetectionOptions()));
        }

        /// <summary>
        /// A failure to serialize the report is caught so it cannot lose the installs. The log then
        /// gets a short note in place of the report.
        /// </summary>
        private static GameSearch Map(GameLocateResult r)
        {
            var g = new GameSearch { Message = r.Message };
            try { g.ReportForLog = ReportJson.Serialize(r.Report, true); }
            catch (System.Exception ex) { g.ReportForLog = "(report unavailable: " + ex.Message + ")"; }
            // Installs keep the library's order, so the UI lists them as detection found them.
            foreach (var inst in r.Installs)
            {
                g.Found.Add(GameTarget.From(inst));
            }
            return g;
        }
    }
}
