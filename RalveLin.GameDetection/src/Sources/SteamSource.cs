/*
 * Finds Steam installs of Bannerlord in three passes. First it collects Steam root folders from
 * the registry and the default folder; each existing root counts as a library and contributes the
 * libraries listed in its libraryfolders.vdf files. Next each library's app manifest gives a
 * folder, or the default folder is used as a weak fallback. Finally the Uninstall key is read in
 * both registry views. Roots and libraries are deduplicated by normalized path in first-seen
 * order, so each keeps the origin text of the first source that named it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveLin.GameDetection.Abstractions;
using RalveLin.GameDetection.Parsing;

namespace RalveLin.GameDetection.Sources
{
    /// <summary>
    /// Steam app 261550. Steam roots come from the HKCU SteamPath value, the HKLM InstallPath value
    /// in both registry views and the default Steam folder; each root's libraryfolders.vdf lists
    /// further libraries, whose appmanifest_261550.acf names the install folder. The Uninstall
    /// registry key is read as well. Each store reports its own opinion.
    /// </summary>
    public sealed class SteamSource : IDiscoverySource
    {
        public DiscoverySource Kind => DiscoverySource.Steam;

        public IReadOnlyList<Candidate> Discover(DiscoveryContext ctx)
        {
            var result = new List<Candidate>();
            // A list of pairs is used instead of a dictionary because equality goes through
            // PathUtil.PathEquals and insertion order decides which origin survives.
            var steamRoots = new List<KeyValuePair<string, string>>();   // normalized path → origin description
            void AddRoot(string path, string origin)
            {
                // Registry values that are missing arrive as null and are dropped here when
                // Normalize yields null. A second spelling of an already known path is ignored.
                var n = PathUtil.Normalize(path);
                if (n is null || steamRoots.Any(r => PathUtil.PathEquals(r.Key, n))) return;
                steamRoots.Add(new KeyValuePair<string, string>(n, origin));
            }
            var libraries = new List<KeyValuePair<string, string>>();    // normalized path → origin
            void AddLibrary(string path, string origin)
            {
                var n = PathUtil.Normalize(path);
                if (n is null || libraries.Any(l => PathUtil.PathEquals(l.Key, n))) return;
                libraries.Add(new KeyValuePair<string, string>(n, origin));
            }

            // 1. Registry roots of Steam itself.
            AddRoot(ctx.RegString(RegistryHiveKind.CurrentUser, RegistryViewKind.Default,
                                  @"Software\Valve\Steam", "SteamPath"), @"HKCU\Software\Valve\Steam\SteamPath");
            // The Registry32 view of SOFTWARE\Valve\Steam is what 64-bit Windows stores under
            // WOW6432Node, which explains this origin text.
            AddRoot(ctx.RegString(RegistryHiveKind.LocalMachine, RegistryViewKind.Registry32,
                                  @"SOFTWARE\Valve\Steam", "InstallPath"), @"HKLM\SOFTWARE\WOW6432Node\Valve\Steam\InstallPath");
            AddRoot(ctx.RegString(RegistryHiveKind.LocalMachine, RegistryViewKind.Registry64,
                                  @"SOFTWARE\Valve\Steam", "InstallPath"), @"HKLM\SOFTWARE\Valve\Steam\InstallPath");
            // The default folder is added only if it exists. Registry roots are added unchecked
            // and tested in the loop below, so only those can produce the missing-folder hint.
            var pf86 = ctx.Env.GetFolder(KnownFolderKind.ProgramFilesX86);
            if (pf86 != null && ctx.Fs.DirectoryExists(PathUtil.Combine(pf86, "Steam")))
                AddRoot(PathUtil.Combine(pf86, "Steam"), "default Steam folder");

            foreach (var root in steamRoots)
            {
                if (!ctx.Fs.DirectoryExists(root.Key))
                {
                    ctx.Hints.Add($"Steam registry entry {root.Value} points to a missing folder: {root.Key}");
                    continue;
                }
                // The root itself is a library even when no vdf lists it, because Steam keeps its
                // first library inside its own folder.
                AddLibrary(root.Key, root.Value);
                // Both known locations of the list are read when present; duplicates they share
                // collapse in AddLibrary.
                foreach (var vdf in new[]
                {
                    PathUtil.Combine(root.Key, "steamapps", "libraryfolders.vdf"),
                    PathUtil.Combine(root.Key, "config", "libraryfolders.vdf")
                })
                {
                    if (!ctx.Fs.FileExists(vdf)) continue;
                    List<string> listed;
                    HashSet<string> containingApp;
                    // Like a damaged manifest below, a damaged list loses only its own libraries.
                    try { listed = ParseLibraryFolders(ctx.Fs.ReadAllText(vdf), out containingApp); } catch { continue; }
                    foreach (var lib in listed)
                    {
                        AddLibrary(lib, root.Value + " -> " + vdf);
                        // containingApp holds the same normalized strings as listed and compares
                        // ignoring case, so Contains matches here. The hint flags a library that
                        // claims the app but has no manifest.
                        if (containingApp.Contains(lib) && !ctx.Fs.FileExists(
                                PathUtil.Combine(lib, "steamapps", "appmanifest_261550.acf")))
                            ctx.Hints.Add($"Steam lists Bannerlord (app 261550) in library {lib} but its appmanifest is missing.");
                    }
                }
            }

            // 2. Each library: the manifest decides whether a matching folder exists.
            foreach (var lib in libraries)
            {
                var steamapps = PathUtil.Combine(lib.Key, "steamapps");
                var manifest = PathUtil.Combine(steamapps, "appmanifest_261550.acf");
                // A present manifest produces a strong candidate without checking that the folder
                // under common exists.
                if (ctx.Fs.FileExists(manifest))
                {
                    string installdir = null;
                    // A parse failure or a missing AppState or installdir leaves installdir null.
                    // The folder then falls back to the default install dir, and the description
                    // shows empty quotes.
                    try { installdir = Vdf.Parse(ctx.Fs.ReadAllText(manifest))["AppState"]?.GetString("installdir"); } catch { }
                    var folder = PathUtil.Combine(steamapps, "common", string.IsNullOrEmpty(installdir) ? BannerlordConstants.SteamDefaultInstallDir : installdir);
                    result.Add(new Candidate(folder, Kind,
                        lib.Value + " -> library " + lib.Key + " -> appmanifest_261550.acf installdir \"" + installdir + "\"",
                        GameStore.Steam, true));
                    // Skipping the default-folder check means each library yields at most one
                    // candidate in this pass.
                    continue;
                }
                // No manifest: Steam's well-known default folder is an observation, not truth.
                var def = PathUtil.Combine(steamapps, "common", BannerlordConstants.SteamDefaultInstallDir);
                // Without a manifest, only an existing default folder is reported, and only as
                // weak.
                if (ctx.Fs.DirectoryExists(def))
                    result.Add(new Candidate(def, Kind,
                        lib.Value + " -> library " + lib.Key + " -> default folder (no appmanifest_261550.acf)",
                        GameStore.Steam, false));
            }

            // 3. Uninstall registry key(s).
            foreach (RegistryViewKind view in new[] { RegistryViewKind.Registry64, RegistryViewKind.Registry32 })
            {
                // The same key is read in both views, so one install can yield two candidates that
                // differ only by the view shown in the description.
                var keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 261550";
                var loc = ctx.RegString(RegistryHiveKind.LocalMachine, view, keyPath, "InstallLocation");
                if (!string.IsNullOrEmpty(loc))
                    result.Add(new Candidate(loc, Kind, $@"HKLM\{keyPath}\InstallLocation ({view})", GameStore.Steam, true));
            }
            return result;
        }

        /// <summary>libraryfolders.vdf: "path" per library, "apps" keyed by app id.</summary>
        public static List<string> ParseLibraryFolders(string text, out HashSet<string> librariesListingBannerlord)
        {
            // Case-insensitive, so membership tests agree with Windows path spelling.
            librariesListingBannerlord = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            var root = Vdf.Parse(text);
            // The first child of the root is taken as the libraryfolders object; empty text or a
            // root without children returns an empty list.
            var folders = root.Children.Count > 0 ? root.Children[0].Value : null;   // the single top-level object ("libraryfolders")
            if (folders is null) return list;
            foreach (var entry in folders.Children)
            {
                // Only digit-named entries describe libraries; any other key at this level is
                // skipped.
                if (!entry.Key.All(char.IsDigit)) continue;
                // An entry whose value is a plain string is taken as the path itself; otherwise
                // the object's "path" field is read.
                var path = entry.Value.Value ?? entry.Value.GetString("path");
                path = PathUtil.Normalize(path);
                if (path is null) continue;
                list.Add(path);
                // A library counts as listing the game only when it has an apps object with a
                // child named by the Steam app id.
                var apps = entry.Value["apps"];
                if (apps != null && apps[BannerlordConstants.SteamAppId] != null)
                    librariesListingBannerlord.Add(path);
            }
            return list;
        }
    }
}
