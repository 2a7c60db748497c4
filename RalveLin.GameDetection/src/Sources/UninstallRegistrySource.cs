using System;
using System.Collections.Generic;
using System.Linq;
using RalveLin.GameDetection.Abstractions;

namespace RalveLin.GameDetection.Sources
{
    /// <summary>
    /// HKLM/HKCU\...\Uninstall keys whose DisplayName mentions Bannerlord. InstallLocation (or,
    /// failing that, DisplayIcon) gives the candidate path; entries that are not the base game
    /// are reported unclaimed.
    /// </summary>
    public sealed class UninstallRegistrySource : IDiscoverySource
    {
        private const string RegPathUninstall = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        public DiscoverySource Kind { get { return DiscoverySource.UninstallRegistry; } }

        public IReadOnlyList<Candidate> Discover(DiscoveryContext ctx)
        {
            var results = new List<Candidate>();
            // On 64-bit Windows, 32-bit installers register under the 32-bit HKLM view, so both
            // HKLM views are read. HKCU holds per-user installs.
            foreach (var view in new[]
            {
                new KeyValuePair<RegistryHiveKind, RegistryViewKind>(RegistryHiveKind.LocalMachine, RegistryViewKind.Registry64),
                new KeyValuePair<RegistryHiveKind, RegistryViewKind>(RegistryHiveKind.LocalMachine, RegistryViewKind.Registry32),
                new KeyValuePair<RegistryHiveKind, RegistryViewKind>(RegistryHiveKind.CurrentUser, RegistryViewKind.Default),
            })
            {
                foreach (var sub in ctx.Registry.GetSubKeyNames(view.Key, view.Value, RegPathUninstall))
                {
                    string key = RegPathUninstall + "\\" + sub;
                    string displayName = ctx.RegString(view.Key, view.Value, key, "DisplayName");
                    // A missing DisplayName counts as empty, so such keys are skipped.
                    if ((displayName ?? string.Empty).IndexOf("Bannerlord", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    // This becomes the Claimed flag. Other entries that mention Bannerlord are
                    // still listed, but unclaimed.
                    bool baseGame = IsGameDisplayName(displayName);
                    string location = ctx.RegString(view.Key, view.Value, key, "InstallLocation");
                    if (string.IsNullOrEmpty(location))
                    {
                        // DisplayIcon is frequently the game executable itself.
                        string icon = ctx.RegString(view.Key, view.Value, key, "DisplayIcon");
                        if (!string.IsNullOrEmpty(icon))
                        {
                            // DisplayIcon takes the form path,index. For example,
                            // "\"C:\Game\x.exe\",0" becomes C:\Game\x.exe. A comma at index 2 or
                            // lower is never treated as the separator. The location can then be a
                            // file path rather than a folder.
                            icon = icon.Trim().Trim('"');
                            int comma = icon.LastIndexOf(',');
                            if (comma > 2) icon = icon.Substring(0, comma).Trim('"');
                            location = icon;
                        }
                    }
                    if (string.IsNullOrEmpty(location)) continue;

                    var store = GameStore.Unknown;
                    // The store is inferred only from the subkey name: either an exact Steam key,
                    // or a prefix matching one of the GOG ids.
                    if (sub.Equals(BannerlordConstants.SteamUninstallKey,
                                   StringComparison.OrdinalIgnoreCase)) store = GameStore.Steam;
                    else if (BannerlordConstants.GogIds.Any(g => sub.StartsWith(g, StringComparison.OrdinalIgnoreCase)))
                        store = GameStore.Gog;

                    string hive = view.Key == RegistryHiveKind.LocalMachine ? "HKLM" : "HKCU";
                    results.Add(new Candidate(location, Kind,
                        string.Format("{0}\\{1} ({2}) \"{3}\"", hive, key, view.Value, displayName),
                        store, baseGame));
                }
            }
            return results;
        }

        /// <summary>True when the display name is the base game itself.</summary>
        internal static bool IsGameDisplayName(string name)
        {
            // Only letters and digits are kept, upper-cased, so "Mount & Blade II: Bannerlord"
            // becomes "MOUNTBLADEIIBANNERLORD". Any extra word makes the name not the base game.
            string n = new string((name ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            return n == "MOUNTBLADEIIBANNERLORD" || n == "MOUNTANDBLADEIIBANNERLORD" ||
                   n == "MOUNTBLADE2BANNERLORD" || n == "BANNERLORD";
        }
    }
}
