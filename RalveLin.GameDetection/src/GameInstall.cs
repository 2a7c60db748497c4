using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveLin.GameDetection
{
    /// <summary>
    /// Friendly facade over <see cref="GameInstallation"/> for callers that only
    /// need the familiar root/store/version/writable/source vocabulary.
    /// </summary>
    public sealed class GameInstall
    {
        /// <summary>
        /// Only created from a finished report; details must not be null.
        /// </summary>
        internal GameInstall(GameInstallation details)
        {
            Details = details ?? throw new ArgumentNullException("details");
        }

        public string Root { get { return Details.RootPath; } }
        public string ModulesPath { get { return Details.ModulesPath; } }
        public GameStore Store { get { return Details.Store; } }
        public string GameVersion { get { return Details.GameVersion; } }
        /// <summary>
        /// Null when the write check was skipped.
        /// </summary>
        public bool? Writable { get { return Details.IsWritable; } }
        public DiscoverySource Source { get { return Details.PrimarySource; } }

        /// <summary>The complete report behind this install.</summary>
        public GameInstallation Details { get; }

        public override string ToString()
        {
            return Details.ToString();
        }
    }

    /// <summary>
    /// Result of <see cref="GameLocator.FindAll(DetectionOptions)"/> and <see cref="GameLocator.Validate(string, DetectionOptions)"/>.
    /// </summary>
    public sealed class GameLocateResult
    {
        internal GameLocateResult(DetectionReport report)
        {
            Report = report;
            // Wraps the report's installations in the order the report already sorted them.
            Installs = report.Installations.Select(i => new GameInstall(i)).ToList();
        }

        public IReadOnlyList<GameInstall> Installs { get; }

        /// <summary>True when at least one verified Bannerlord installation was found.</summary>
        public bool Found { get { return Installs.Count > 0; } }

        /// <summary>Short one-line summary, suitable for a status label or log line.</summary>
        public string Message { get { return Report.Summary; } }

        /// <summary>The complete report: every accepted install, every rejection, every source that ran.</summary>
        public DetectionReport Report { get; }
    }
}
