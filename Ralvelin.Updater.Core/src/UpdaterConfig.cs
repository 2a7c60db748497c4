using System.Collections.Generic;
using Ralvelin.Updater.Core.Security;
using Ralvelin.Updater.Core.Net;
using Ralvelin.Updater.Core.Planning;
using RalveLin.Releases.Model;

namespace Ralvelin.Updater.Core
{
    /// <summary>Runtime configuration for the updater.</summary>
    public sealed class UpdaterConfig
    {
        public string AppVersion { get; set; } = "0.2.0";

        /// <summary>Update server base URL.</summary>
        public string BaseUrl { get; set; } = ServerEndpoints.ProductionBase;

        /// <summary>Trusted public keys (PEM).</summary>
        public List<string> TrustedKeysPem { get; } = new List<string>(TrustedKeys.Production);

        /// <summary>Game install root (defaults to auto-detect).</summary>
        public string FixedGamePath { get; set; }

        /// <summary>Parallel download connections.</summary>
        public int Connections { get; set; } = 24;

        /// <summary>Skip signature verification (DEV ONLY).</summary>
        public bool Dev { get; set; }

        /// <summary>Allow update applies to proceed against releases missing signature fields.</summary>
        public bool AllowUnsigned { get; set; }

        /// <summary>Optional explicit current launcher exe path.</summary>
        public string CurrentExe { get; set; }
    }

    /// <summary>Result of <see cref="UpdaterService.CheckAsync"/>.</summary>
    public sealed class CheckResult
    {
        /// <summary>
        /// Error, Signature and Plan are not tied to one another here, so callers must check each
        /// for null themselves.
        /// </summary>
        public string LatestReleaseId { get; set; }
        public ReleaseManifest Manifest { get; set; }
        public VerificationResult Signature { get; set; }
        public InstallPlan Plan { get; set; }
        public string Error { get; set; }

        /// <summary>Verbose detail (exception type, HTTP status, failing path) for the in-window error view.</summary>
        public string ErrorDetail { get; set; }
        /// <summary>
        /// Null Plan counts as not up to date, so a failed or unfinished check never reports "up to
        /// date"; only a plan with no changes does.
        /// </summary>
        public bool UpToDate => Plan != null && !Plan.HasChanges;
        public bool RollbackOffered { get; set; }
        /// <summary>True when the latest release was refused client-side for a game-version mismatch.</summary>
        public bool ReleaseRefused { get; set; }
    }
}
