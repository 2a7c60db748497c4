using System.Collections.Generic;
using System.Linq;

namespace RalveLin.GameDetection
{
    /// <summary>
    /// One raw finding by one source, before it has been validated or merged with
    /// evidence from other sources.
    /// </summary>
    public sealed class Candidate
    {
        /// <summary>
        /// Claimed defaults to true, so a source must opt out explicitly to keep a failed path out
        /// of the rejection list.
        /// </summary>
        public Candidate(string path, DiscoverySource source, string detail, GameStore storeHint = GameStore.Unknown, bool claimed = true)
        {
            Path = path;
            Source = source;
            Detail = detail;
            StoreHint = storeHint;
            Claimed = claimed;
        }

        /// <summary>The file or folder as found (not yet resolved to the game root).</summary>
        public string Path { get; }

        public DiscoverySource Source { get; }

        /// <summary>What evidence the source had: registry key name, log line, shortcut file name…</summary>
        public string Detail { get; }

        /// <summary>
        /// Store the source itself vouches for, or Unknown when the source only reports a folder.
        /// A non-Unknown hint wins over content markers when the store is resolved.
        /// </summary>
        public GameStore StoreHint { get; }

        /// <summary>
        /// False for auxiliary evidence that is not a claim that the game is installed here.
        /// Only claiming candidates that fail validation are reported as rejections.
        /// </summary>
        public bool Claimed { get; }

        public override string ToString()
        {
            return string.Format("{0}: {1} ({2})", Source, Path, Detail);
        }
    }

    /// <summary>
    /// One piece of positive evidence attached to a confirmed installation.
    /// </summary>
    public sealed class DiscoveryRecord
    {
        public DiscoveryRecord(DiscoverySource source, string detail, string path, GameStore storeHint)
        {
            Source = source;
            Detail = detail;
            Path = path;
            StoreHint = storeHint;
        }

        public DiscoverySource Source { get; }
        public string Detail { get; }
        public string Path { get; }

        /// <summary>
        /// The store the source itself vouches for, or Unknown when the source only
        /// reports a path.
        /// </summary>
        public GameStore StoreHint { get; }
    }

    /// <summary>
    /// A confirmed Bannerlord installation.
    /// </summary>
    public sealed class GameInstallation
    {
        /// <summary>The folder the Bannerlord client lives in (no trailing separator).</summary>
        public string RootPath { get; set; }

        /// <summary>Canonical (Windows-reported) spelling of RootPath, used for de-duplication.</summary>
        public string CanonicalRootPath { get; set; }

        public string ModulesPath { get; set; }
        public string ExecutablePath { get; set; }

        /// <summary>bin\Win64_Shipping_Client or bin\Gaming.Desktop.x64_Shipping_Client.</summary>
        public string BinFolderName { get; set; }

        public GameStore Store { get; set; }

        /// <summary>Human-readable reason the store is the one it is (folder marker, steam.target, registry…).</summary>
        public string StoreEvidence { get; set; }

        /// <summary>Version text exactly as the game files contain it.</summary>
        public string GameVersion { get; set; }

        /// <summary>File the version text was read from.</summary>
        public string GameVersionSource { get; set; }

        /// <summary>
        /// Result of the write check on Modules.
        /// Null means the check was skipped (see <see cref="WriteCheckMode"/>).
        /// </summary>
        public bool? IsWritable { get; set; }

        public WriteProbeMode WriteCheckMode { get; set; }
        public string WriteCheckDetail { get; set; }

        /// <summary>True for anything under a WindowsApps folder: protected by Windows, never auto-writable.</summary>
        public bool IsProtectedLocation { get; set; }

        /// <summary>All evidence sources that found this installation.</summary>
        public List<DiscoveryRecord> Discoveries { get; } = new List<DiscoveryRecord>();

        public List<string> Warnings { get; } = new List<string>();

        /// <summary>Highest-priority source that found this installation (Manual if nothing else).</summary>
        public DiscoverySource PrimarySource
        {
            // Enum order is priority order, so Min picks the highest-priority source.
            get { return Discoveries.Count == 0 ? DiscoverySource.Manual : Discoveries.Min(d => d.Source); }
        }

        public bool FoundBy(DiscoverySource source)
        {
            return Discoveries.Any(d => d.Source == source);
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} (writable={3}, via {4})",
                Store, GameVersion, ModulesPath, IsWritable, PrimarySource);
        }
    }

    /// <summary>
    /// A folder that looked like a Bannerlord install but failed validation — reported instead
    /// of being silently dropped, so a player can see exactly why their copy was not accepted.
    /// </summary>
    public sealed class RejectedCandidate
    {
        public RejectedCandidate(string path, DiscoverySource source, string detail, RejectionReason reason, string message)
        {
            Path = path;
            Source = source;
            Detail = detail;
            Reason = reason;
            Message = message;
        }

        public string Path { get; }
        public DiscoverySource Source { get; }
        public string Detail { get; }
        public RejectionReason Reason { get; }

        /// <summary>English diagnostic message.</summary>
        public string Message { get; }

        public override string ToString()
        {
            return string.Format("{0}: {1} rejected ({2}) {3}", Source, Path, Reason, Message);
        }
    }

    /// <summary>
    /// A discovery source that failed outright (registry unreadable, log file locked, …).
    /// Detection continues with the remaining sources.
    /// </summary>
    public sealed class SourceError
    {
        public SourceError(DiscoverySource source, string message)
        {
            Source = source;
            Message = message;
        }

        public DiscoverySource Source { get; }
        public string Message { get; }
    }
}
