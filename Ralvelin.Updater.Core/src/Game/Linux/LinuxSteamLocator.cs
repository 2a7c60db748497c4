using RalveLin.GameDetection.Parsing;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using RalveLin.GameDetection;

namespace Ralvelin.Updater.Core.Game.Linux
{
    /// <summary>
    /// Steam on Linux: per-user install, every library the libraryfolders.vdf of a Steam folder names, extra
    /// libraries a disk-scan mount root holds by name, the native install or the flatpak and snap sandbox
    /// installs, and the Proton prefix when it exists.
    /// </summary>
    public sealed class LinuxSteamLocator : IGameLocator
    {
        /// <summary>
        /// Flatpak Steam keeps its data under ~/.var/app/&lt;this id&gt;, so the sandbox candidate
        /// paths are built from it.
        /// </summary>
        public const string FlatpakId = "com.valvesoftware.Steam";
        /// <summary>
        /// Removable drives and manual mounts usually sit under these roots; only their direct
        /// folders and one level below are scanned.
        /// </summary>
        public static readonly string[] DefaultMountRoots = new[] { "/run/media", "/media", "/mnt" };

        /// <summary>
        /// Validate climbs at most this many parents from the chosen path, so picking a file deep
        /// inside the install (a bin or module file) still finds the game root.
        /// </summary>
        private const int MaxLevelsUp = 6;

        private readonly IFileSystem _fs;
        private readonly Func<string, string> _env;
        private readonly Func<string, string> _resolve;
        private readonly IReadOnlyList<string> _mountRoots;

        /// <summary>Tests turn this off: probing the host's real Mods folder would make a fixture depend on who runs it.</summary>
        private readonly bool _probeWritable;

        /// <param name="home">Home directory; null takes $HOME then the profile folder.</param>
        /// <param name="environment">Environment reader the Steam root candidates are computed from; null takes the process environment.</param>
        /// <param name="mountRoots">Roots whose direct folders are looked for SteamLibrary: null means the default
        /// mount roots, an empty list scans none.</param>
        /// <param name="fs">The file system used; null takes the real one.</param>
        /// <param name="resolveLinks">Resolves symlinks; null takes a real realpath, tests inject a fake one.</param>
        /// <param name="probeWritable">True so an installed copy reports whether the folder can be written to; tests turn it off.</param>
        public LinuxSteamLocator(string? home = null, Func<string, string?>? environment = null,
            IEnumerable<string>? mountRoots = null, IFileSystem? fs = null,
            Func<string, string>? resolveLinks = null, bool probeWritable = true)
        {
            _env = environment ?? Environment.GetEnvironmentVariable;
            // HOME wins over the profile folder so an injected environment in tests decides the
            // home without touching the real user.
            Home = home ?? _env("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            _mountRoots = (mountRoots ?? DefaultMountRoots).ToList();
            _fs = fs ?? new RealFileSystem();
            _resolve = resolveLinks ?? RealPath;
            _probeWritable = probeWritable;
        }

        public string Home { get; }

        /// <summary>Every directory that could hold a Steam folder: $XDG_DATA_HOME first (it overrides the default),
        /// then the default, installed-copy, flatpak and snap ones, distinct and never null.</summary>
        public IReadOnlyList<string> SteamRootCandidates()
        {
            var roots = new List<string>();
            var xdg = _env("XDG_DATA_HOME");
            if (!string.IsNullOrEmpty(xdg))
                roots.Add(Path.Combine(xdg, "Steam"));
            if (!string.IsNullOrEmpty(Home))
            {
                roots.Add(Path.Combine(Home, ".local", "share", "Steam"));
                roots.Add(Path.Combine(Home, ".steam", "steam"));
                roots.Add(Path.Combine(Home, ".steam", "root"));
                roots.Add(Path.Combine(Home, ".steam", "debian-installation"));
                roots.Add(Path.Combine(Home, ".var", "app", FlatpakId, "data", "Steam"));
                roots.Add(Path.Combine(Home, ".var", "app", FlatpakId, ".local", "share", "Steam"));
                roots.Add(Path.Combine(Home, "snap", "steam", "common", ".local", "share", "Steam"));
            }
            // Ordinal because Linux paths are case sensitive; two spellings differing only in case
            // are different folders.
            return roots.Distinct(StringComparer.Ordinal).ToList();
        }

        public GameSearch FindAll()
        {
            var report = new StringBuilder();
            report.AppendLine("Linux Steam search, home " + Home);
            // Roots are resolved symlink targets, so ~/.steam/steam and ~/.local/share/Steam
            // pointing at one folder count once.
            var roots = SteamRoots(report);
            var libraries = Libraries(roots, report);
            var search = new GameSearch();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var lib in libraries)
            {
                var target = FromLibrary(lib.Path, roots, report);
                if (target == null)
                    continue;
                // Two libraries can reach one install (a symlink, a drive seen twice); the resolved root lists it once.
                if (!seen.Add(_resolve(target.Root)))
                {
                    report.AppendLine("  (same install as one already found)");
                    continue;
                }
                target.Evidence = "Steam library " + lib.Path + " (" + lib.Source + ")";
                search.Found.Add(target);
            }
            search.Message = search.Found.Count > 0
                ? "Found Bannerlord in " + search.Found.Count + " place" + (search.Found.Count == 1 ? "" : "s") + "."
                : "Bannerlord was not found in your Steam libraries (" + roots.Count + " Steam folder"
                  + (roots.Count == 1 ? "" : "s") + ", " + libraries.Count + " librar" + (libraries.Count == 1 ? "y" : "ies") + " looked at). "
                  + "Start the updater with --game \"<folder of Mount & Blade II Bannerlord>\" (the folder that holds bin and Modules).";
            report.AppendLine(search.Message);
            search.ReportForLog = report.ToString();
            return search;
        }

