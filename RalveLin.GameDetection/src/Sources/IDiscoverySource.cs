using System.Collections.Generic;

namespace RalveLin.GameDetection.Sources;

/// <summary>
/// One discovery source: enumerates candidate game directories, each carrying
/// the evidence that proposed it.
/// </summary>
public interface IDiscoverySource
{
    DiscoverySource Kind { get; }

    /// <summary>
    /// Each returned candidate carries the evidence from this source that proposed it.
    /// </summary>
    IReadOnlyList<Candidate> Discover(DiscoveryContext ctx);
}
