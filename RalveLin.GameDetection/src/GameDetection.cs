namespace RalveLin.GameDetection;

/// <summary>Where a candidate's evidence came from.</summary>
public enum DiscoverySource
{
    RunningProcess,

    Steam,

    Epic,

    Gog,

    Xbox,

    Shortcut,

    UninstallRegistry,

    DeepScan,

    /// <summary>
    /// A folder supplied directly rather than found by a source.
    /// </summary>
    Manual,
}

/// <summary>
/// The store a candidate is attributed to.
/// </summary>
public enum GameStore
{
    /// <summary>
    /// Used when the evidence does not attribute the candidate to a store.
    /// </summary>
    Unknown,

    Steam,

    Epic,

    Gog,

    Xbox,
}

/// <summary>
/// Why a candidate was rejected.
/// </summary>
public enum RejectionReason
{
    PathNotFound,

    ShortcutBroken,

    ShortcutUnreadable,

    NoGameExecutable,

    NativeModuleMissing,

    NativeSubModuleXmlMissing,

    /// <summary>
    /// A dedicated-server folder is rejected as a game install.
    /// </summary>
    DedicatedServer,

    /// <summary>
    /// A folder holding only the modding kit is rejected as a game install.
    /// </summary>
    ModdingKitOnly,
}

/// <summary>How the optional write probe decides.</summary>
public enum WriteProbeMode
{
    /// <summary>Probe by creating a unique temp file.</summary>
    TempFile,

    /// <summary>Permission check only (no file is written).</summary>
    AccessCheck,

    /// <summary>Skip the probe.</summary>
    None,
}