        public GameSearch Validate(string path)
        {
            var search = new GameSearch();
            var report = new StringBuilder();
            report.AppendLine("Linux check of a chosen folder: " + path);
            string? full = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var p = path.Trim();
                    // Expand a leading ~ explicitly; ~user forms are not home shorthands and are left to the
                    // existence check below, which simply names the folder as missing.
                    if (p == "~" || p.StartsWith("~/", StringComparison.Ordinal))
                        p = Path.Combine(Home ?? "", p.Length > 2 ? p.Substring(2) : "");
                    full = Path.GetFullPath(p);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                full = null;
            }
            string candidate;
            if (full != null && _fs.FileExists(full))
                candidate = Path.GetDirectoryName(full)!;
            else if (full != null && _fs.DirectoryExists(full))
                candidate = full;
            else
                candidate = null!;
            if (candidate == null)
            {
                search.Message = "This folder or file does not exist: " + (path ?? "(none)") + ".";
            }
            else
            {
                string? dir = candidate;
                // With i from 0 to MaxLevelsUp inclusive, the chosen folder plus up to six
                // ancestors are tried; the walk also stops at the filesystem root, where Parent
                // returns null.
                for (int i = 0; i <= MaxLevelsUp && dir != null; i++, dir = Parent(dir))
                {
                    var target = AsGame(dir, report);
                    if (target == null)
                        continue;
                    target.Store = StoreOf(target);
                    target.Evidence = "chosen folder " + path;
                    if (target.Store == GameStore.Steam)
                        AddProton(target, SteamAppsAbove(target.Root), SteamRoots(new StringBuilder()), report);
                    search.Found.Add(target);
                    break;
                }
                search.Message = search.Found.Count > 0
                    ? "Bannerlord found in " + search.Found[0].Root + "."
                    : "No Bannerlord installation in " + path + ". Pick the folder that holds bin and Modules (usually .../steamapps/common/Mount & Blade II Bannerlord).";
            }
            report.AppendLine(search.Message);
            search.ReportForLog = report.ToString();
            return search;
        }

