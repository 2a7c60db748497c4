using System.Collections.Generic;

namespace Ralvelin.Updater.Core.Game
{
    /// <summary>
    /// Names processes holding files open, so a finding can name the program instead of a bare
    /// "Access denied". A finder must not throw; one that cannot look returns an empty list.
    /// </summary>
    public interface ILockingProcessFinder
    {
        /// <summary>
        /// The result may be empty even when files are locked, so callers must not take an empty
        /// list as proof nothing holds them.
        /// </summary>
        IReadOnlyList<RunningProcessInfo> WhoLocks(IReadOnlyList<string> paths);
    }
}
