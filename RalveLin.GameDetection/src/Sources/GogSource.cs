using System.Collections.Generic;
using RalveLin.GameDetection.Abstractions;

namespace RalveLin.GameDetection.Sources
{
    /// <summary>
    /// GOG Galaxy: HKLM\SOFTWARE\GOG.com\Games\&lt;id&gt; under both registry views. An entry is
    /// taken when its subkey name is Bannerlord's GOG id or its gameName matches the game.
    /// </summary>
    public sealed class GogSource : IDiscoverySource
    {
        public DiscoverySource Kind => DiscoverySource.Gog;

        public IReadOnlyList<Candidate> Discover(DiscoveryContext ctx)
        {
            var result = new List<Candidate>();
            // Both registry views are scanned, so an entry present in both yields two candidates.
            foreach (RegistryViewKind view in new[] { RegistryViewKind.Registry32, RegistryViewKind.Registry64 })
            {
                foreach (var sub in ctx.Registry.GetSubKeyNames(RegistryHiveKind.LocalMachine, view, @"SOFTWARE\GOG.com\Games"))
                {
                    var keyPath = @"SOFTWARE\GOG.com\Games\" + sub;
                    var gameName = ctx.RegString(RegistryHiveKind.LocalMachine, view, keyPath, "gameName");
                    // Either signal is enough: a renamed gameName still matches by id, and an
                    // unknown id still matches by name.
                    if (!BannerlordConstants.IsGogId(sub) && !BannerlordConstants.MatchesName(gameName)) continue;

                    var path = ctx.RegString(RegistryHiveKind.LocalMachine, view, keyPath, "path");
                    var exe = ctx.RegString(RegistryHiveKind.LocalMachine, view, keyPath, "exe");
                    // path is preferred; when only exe is present the candidate names a file
                    // rather than a folder.
                    var location = !string.IsNullOrEmpty(path) ? path : exe;   // some entries carry the executable path here
                    if (string.IsNullOrEmpty(location)) continue;
                    result.Add(new Candidate(location, Kind,
                        $@"HKLM\{keyPath} ({view}) gameName ""{gameName}""",
                        GameStore.Gog, true));
                }
            }
            return result;
        }
    }
}
