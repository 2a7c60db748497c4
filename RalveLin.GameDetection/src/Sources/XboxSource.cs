/*
 * Collects Xbox and Microsoft Store candidates from three places: game folders under each fixed
 * drive's Xbox roots, the per-user package repository in HKCU, and the GamingServices repository
 * in HKLM. A folder scan adds a subfolder whose name matches the game, or whose Content folder
 * holds a game executable. Only the name match is strong. Both registry passes add strong
 * candidates when a package name matches and a root value is present. Nothing is deduplicated
 * across the three passes, so one folder may appear more than once.
 */
using System.Collections.Generic;
using RalveLin.GameDetection.Abstractions;
using RalveLin.GameDetection.Parsing;

namespace RalveLin.GameDetection.Sources
{
    /// <summary>
    /// Xbox Game Pass for PC / Microsoft Store. Candidates come from the Xbox games folders of each
    /// fixed drive (listed in &lt;drive&gt;\.GamingRoot or the default &lt;drive&gt;\XboxGames), the
    /// per-user MSIX package repository and the system-wide GamingServices package repository.
    /// </summary>
    public sealed class XboxSource : IDiscoverySource
    {
        public DiscoverySource Kind => DiscoverySource.Xbox;

        public IReadOnlyList<Candidate> Discover(DiscoveryContext ctx)
        {
            var result = new List<Candidate>();

            // Collect XboxGames roots: <drive>\.GamingRoot ("RGBX" + list of relative
            // directories where games of that drive are installed), default <drive>\XboxGames.
            var xboxRoots = new List<KeyValuePair<string, string>>();
            foreach (var drive in ctx.Fs.GetFixedDriveRoots())
            {
                // An unreadable .GamingRoot only adds a hint; the default XboxGames folder on the
                // same drive is still checked below.
                var gamingRoot = PathUtil.Combine(drive, ".GamingRoot");
                if (ctx.Fs.FileExists(gamingRoot))
                {
                    try
                    {
                        // Each directory listed in the file is joined to the drive root, so the
                        // roots are absolute paths.
                        foreach (var dir in GamingRootFile.Parse(ctx.Fs.ReadAllBytes(gamingRoot)))
                            xboxRoots.Add(new KeyValuePair<string, string>(PathUtil.Combine(drive, dir), gamingRoot));
                    }
                    catch (System.Exception ex) { ctx.Hints.Add("Unreadable " + gamingRoot + ": " + ex.Message); }
                }
                var def = PathUtil.Combine(drive, "XboxGames");
                // The default folder is added only if it exists and the drive's .GamingRoot did
                // not already list it, compared with PathEquals.
                if (ctx.Fs.DirectoryExists(def) && !xboxRoots.Exists(r => PathUtil.PathEquals(r.Key, def)))
                    xboxRoots.Add(new KeyValuePair<string, string>(def, "default XboxGames folder"));
            }
            foreach (var root in xboxRoots)
            {
                foreach (var candidateDir in ctx.Fs.EnumerateDirectories(root.Key))
                {
                    bool nameMatches = BannerlordConstants.MatchesName(PathUtil.GetFileName(candidateDir));
                    // The executable search runs only when the name does not match, and it creates
                    // a resolver for each folder. A folder with an unrelated name but with an
                    // executable found under Content is kept as a weak candidate.
                    if (!nameMatches && new GameRootResolver(ctx.Fs).FindGameExecutables(PathUtil.Combine(candidateDir, "Content")).Count == 0)
                        continue;   // game not installed there
                    result.Add(new Candidate(candidateDir, Kind,
                        "Xbox games folder " + root.Key + " (from " + root.Value + ")", GameStore.Xbox, nameMatches));
                }
            }

            // Per-user MSIX registry.
            foreach (var family in ctx.Registry.GetSubKeyNames(RegistryHiveKind.CurrentUser, RegistryViewKind.Default,
                         @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages"))
            {
                // The package family name identifies the game.
                if (!family.StartsWith(BannerlordConstants.XboxPackageName, System.StringComparison.OrdinalIgnoreCase)
                    && !BannerlordConstants.MatchesName(family))
                    continue;
                // PackageRootFolder is read only for families that start with the Xbox package
                // name or pass MatchesName; an empty value adds nothing.
                var root = ctx.RegString(RegistryHiveKind.CurrentUser, RegistryViewKind.Default,
                    @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\"
                    + family, "PackageRootFolder");
                if (!string.IsNullOrEmpty(root))
                    result.Add(new Candidate(root, Kind, "HKCU\\...\\AppModel\\Repository\\Packages\\" + family + "\\PackageRootFolder",
                        GameStore.Xbox, true));
            }

            // System-wide GamingServices repository.
            foreach (var prop in ctx.Registry.GetSubKeyNames(RegistryHiveKind.LocalMachine, RegistryViewKind.Registry64,
                         @"SOFTWARE\Microsoft\GamingServices\PackageRepository\Root"))
            {
                // The repository has two levels of subkeys and is read in the 64-bit view only.
                foreach (var pkg in ctx.Registry.GetSubKeyNames(RegistryHiveKind.LocalMachine, RegistryViewKind.Registry64,
                             @"SOFTWARE\Microsoft\GamingServices\PackageRepository\Root\" + prop))
                {
                    var keyPath = @"SOFTWARE\Microsoft\GamingServices\PackageRepository\Root\" + prop + "\\" + pkg;
                    var packageName = ctx.RegString(RegistryHiveKind.LocalMachine, RegistryViewKind.Registry64, keyPath, "Package");
                    // The package is kept if either its Package value or its subkey name passes
                    // MatchesName.
                    if (!BannerlordConstants.MatchesName(packageName) && !BannerlordConstants.MatchesName(pkg)) continue;
                    var root = ctx.RegString(RegistryHiveKind.LocalMachine, RegistryViewKind.Registry64, keyPath, "Root");
                    if (!string.IsNullOrEmpty(root))
                        result.Add(new Candidate(root, Kind,
                            $@"HKLM\...\GamingServices\PackageRepository\Root\...\{pkg} (Package {packageName})",
                            GameStore.Xbox, true));
                }
            }
            return result;
        }
    }
}
