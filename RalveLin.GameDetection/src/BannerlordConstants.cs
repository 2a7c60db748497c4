namespace RalveLin.GameDetection
{
    /// <summary>
    /// Bannerlord identifiers shared by every discovery source.
    /// </summary>
    public static class BannerlordConstants
    {
        /// <summary>The game executable every detector looks for.</summary>
        public const string GameExecutable = "Bannerlord.exe";

        /// <summary>Binaries folder used by Steam and GOG.</summary>
        public const string BinWin64 = "Win64_Shipping_Client";

        /// <summary>Binaries folder used by the Xbox / Game Pass version ("Gaming.Desktop").</summary>
        public const string BinXbox = "Gaming.Desktop.x64_Shipping_Client";

        /// <summary>Dedicated server binaries — NOT the game client.</summary>
        public const string BinServer = "Win64_Shipping_Server";

        /// <summary>Modding kit ("wEditor") binaries — NOT the game client.</summary>
        public const string BinEditor = "Win64_Shipping_wEditor";

        /// <summary>
        /// Folder and file names below are joined onto a game root to check that a folder holds a
        /// real client install.
        /// </summary>
        public const string ModulesFolder = "Modules";
        public const string NativeModule = "Native";
        public const string SubModuleXml = "SubModule.xml";
        public const string VersionXml = "Version.xml";

        // ---------------------------------------------------------------------
        // Steam (SteamLibrary/steamapps/common/Mount & Blade II Bannerlord)
        // ---------------------------------------------------------------------
        public const string SteamAppId = "261550";
        /// <summary>
        /// Folder name of the game inside a Steam library's steamapps\common folder.
        /// </summary>
        public const string SteamDefaultInstallDir = "Mount & Blade II Bannerlord";
        /// <summary>Uninstall registry key: HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 261550</summary>
        public const string SteamUninstallKey = "Steam App 261550";

        // ---------------------------------------------------------------------
        // GOG (product 1564781494, package 1802539526)
        // ---------------------------------------------------------------------
        public static readonly string[] GogIds = { GogProductId, GogPackageId };
        /// <summary>
        /// These are constants, so GogIds above gets their values even though it is declared first.
        /// </summary>
        public const string GogProductId = "1564781494";
        public const string GogPackageId = "1802539526";

        // ---------------------------------------------------------------------
        // Epic / Xbox
        // ---------------------------------------------------------------------
        public const string EpicAppName = "Chickadee";
        /// <summary>
        /// Package name of the Xbox / Game Pass version.
        /// </summary>
        public const string XboxPackageName = "TaleWorldsEntertainment.MountBladeIIBannerlord";
        /// <summary>
        /// Accepted in place of Bannerlord.exe only inside the Xbox binaries folder, and only when
        /// no Bannerlord.exe exists there.
        /// </summary>
        public const string XboxFallbackExecutable = "Launcher.Native.exe";

        // ---------------------------------------------------------------------
        // Store marker files inside the game folder itself
        // ---------------------------------------------------------------------
        public const string SteamTargetFile = "steam.target";
        public const string GogTargetFile = "gog.target";
        public const string EpicTargetFile = "epic.target";

        /// <summary>Process names (without .exe) treated as running-game hints.</summary>
        public static readonly string[] ProcessNames =
        {
            "Bannerlord",
            "Bannerlord.Native",
            "Launcher.Native",
            "TaleWorlds.MountAndBlade.Launcher",
            "Bannerlord.BLSE.Standalone",
            "Bannerlord.BLSE.Launcher",
            "Bannerlord.BLSE.LauncherEx",
        };

        /// <summary>
        /// Substrings matched case-insensitively anywhere in a text, so any text containing
        /// "TaleWorlds" counts as a match.
        /// </summary>
        public static readonly string[] NameKeywords =
        {
            "Bannerlord",
            "Mount & Blade II",
            "Mount and Blade II",
            "Mount & Blade 2",
            "Mount and Blade 2",
            "MountBlade",
            "TaleWorlds",
            "Chickadee",
        };

        /// <summary>
        /// Whether <paramref name="id"/> is the exact GOG product or package id —
        /// an EXACT provenance check, never a substring test.
        /// </summary>
        public static bool IsGogId(string id)
        {
            // The whole id must match, so an id that merely contains a GOG id returns false.
            foreach (string known in GogIds)
                if (string.Equals(known, id, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Whether non-empty <paramref name="text"/> contains any live Bannerlord
        /// name keyword (ordinal IgnoreCase, OR across NameKeywords) — used for
        /// shortcut / uninstall strings / running-process evidence.
        /// </summary>
        public static bool MatchesName(string text)
        {
            // Null or empty text never matches.
            if (string.IsNullOrEmpty(text)) return false;
            foreach (string keyword in NameKeywords)
                if (text.IndexOf(keyword, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Whether <paramref name="fileName"/> is "&lt;known process>.exe".
        /// </summary>
        public static bool IsGameExecutableName(string fileName)
        {
            // Only "<process name>.exe" matches; a bare process name without the extension returns
            // false.
            if (string.IsNullOrEmpty(fileName)) return false;
            foreach (string name in ProcessNames)
                if (string.Equals(fileName, name + ".exe", System.StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
