using System;
using System.Collections.Generic;
using RalveLin.Releases.Signing;

namespace RalveLin.Releases.Publishing;

/// One updater release to publish: the installer exe for one channel, signed by the signers.
public sealed class UpdaterPublishRequest
{
    /// The new installer exe.
    public string ExePath { get; set; }
    /// server/files/updater/ (its latest.json next to the signed pair).
    public string UpdaterDir { get; set; }
    public List<ReleaseSigner> Signers { get; } = new List<ReleaseSigner>();
    /// Optional.
    public string Version { get; set; }
    /// https://host(:port)/optional-prefix; how the URLs are built.
    public string BaseUrl { get; set; }
    /// The updater channel: stable or another one.
    public string Channel { get; set; } = "stable";
    /// <summary>
    /// Optional: a null value means the current time is used; a fixed value makes runs repeatable.
    /// </summary>
    public DateTime? NowUtc { get; set; }
    /// <summary>
    /// Force lets a downgrade through, or a same-version republish with other bytes.
    /// </summary>
    public bool Force { get; set; }
}
