/*
 * Turns Epic Games Launcher install records into Epic candidates, reading two JSON sources under
 * ProgramData. Every .item manifest that has an install location becomes a candidate, strong or
 * weak, so other Epic games are reported too. The launcher-level installation list is read next,
 * so the same folder can appear twice with different descriptions and strength tests. A manifest
 * that cannot be read only loses itself. A failure inside LauncherInstalled.dat stops that list,
 * but entries already added stay in the result.
 */
using System.Collections.Generic;
using RalveLin.GameDetection.Abstractions;
using RalveLin.GameDetection.Parsing;

namespace RalveLin.GameDetection.Sources
{
    /// <summary>
    /// Epic Games Launcher: one .item manifest per installed game under
    /// %ProgramData%\Epic\EpicGamesLauncher\Data\Manifests, plus the launcher's own
    /// UnrealEngineLauncher\LauncherInstalled.dat list. Manifests of Mount &amp; Blade II: Bannerlord
    /// carry AppName "Chickadee"; AppName, DisplayName and LaunchExecutable decide whether a
    /// manifest record strongly names the game.
    /// </summary>
    public sealed class EpicSource : IDiscoverySource
    {
        public DiscoverySource Kind => DiscoverySource.Epic;

        public IReadOnlyList<Candidate> Discover(DiscoveryContext ctx)
        {
            var result = new List<Candidate>();
            var programData = ctx.Env.GetFolder(KnownFolderKind.ProgramData);
            // Both paths are built from ProgramData, so without it the source returns an empty
            // list rather than guessing a location.
            if (programData is null) return result;

            var manifests = PathUtil.Combine(programData, "Epic", "EpicGamesLauncher", "Data", "Manifests");
            foreach (var itemFile in ctx.Fs.EnumerateFiles(manifests, "*.item"))
            {
                object doc;
                // Reading and parsing share one try, so a locked or missing file and malformed
                // JSON both become a hint naming the file before moving on to the next manifest.
                try { doc = MiniJson.Parse(ctx.Fs.ReadAllText(itemFile)); }
                catch (System.Exception ex) { ctx.Hints.Add("Unreadable Epic manifest " + itemFile + ": " + ex.Message); continue; }

                var appName = MiniJson.GetString(doc, "AppName");
                var displayName = MiniJson.GetString(doc, "DisplayName");
                var launchExe = MiniJson.GetString(doc, "LaunchExecutable");
                var location = MiniJson.GetString(doc, "InstallLocation");
                // A record without InstallLocation cannot point at a folder, so AppName or
                // DisplayName alone never produces a candidate.
                if (string.IsNullOrEmpty(location)) continue;

                // Any one test makes the record strong: AppName equals the Bannerlord Epic app
                // name ignoring case, DisplayName passes MatchesName, or LaunchExecutable contains
                // "Bannerlord" anywhere. For example "bin/Bannerlord.exe" counts even when AppName
                // differs. Records failing all three are still added, as weak candidates.
                bool strong = string.Equals(appName, BannerlordConstants.EpicAppName, System.StringComparison.OrdinalIgnoreCase)
                              || BannerlordConstants.MatchesName(displayName)
                              || (launchExe != null && launchExe.IndexOf("Bannerlord", System.StringComparison.OrdinalIgnoreCase) >= 0);
                // Null AppName or DisplayName values appear as empty quotes, because concatenating
                // null gives an empty string.
                result.Add(new Candidate(location, Kind,
                    "Epic manifest " + PathUtil.GetFileName(itemFile) + " (AppName \"" + appName + "\", DisplayName \"" + displayName + "\")",
                    GameStore.Epic, strong));
            }

            // Launcher-level list (may contain entries whose manifest was removed).
            var dat = PathUtil.Combine(programData, "Epic", "UnrealEngineLauncher", "LauncherInstalled.dat");
            // The existence check comes first, so an absent launcher list is normal and adds no
            // hint.
            if (ctx.Fs.FileExists(dat))
            {
                try
                {
                    // Only a top-level object with an InstallationList array is read; any other
                    // shape adds nothing and no hint.
                    if (MiniJson.Parse(ctx.Fs.ReadAllText(dat)) is Dictionary<string, object> root
                        && root.TryGetValue("InstallationList", out var list) && list is List<object> installs)
                    {
                        foreach (var item in installs)
                        {
                            var appName = MiniJson.GetString(item, "AppName");
                            var location = MiniJson.GetString(item, "InstallLocation");
                            if (string.IsNullOrEmpty(location)) continue;
                            // This list supplies no DisplayName or LaunchExecutable, so the
                            // fallback test runs MatchesName on the install path itself.
                            bool strong = string.Equals(appName, BannerlordConstants.EpicAppName, System.StringComparison.OrdinalIgnoreCase)
                                          || BannerlordConstants.MatchesName(location);
                            result.Add(new Candidate(location, Kind, "Epic LauncherInstalled.dat (AppName \"" + appName + "\")",
                                GameStore.Epic, strong));
                        }
                    }
                }
                catch (System.Exception ex) { ctx.Hints.Add("Unreadable Epic LauncherInstalled.dat: " + ex.Message); }
            }
            return result;
        }
    }
}
