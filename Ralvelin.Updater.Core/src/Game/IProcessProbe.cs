using System.Collections.Generic;

namespace Ralvelin.Updater.Core.Game
{
    /// <summary>
    /// Lists running Bannerlord processes. Implementations must not throw; a machine that cannot be read
    /// yields an empty list.
    /// </summary>
    public interface IProcessProbe
    {
        /// <summary>Every visible Bannerlord process now; an empty list when none is open or the query fails.</summary>
        IReadOnlyList<RunningProcessInfo> RunningGameProcesses();
    }
}
