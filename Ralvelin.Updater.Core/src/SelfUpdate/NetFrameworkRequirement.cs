namespace Ralvelin.Updater.Core.SelfUpdate
{
    /// <summary>
    /// Whether the installed .NET Framework is new enough (4.8) to run the updater.
    /// </summary>
    public static class NetFrameworkRequirement
    {
        /// <summary>The .NET Framework 4.8 release number (the updater targets net48).</summary>
        public const int Release48 = 528040;
        /// <summary>Microsoft's 4.8 download page.</summary>
        public const string DownloadUrl = "https://dotnet.microsoft.com/download/dotnet-framework/net48";

        /// <summary>The verdict on running this updater under the installed .NET Framework.</summary>
        public enum Verdict
        {
            Ok,
            TooOld,
            Unknown,
        }

        /// <summary>
        /// Checks the release number from <c>HKLM ... NDP ... Full ... Release</c> (<c>RegistryKey.GetValue</c>,
        /// <c>Release</c> DWORD) with no network or filesystem access: null means the key is missing
        /// (<see cref="Verdict.Unknown"/>).
        /// </summary>
        public static Verdict Check(int? release)
        {
            // A missing registry value is reported as Unknown rather than too old, so the caller
            // decides.
            if (!release.HasValue) { return Verdict.Unknown; }
            return release.Value < Release48 ? Verdict.TooOld : Verdict.Ok;
        }

        /// <summary>
        /// A short human label for a release number (for the startup message).
        /// </summary>
        public static string Describe(int? release)
        {
            if (!release.HasValue) { return "unknown"; }
            int r = release.Value;
            // Thresholds run from newest down; any value at or above a line gets that label, and
            // anything under the lowest reads as "4.5".
            if (r >= 533320) { return "4.8.1"; }
            if (r >= Release48) { return "4.8"; }
            if (r >= 461808) { return "4.7.2"; }
            if (r >= 461308) { return "4.7.1"; }
            if (r >= 460798) { return "4.7"; }
            if (r >= 394802) { return "4.6.2"; }
            if (r >= 394254) { return "4.6.1"; }
            if (r >= 393295) { return "4.6"; }
            if (r >= 379893) { return "4.5.2"; }
            if (r >= 378675) { return "4.5.1"; }
            return "4.5";
        }
    }
}
