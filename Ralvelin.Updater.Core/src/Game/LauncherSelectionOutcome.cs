namespace Ralvelin.Updater.Core.Game
{
    /// <summary>
    /// What one LauncherData.xml reconciliation did; the caller words it.
    /// </summary>
    public enum LauncherSelectionOutcome
    {
        /// <summary>The file was rewritten.</summary>
        Changed,

        /// <summary>Already selectable: no file change at all.</summary>
        AlreadyTicked,

        /// <summary>Refused: not attempted.</summary>
        Refused,

        /// <summary>Technical failure (lock, disk, parse, busy).</summary>
        Failed,
    }
}
