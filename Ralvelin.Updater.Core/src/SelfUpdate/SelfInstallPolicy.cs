using System;

namespace Ralvelin.Updater.Core.SelfUpdate
{
    public static class SelfInstallPolicy
    {
        /// <summary>Picks what a start does about installing itself: run here, relaunch the installed
        /// copy, or copy the running bits over it first when it is missing, unknown or older.</summary>
        public static SelfInstallAction Decide(bool runningInstalledCopy, string runningVersion, bool installedExists, string installedVersion)
        {
            // The installed copy always runs itself, whatever the versions.
            if (runningInstalledCopy) { return SelfInstallAction.RunHere; }
            // An installed copy of unknown version is overwritten, since it cannot be shown to be
            // newer.
            if (!installedExists || installedVersion == null) { return SelfInstallAction.CopyThenRelaunch; }
            // A ties-or-newer installed copy is relaunched as it is; only a strictly older one is
            // overwritten.
            return AppVersions.Compare(installedVersion, runningVersion) < 0 ? SelfInstallAction.CopyThenRelaunch : SelfInstallAction.RelaunchInstalled;
        }

        /// <summary>Normalizes a file version for comparison (<c>0.2.5.0</c> → <c>0.2.5</c>), or null when unknown.</summary>
        public static string NormalizeFileVersion(string v)
        {
            if (string.IsNullOrEmpty(v)) { return null; }
            v = v.Trim();
            if (v.Split('.').Length == 4 && v.EndsWith(".0", StringComparison.Ordinal)) { v = v.Substring(0, v.Length - 2); }
            return v;
        }
    }
}
