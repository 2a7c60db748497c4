using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalveLin.GameDetection.Abstractions;
using RalveLin.GameDetection.Parsing;

namespace RalveLin.GameDetection.Sources
{
    /// <summary>
    /// Installations pinned to the Start menu / desktop. A shortcut to the game directly (or a
    /// file:// internet shortcut to it) is claimed by itself.
    ///
    /// A shortcut into a launcher (Steam / Epic / GOG Galaxy) still has to be confirmed against
    /// the launcher's own source because Bannerlord may be pinned even though the game is no
    /// longer installed. The launcher source is run here; only its claimed hits are kept,
    /// otherwise a hint is recorded.
    /// </summary>
    public sealed class ShortcutSource : IDiscoverySource
    {
        /// <summary>
        /// The roots count as depth 0, so folders up to four levels below each desktop or Start
        /// menu root are walked. Shortcuts at the deepest level are still read.
        /// </summary>
        private const int MaxDepth = 4;

        public DiscoverySource Kind { get { return DiscoverySource.Shortcut; } }

        public IReadOnlyList<Candidate> Discover(DiscoveryContext ctx)
        {
            var results = new List<Candidate>();
            // User and common folders can resolve to the same path. Deduplicating them stops
            // duplicate candidates and repeated store lookups. A folder that is unavailable comes
            // back null and is dropped.
            var roots = new[]
            {
                KnownFolderKind.UserDesktop, KnownFolderKind.CommonDesktop,
                KnownFolderKind.UserStartMenu, KnownFolderKind.CommonStartMenu,
            }
            .Select(k => ctx.Env.GetFolder(k))
            .Where(f => f != null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

            foreach (var root in roots)
                Walk(ctx, root, 0, results);
            return results;
        }

        private void Walk(DiscoveryContext ctx, string dir, int depth, List<Candidate> list)
        {
            foreach (var lnk in ctx.Fs.EnumerateFiles(dir, "*.lnk"))
            {
                // This is computed before resolving so that a broken shortcut is reported only
                // when its file name looks like the game. Other broken shortcuts are skipped
                // silently.
                bool nameMatch = BannerlordConstants.MatchesName(PathUtil.GetFileName(lnk));
                var target = ctx.System.Shortcuts.Resolve(lnk);
                if (target.Error != null || target.TargetPath == null)
                {
                    if (nameMatch)
                        ctx.Rejections.Add(new RejectedCandidate(lnk, Kind, "shortcut " + lnk,
                            RejectionReason.ShortcutUnreadable,
                            "The shortcut could not be read: " + target.Error));
                    continue;
                }

                string targetName = PathUtil.GetFileName(target.TargetPath);
                bool targetIsGame = BannerlordConstants.IsGameExecutableName(targetName);
                // The launcher check runs before the name check. A launcher shortcut named after
                // the game must never be claimed by itself; only the store lookup can confirm it.
                GameStore store = StoreFromLauncherShortcut(targetName, target.Arguments);
                if (store != GameStore.Unknown)
                {
                    // TrimEnd removes the trailing space left when there are no arguments.
                    StoreLookup(ctx, store, ("shortcut " + lnk + " -> " + target.TargetPath + " " +
                                    target.Arguments).TrimEnd(), list);
                }
                else if ((nameMatch || targetIsGame) && !IsLauncher(targetName))
                {
                    list.Add(new Candidate(target.TargetPath, Kind,
                        "shortcut " + lnk + " -> " + target.TargetPath, GameStore.Unknown, true));
                }
            }

            foreach (var url in ctx.Fs.EnumerateFiles(dir, "*.url"))
            {
                string link;
                // Unlike .lnk files, unreadable or malformed .url files are skipped without
                // recording a rejection.
                try { link = UrlShortcutFile.ReadUrl(ctx.Fs.ReadAllText(url)); }
                catch { continue; }
                if (link == null) continue;

                var store = StoreFromUrl(link, PathUtil.GetFileName(url));
                if (store != GameStore.Unknown)
                {
                    StoreLookup(ctx, store, "internet shortcut " + url + " (" + link + ")", list);
                    continue;
                }

                // file:// shortcuts pointing at the game executable or named after the game.
                if (link.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    Uri uri;
                    string path = Uri.TryCreate(link, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : null;
                    if (path != null && (BannerlordConstants.IsGameExecutableName(PathUtil.GetFileName(path)) ||
                                         BannerlordConstants.MatchesName(PathUtil.GetFileName(url))))
                    {
                        list.Add(new Candidate(path, Kind,
                            "internet shortcut " + url + " -> " + link, GameStore.Unknown, true));
                    }
                }
            }

            // This directory's files are processed before the depth check, so the last level is
            // scanned but not descended into.
            if (depth >= MaxDepth) return;
            foreach (var sub in ctx.Fs.EnumerateDirectories(dir))
                Walk(ctx, sub, depth + 1, list);
        }

        /// <summary>URL-scheme launch entry (steam://rungameid/261550, com.epicgames.launcher://...).</summary>
        internal static GameStore StoreFromUrl(string link, string shortcutName)
        {
            // A Steam link needs the id as a whole number. An Epic link qualifies through the
            // marker text, or when the unescaped link plus the shortcut's file name matches the
            // game name.
            if (string.IsNullOrEmpty(link)) return GameStore.Unknown;
            if (link.StartsWith("steam://", StringComparison.OrdinalIgnoreCase) && ContainsId(link, BannerlordConstants.SteamAppId))
                return GameStore.Steam;
            if (link.StartsWith("com.epicgames.launcher://", StringComparison.OrdinalIgnoreCase))
            {
                if (link.IndexOf(BannerlordConstants.EpicAppName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    BannerlordConstants.MatchesName(Uri.UnescapeDataString(link) + " " + shortcutName))
                    return GameStore.Epic;
            }
            if (link.StartsWith("goggalaxy://", StringComparison.OrdinalIgnoreCase) &&
                BannerlordConstants.GogIds.Any(g => ContainsId(link, g)))
                return GameStore.Gog;
            return GameStore.Unknown;
        }

        /// <summary>The classic .lnk form: "C:\Steam\steam.exe" steam://rungameid/261550-style args.</summary>
        internal static GameStore StoreFromLauncherShortcut(string targetFileName, string arguments)
        {
            // With no arguments the launcher opens without a game, so the shortcut is not tied to
            // any store.
            if (string.IsNullOrEmpty(arguments) || string.IsNullOrEmpty(targetFileName))
                return GameStore.Unknown;

            if (string.Equals(targetFileName, "steam.exe", StringComparison.OrdinalIgnoreCase) &&
                ContainsId(arguments, BannerlordConstants.SteamAppId))
                return GameStore.Steam;

            if (targetFileName.StartsWith("EpicGamesLauncher", StringComparison.OrdinalIgnoreCase))
            {
                string format = arguments.Trim().Trim('"');
                // The shortcut name is passed empty, so only the argument text decides.
                return StoreFromUrl(format, string.Empty) == GameStore.Epic ? GameStore.Epic : GameStore.Unknown;
            }

            if (targetFileName.StartsWith("GalaxyClient", StringComparison.OrdinalIgnoreCase) &&
                BannerlordConstants.GogIds.Any(id => ContainsId(arguments, id)))
                return GameStore.Gog;

            return GameStore.Unknown;
        }

        /// <summary>The launchers that StoreFromLauncherShortcut knows; their own path is never the game.</summary>
        private static bool IsLauncher(string targetFileName)
        {
            return targetFileName != null &&
                   (string.Equals(targetFileName, "steam.exe", StringComparison.OrdinalIgnoreCase) ||
                    targetFileName.StartsWith("EpicGamesLauncher", StringComparison.OrdinalIgnoreCase) ||
                    targetFileName.StartsWith("GalaxyClient", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The id must not be flanked by digits. "rungameid/261550" matches, but "2615501" and
        /// "1261550" do not. After a rejected hit the search resumes past it.
        /// </summary>
        private static bool ContainsId(string text, string id)
        {
            int i = 0;
            while ((i = text.IndexOf(id, i, StringComparison.Ordinal)) >= 0)
            {
                bool validStart = i == 0 || !char.IsDigit(text[i - 1]);
                bool validEnd = i + id.Length >= text.Length || !char.IsDigit(text[i + id.Length]);
                if (validStart && validEnd) return true;
                i += id.Length;
            }
            return false;
        }

        /// <summary>
        /// Every call runs the store's full source again. Only hits that the store itself claims
        /// are kept, retagged with this source's Kind and the shortcut origin.
        /// </summary>
        private void StoreLookup(DiscoveryContext ctx, GameStore store, string origin, List<Candidate> list)
        {
            IDiscoverySource src;
            switch (store)
            {
                case GameStore.Steam: src = new SteamSource(); break;
                case GameStore.Epic: src = new EpicSource(); break;
                case GameStore.Gog: src = new GogSource(); break;
                default: return;
            }

            IReadOnlyList<Candidate> found;
            // A failing store lookup becomes a hint, and the shortcut walk continues.
            try { found = src.Discover(ctx); }
            catch (Exception ex)
            {
                ctx.Hints.Add(string.Format("{0}: {1} lookup failed: {2}", origin, store, ex.Message));
                return;
            }

            var confirmed = found.Where(c => c.Claimed).ToList();
            // A pinned shortcut can outlive the install, so when there is no claimed hit only a
            // hint is added, never a candidate.
            if (confirmed.Count == 0)
            {
                ctx.Hints.Add(string.Format(
                    "{0} shortcut to Bannerlord found ({1}), but {2} does not list an installed " +
                    "copy (uninstalled, or installed for another Windows user?).",
                    store, origin, store));
                return;
            }

            foreach (var c in confirmed)
                list.Add(new Candidate(c.Path, Kind,
                    string.Format("{0} -> {1} lookup: {2}", origin, store, c.Detail), store, true));
        }
    }
}
