using System.Collections.Generic;
using RalveLin.GameDetection.Abstractions;

namespace RalveLin.GameDetection.Sources
{
    /// <summary>
    /// Bannerlord processes currently running. The executable tells us directly where the game is,
    /// independently of any launcher or registry state.
    /// </summary>
    public sealed class RunningProcessSource : IDiscoverySource
    {
        public DiscoverySource Kind => DiscoverySource.RunningProcess;

        public IReadOnlyList<Candidate> Discover(DiscoveryContext ctx)
        {
            var result = new List<Candidate>();
            // A process whose path could not be read is reported as a hint rather than a
            // candidate, since there is no folder to offer.
            foreach (var p in ctx.System.Processes.GetProcesses(BannerlordConstants.ProcessNames))
            {
                if (p.ExecutablePath is null)
                {
                    ctx.Hints.Add($"Process {p.Name}.exe (pid {p.Id}) is running but its path could not be read: {p.Error}");
                    continue;
                }
                // Candidates are marked strong because a running executable proves the install,
                // but the store is Unknown since a process does not show which launcher installed
                // it.
                result.Add(new Candidate(p.ExecutablePath, Kind,
                    $"running process {p.Name}.exe (pid {p.Id})", GameStore.Unknown, true));
            }
            return result;
        }
    }
}
