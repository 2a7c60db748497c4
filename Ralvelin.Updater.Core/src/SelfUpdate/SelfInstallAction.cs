namespace Ralvelin.Updater.Core.SelfUpdate
{
    /// <summary>
    /// What the bootstrap does for an install action, decided when it starts: every action first ensures the
    /// updater runs from its own per-user folder.
    /// </summary>
    public enum SelfInstallAction
    {
        /// <summary>Already the installed copy: no second copy is made.</summary>
        RunHere,

        /// <summary>Copy this verified EXE to the install folder, relaunch the copy, then exit.</summary>
        CopyThenRelaunch,

        /// <summary>An installed copy exists and is verified: start it and exit.</summary>
        RelaunchInstalled,
    }
}