        /// <summary>Every candidate that is a Steam folder, resolved and distinct, with the rest said in the log so a
        /// wrong answer is readable.</summary>
        private List<string> SteamRoots(StringBuilder report)
        {
            var roots = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var candidate in SteamRootCandidates())
            {
                if (!_fs.DirectoryExists(candidate))
                    continue;
                var resolved = _resolve(candidate);
                if (!IsSteamRoot(resolved))
                {
                    report.AppendLine("  " + candidate + ": no steamapps folder");
                    continue;
                }
                if (!seen.Add(resolved))
                {
                    report.AppendLine("  " + candidate + " = " + resolved + " (already listed)");
                    continue;
                }
                report.AppendLine("  Steam folder: " + candidate + (resolved != candidate ? " -> " + resolved : ""));
                roots.Add(resolved);
            }
            if (roots.Count == 0)
                report.AppendLine("  no Steam folder found");
            return roots;
        }

        private bool IsSteamRoot(string dir) =>
            Child(dir, "steamapps", directory: true) != null
            || Child(Child(dir, "config", directory: true), "libraryfolders.vdf", directory: false) != null;

        /// <summary>Every library worth looking in: each Steam folder itself plus every library the vdf of any Steam
        /// folder names, plus the folders the disk scan turned up, each when that folder exists.</summary>
        private List<Library> Libraries(List<string> roots, StringBuilder report)
        {
            var libs = new List<Library>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var root in roots)
            {
                Add(root, "Steam folder");
                // Both vdf locations are read because Steam has kept libraryfolders.vdf under
                // steamapps and under config; duplicates fall out in Add.
                foreach (var vdf in new[] { Child(Child(root, "steamapps", directory: true), "libraryfolders.vdf", directory: false),
                    Child(Child(root, "config", directory: true), "libraryfolders.vdf", directory: false) })
                {
                    if (vdf == null)
                        continue;
                    foreach (var path in LibraryPaths(vdf, report))
                        Add(path, "libraryfolders.vdf");
                }
            }
            foreach (var mountRoot in _mountRoots)
            {
                foreach (var dir in Dirs(mountRoot))
                {
                    foreach (var candidate in LibraryCandidates(dir))
                        Add(candidate, "drive " + mountRoot);
                    foreach (var sub in Dirs(dir))
                    {
                        foreach (var candidate in LibraryCandidates(sub))
                            Add(candidate, "drive " + mountRoot);
                    }
                }
            }
            return libs;

            void Add(string path, string source)
            {
                if (string.IsNullOrWhiteSpace(path))
                    return;
                string resolved;
                // Paths from a vdf are untrusted text, so a malformed one is dropped rather than
                // aborting the whole search.
                try { resolved = _resolve(Path.GetFullPath(path)); }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return; }
                // Seen is keyed on the resolved path so a library named by the vdf and found again
                // by the drive scan is listed once, under the first source.
                if (!_fs.DirectoryExists(resolved) || !seen.Add(resolved))
                    return;
                libs.Add(new Library { Path = resolved, Source = source });
                report.AppendLine("  library: " + resolved + " (" + source + ")");
            }
        }

        /// <summary>The directory itself when it holds steamapps, and its SteamLibrary folder when that holds one,
        /// the spelling Steam's library-add page suggests.</summary>
        private IEnumerable<string> LibraryCandidates(string dir)
        {
            if (Child(dir, "steamapps", true) != null)
            {
                yield return dir;
            }
            var library = Child(dir, "SteamLibrary", true);
            if (library != null && Child(library, "steamapps", true) != null)
                yield return library;
        }

        /// <summary>Libraries named by a libraryfolders.vdf: each numbered entry, either a bare path or a block with
        /// a "path" key. Read failures are logged and yield nothing.</summary>
        internal IEnumerable<string> LibraryPaths(string vdfFile, StringBuilder report)
        {
            var paths = new List<string>();
            try
            {
                string text;
                using (var s = _fs.OpenRead(vdfFile))
                using (var r = new StreamReader(s, Encoding.UTF8))
                    text = r.ReadToEnd();
                var root = Vdf.Parse(text)["libraryfolders"];
                if (root == null)
                {
                    report?.AppendLine("  " + vdfFile + ": no libraryfolders block");
                    return paths;
                }
                // Only the numbered entries hold paths; the folder's own keys (contentstatsid and the like) do not.
                foreach (var entry in root.Children)
                {
                    // Old vdf files hold "1" "path" as a bare value, newer ones a block with a
                    // path key; the bare value is tried first.
                    var path = entry.Value.Value ?? entry.Value.GetString("path");
                    // Example: keys "0" and "1" are kept, while "contentstatsid" is skipped even
                    // if it carries a value.
                    if (!string.IsNullOrWhiteSpace(path) && entry.Key.All(char.IsDigit))
                        paths.Add(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                report?.AppendLine("  " + vdfFile + ": unreadable (" + ex.Message + ")");
            }
            return paths;
        }

        /// <summary>The Bannerlord install a Steam library holds, in the folder the manifest names (Steam allows a
        /// custom install folder) when it reads, else the default folder. A library folder with no steamapps sub,
        /// or a game folder gone, yields nothing.</summary>
        private GameTarget? FromLibrary(string lib, List<string> roots, StringBuilder report)
        {
            var steamApps = Child(lib, "steamapps", directory: true);
            if (steamApps == null)
                return null;
            string? installDir = null;
            // 261550 is the Steam app id the manifest file is named after, the same id the Proton
            // compatdata folder uses.
            var manifest = Child(steamApps, "appmanifest_261550.acf", directory: false);
            if (manifest != null)
            {
                try
                {
                    string text;
                    using (var s = _fs.OpenRead(manifest))
                    using (var r = new StreamReader(s, Encoding.UTF8))
                        text = r.ReadToEnd();
                    installDir = Vdf.Parse(text)["AppState"]?.GetString("installdir");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    report.AppendLine("  " + manifest + ": unreadable (" + ex.Message + ")");
                }
            }
            var common = Child(steamApps, "common", directory: true);
            string? gameDir = null;
            // The installdir value comes from a file on disk, so it must be a single safe segment;
            // anything like ../ falls back to the default folder name.
            if (!string.IsNullOrWhiteSpace(installDir) && RelativePath.IsSafeSegment(installDir!))
                gameDir = Child(common, installDir!, directory: true);
            gameDir ??= Child(common, "Mount & Blade II Bannerlord", directory: true);
            if (gameDir == null)
            {
                if (manifest != null)
                    report.AppendLine("  " + lib + ": appmanifest_261550.acf present but the game folder is missing");
                return null;
            }
            var target = AsGame(gameDir, report);
            if (target == null)
                return null;
            target.Store = GameStore.Steam;
            AddProton(target, steamApps, roots, report);
            return target;
        }

        /// <summary>A game folder is a Bannerlord install only with both the executable and the native submodule;
        /// the folder names come from the files on disk.</summary>
        private GameTarget? AsGame(string dir, StringBuilder report)
        {
            var bin = Child(Child(dir, "bin", directory: true), "Win64_Shipping_Client", directory: true);
            var exe = Child(bin, "Bannerlord.exe", directory: false);
            var modules = Child(dir, "Modules", directory: true);
            var native = Child(Child(modules, "Native", directory: true), "SubModule.xml", directory: false);
            // Both files are required, so a folder holding only leftover modules or only binaries
            // is not mistaken for an install.
            if (exe == null || native == null)
                return null;
            var target = new GameTarget
            {
                Root = dir,
                ModulesPath = modules!,
                Store = GameStore.Unknown,
                BinFolderName = "Win64_Shipping_Client",
                GameVersion = ReadVersion(Child(bin, "Version.xml", directory: false), native),
            };
            // A write probe tells a read-only copy before startup fails on it.
            if (_probeWritable)
            {
                var probe = _fs.ProbeWritable(modules!);
                target.Writable = probe.Writable;
                if (!probe.Writable)
                    target.Warnings.Add("The Modules folder cannot be written: " + probe.Detail);
            }
            // Child matches case-insensitively as a fallback, so the folder found may be spelled
            // differently; on Linux that matters for paths built with the exact name.
            if (!string.Equals(Path.GetFileName(modules!), "Modules", StringComparison.Ordinal))
                target.Warnings.Add("The Modules folder is named \"" + Path.GetFileName(modules!) + "\" on disk.");
            report.AppendLine("  game: " + dir + " (version " + (target.GameVersion ?? "unknown")
                + ", writable " + (target.Writable?.ToString() ?? "not tested") + ")");
            return target;
        }

        private string? ReadVersion(string? versionXml, string nativeSubModule)
        {
            try
            {
                if (versionXml != null)
                {
                    var v = VersionFiles.ReadGameVersionXml(ReadText(versionXml));
                    if (!string.IsNullOrWhiteSpace(v))
                        return v;
                }
                // The Native SubModule version is the fallback when Version.xml is absent or
                // yields no version.
                return VersionFiles.ReadSubModuleVersion(ReadText(nativeSubModule));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        private string ReadText(string file)
        {
            using (var s = _fs.OpenRead(file))
            using (var r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        private GameStore StoreOf(GameTarget t)
        {
            var native = Child(t.ModulesPath, "Native", directory: true);
            // A path ending in steamapps/common/<game> counts as Steam even without the
            // steam.target marker, and Steam is tested before GOG and Epic.
            if (Child(native, "steam.target", directory: false) != null || SteamAppsAbove(t.Root) != null)
                return GameStore.Steam;
            if (Child(native, "gog.target", directory: false) != null)
                return GameStore.Gog;
            if (Child(native, "epic.target", directory: false) != null)
                return GameStore.Epic;
            return GameStore.Unknown;
        }

        /// <summary>The steamapps a Bannerlord install sits in when the path ends .../steamapps/common/&lt;game>,
        /// the shape nearly every Steam install has; otherwise null.</summary>
        private static string? SteamAppsAbove(string root)
        {
            var common = Parent(root);
            var steamApps = common == null ? null : Parent(common);
            if (steamApps == null
                || !string.Equals(Path.GetFileName(common), "common", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetFileName(steamApps), "steamapps", StringComparison.OrdinalIgnoreCase))
                return null;
            return steamApps;
        }

        /// <summary>Records the first Proton prefix the game's own steamapps or a Steam folder's steamapps holds,
        /// with its LauncherData.xml when present; nothing is recorded when none exists.</summary>
        private void AddProton(GameTarget t, string? gameSteamApps, IEnumerable<string> roots, StringBuilder report)
        {
            var candidates = new List<string>();
            if (gameSteamApps != null)
                candidates.Add(gameSteamApps);
            // The game's own steamapps is tried first; the Steam folders follow in root order, and
            // the first prefix found wins.
            candidates.AddRange(roots.Select(r => Child(r, "steamapps", directory: true)).Where(x => x != null)!);
            foreach (var candidate in candidates)
            {
                var prefix = Child(Child(Child(candidate, "compatdata", directory: true), BannerlordConstants.SteamAppId, directory: true), "pfx", directory: true);
                if (prefix == null)
                    continue;
                t.ProtonPrefix = prefix;
                var launcherData = Path.Combine(prefix, "drive_c", "users", "steamuser", "Documents", "Mount and Blade II Bannerlord", "Configs", "LauncherData.xml");
                if (_fs.FileExists(launcherData))
                    t.LauncherDataPath = launcherData;
                report.AppendLine("  Proton prefix: " + prefix);
                return;
            }
        }

        /// <summary>A direct child of dir by exact name, falling back to any letter case when no exact match
        /// exists. Null when absent or unreadable.</summary>
        internal string? Child(string? dir, string name, bool directory)
        {
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name))
                return null;
            List<string> entries;
            try
            {
                if (!_fs.DirectoryExists(dir!))
                    return null;
                entries = (directory ? _fs.EnumerateDirectories(dir!) : _fs.EnumerateFiles(dir!, recursive: false)).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
            // Exact case is preferred so a folder holding both "Modules" and "modules" returns the
            // exact one; the case-insensitive pass covers copies renamed on disk.
            return entries.FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.Ordinal))
                ?? entries.FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase));
        }

        private IEnumerable<string> Dirs(string dir)
        {
            try
            {
                return _fs.DirectoryExists(dir) ? _fs.EnumerateDirectories(dir).ToList() : new List<string>();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new List<string>();
            }
        }

        private static string? Parent(string dir)
        {
            // Trailing separators are trimmed first, otherwise GetDirectoryName("/a/b/") would
            // return "/a/b" instead of "/a".
            var up = Path.GetDirectoryName(OsPath.TrimEndSeparators(dir));
            // An empty result means dir was a root, which ends parent walks.
            return string.IsNullOrEmpty(up) ? null : up;
        }

        /// <summary>Resolves symlinks to one real path, so a symlinked home and a library reached two ways compare equal.</summary>
        public static string RealPath(string path)
        {
            var full = Path.GetFullPath(path);
            if (OsPath.IsWindows)
                return OsPath.TrimEndSeparators(full);
            var resolved = IntPtr.Zero;
            try
            {
                // Passing null makes libc allocate the result buffer, which is released by free in
                // the finally block.
                resolved = realpath(full, IntPtr.Zero);
                // realpath fails for a missing path or a broken link; the unresolved full path is
                // used instead so the search continues.
                if (resolved == IntPtr.Zero)
                    return OsPath.TrimEndSeparators(full);
                return Marshal.PtrToStringAnsi(resolved) ?? OsPath.TrimEndSeparators(full);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // Without libc (another runtime host) links are simply not resolved; deduplication
                // then relies on the plain paths.
                return OsPath.TrimEndSeparators(full);
            }
            finally
            {
                if (resolved != IntPtr.Zero)
                    free(resolved);
            }
        }

        [DllImport("libc", SetLastError = true, EntryPoint = "realpath")]
        private static extern IntPtr realpath(string path, IntPtr resolved);

        [DllImport("libc", EntryPoint = "free")]
        private static extern void free(IntPtr p);

        private sealed class Library
        {
            public string Path = null!;
            public string Source = null!;
        }
    }
}
