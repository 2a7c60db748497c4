namespace Ralvelin.Updater.Core.Planning
{
    /// <summary>
    /// How strong a plan finding is.
    /// </summary>
    public enum IssueSeverity
    {
        /// <summary>Context the user may want, carries no decision.</summary>
        Info,

        /// <summary>Worth the user's attention.</summary>
        Warning,

        /// <summary>The install action needs a decision before anything is changed.</summary>
        Blocker,
    }
}
