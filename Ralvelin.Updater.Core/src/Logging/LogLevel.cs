namespace Ralvelin.Updater.Core.Logging
{
    /// <summary>Severity of one record.</summary>
    public enum LogLevel
    {
        /// <summary>Milestones of a normal run: source, phases, outcome.</summary>
        Info,

        /// <summary>Recoverable trouble: a retry happened, a candidate was skipped.</summary>
        Warn,

        /// <summary>The outcome problem.</summary>
        Error,

        /// <summary>Paths, sizes, attempt counts, exception text: for support.</summary>
        Detail,
    }
}
