namespace Ralvelin.Updater.Core.Logging
{
    /// <summary>
    /// The activity log of one updater run.
    /// </summary>
    public interface IUpdaterLog
    {
        /// <summary>Append one record.</summary>
        void Write(LogLevel level, string text);
    }
}
