using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalveLin.GameDetection;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.IO;

namespace Ralvelin.Updater.Core.Game
{
    /// <summary>Another copy of one of our modules, besides the one we install.</summary>
    public sealed class DuplicateModule
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Where { get; set; }
        /// <summary>True when the folder sits in the Steam Workshop download area rather than in Modules.</summary>
        public bool IsWorkshop { get; set; }
        public string WorkshopItem { get; set; }

        public string WorkshopPageUrl
        {
            get
            {
                if (!IsWorkshop || string.IsNullOrEmpty(WorkshopItem)) return null;
                if (!WorkshopItem.All(char.IsDigit)) return null;   // a directory named "workshop" is not an item id
                return "steam://url/CommunityFilePage/" + WorkshopItem;
            }
        }

        /// <summary>Advice for the UI; path-bearing, so render it sanitized.</summary>
        public string Advice
        {
            get
            {
                // The Workshop wording omits the path. The plain-copy wording includes Path, which
                // is why the summary asks for sanitized rendering.
                if (IsWorkshop)
                {
                    return Id + " is also subscribed on the Steam Workshop (" + Where + "). The game uses the copy "
                         + "installed by the updater, so we recommend unsubscribing: the launcher then lists the mod "
                         + "once, and an older Workshop copy can never get in the way. Nothing is downloaded again.";
                }
                return "Another copy of " + Id + " exists: " + Path + " (" + Where + "). In the launcher, make sure "
                     + "only ONE " + Id + " is ticked, or remove/unsubscribe the other copy, otherwise the game may "
                     + "load the wrong version.";
            }
        }

        public override string ToString() => Id + " also in " + Path + " (" + Where + ")";
    }

    public static class SteamWorkshop
    {
        /// <summary>Steam Workshop download area, only for Steam installs and only if it really exists.</summary>
        public static List<string> ContentFolders(IFileSystem fs, GameTarget game)
        {
            var list = new List<string>();
            if (game == null || game.Store != GameStore.Steam || string.IsNullOrEmpty(game.Root)) return list;
            try
            {
                // Bannerlord sits in ...\steamapps\common\<game>; steamapps is two levels up.
                var trimmed = game.Root.TrimEnd('\\', '/');
                // Trailing separators are trimmed first. Otherwise GetDirectoryName would return
                // the root itself instead of its parent.
                var common = Path.GetDirectoryName(trimmed);
                var steamapps = common == null ? null : Path.GetDirectoryName(common);
                // A root too close to the drive top has no grandparent, so no Workshop folder is
                // searched.
                if (steamapps == null) return list;
                var content = Path.Combine(steamapps, "workshop", "content", BannerlordConstants.SteamAppId);
                if (fs.DirectoryExists(content)) list.Add(content);
            }
            catch (ArgumentException) { }
            return list;
        }

        /// <summary>The per-item folders under one Workshop content folder.</summary>
        public static List<string> Items(IFileSystem fs, string contentFolder)
        {
            return SafeDirs(fs, contentFolder);
        }

        /// <summary>A Workshop item can be a module folder itself or a collection of several; handle both.</summary>
        public static List<string> ModuleFolders(IFileSystem fs, string itemFolder)
        {
            var list = new List<string>();
            // The item folder and each direct subfolder are each checked for SubModule.xml. Deeper
            // nesting is not searched.
            if (fs.FileExists(Path.Combine(itemFolder, "SubModule.xml"))) list.Add(itemFolder);
            foreach (var sub in SafeDirs(fs, itemFolder))
            {
                if (fs.FileExists(Path.Combine(sub, "SubModule.xml"))) list.Add(sub);
            }
            return list;
        }

        /// <summary>The subfolders of a folder; empty when it is missing or unreadable.</summary>
        internal static List<string> SafeDirs(IFileSystem fs, string dir)
        {
            try
            {
                return fs.DirectoryExists(dir) ? fs.EnumerateDirectories(dir).ToList() : new List<string>();
            }
            catch (IOException) { return new List<string>(); }
            catch (UnauthorizedAccessException) { return new List<string>(); }
        }
    }

    public static class DuplicateModuleScanner
    {
        /// <summary>
        /// Finds other copies of our modules: in Modules under a different folder name, and in the Steam
        /// Workshop download area. Our own folder inside Modules is not reported.
        /// Detection never modifies anything.
        /// </summary>
        public static List<DuplicateModule> Scan(IFileSystem fs, GameTarget game, ReleaseManifest manifest)
        {
            // ToDictionary throws on two manifest modules whose Ids differ only by case. Lookups
            // by the Id read from SubModule.xml ignore case.
            var ours = manifest.Modules.ToDictionary(m => m.Id, m => m.Folder, StringComparer.OrdinalIgnoreCase);
            var result = new List<DuplicateModule>();
            // Modules is scanned before the Workshop, so duplicates in Modules come first in the
            // result.
            foreach (var dir in SteamWorkshop.SafeDirs(fs, game.ModulesPath)) Consider(dir, "Modules", false);
            foreach (var content in SteamWorkshop.ContentFolders(fs, game))
            {
                foreach (var item in SteamWorkshop.Items(fs, content))
                {
                    var itemName = Path.GetFileName(item.TrimEnd('\\', '/'));
                    foreach (var dir in SteamWorkshop.ModuleFolders(fs, item)) Consider(dir, "Steam Workshop item " + itemName, true, itemName);
                }
            }
            return result;

            void Consider(string folder, string where, bool workshop, string item = null)
            {
                string id = ReadModuleId(fs, folder);
                string ourFolderName;
                if (id == null || !ours.TryGetValue(id, out ourFolderName)) return;
                // A Modules folder counts as ours only if its folder name matches the manifest
                // Folder for that Id. A Workshop copy is always reported, even with a matching
                // name.
                bool isOurs = !workshop && string.Equals(Path.GetFileName(folder), ourFolderName, OsPath.Comparison);
                if (!isOurs) result.Add(new DuplicateModule { Id = id, Path = folder, Where = where, IsWorkshop = workshop, WorkshopItem = workshop ? item : null });
            }
        }

        /// <summary>
        /// Reads the first &lt;Id value="..."&gt; in the file by text match, without parsing XML.
        /// Attribute order and case do not matter beyond the value following "Id".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex IdRx = new System.Text.RegularExpressions.Regex("<Id\\s+value\\s*=\\s*\"([^\"]+)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>The Id value of a module folder, or null when there is no readable SubModule.xml.</summary>
        public static string ReadModuleId(IFileSystem fs, string moduleFolder)
        {
            var path = Path.Combine(moduleFolder, "SubModule.xml");
            if (!fs.FileExists(path)) return null;
            try
            {
                using (var s = fs.OpenRead(path))
                using (var sr = new StreamReader(s))
                {
                    var m = IdRx.Match(sr.ReadToEnd());
                    return m.Success ? m.Groups[1].Value : null;
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
    }
}
