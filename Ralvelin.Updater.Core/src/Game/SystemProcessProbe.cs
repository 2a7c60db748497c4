using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RalveLin.GameDetection;

namespace Ralvelin.Updater.Core.Game
{
    public sealed class RunningProcessInfo
    {
        public string Name { get; set; }
        public int Pid { get; set; }
        public override string ToString() => Name + " (PID " + Pid + ")";
    }

    /// <summary>
    /// Scans for running game processes.
    /// </summary>
    public sealed class SystemProcessProbe : IProcessProbe
    {
        public IReadOnlyList<RunningProcessInfo> RunningGameProcesses()
        {
            // Candidate list from the library's ProcessNames.
            var list = new List<RunningProcessInfo>();
            // The process name has no ".exe" extension. ".exe" is added only for display.
            foreach (var name in BannerlordConstants.ProcessNames)
            {
                Process[] procs;
                try { procs = Process.GetProcessesByName(name); }
                catch (InvalidOperationException) { continue; }
                foreach (var p in procs)
                {
                    list.Add(new RunningProcessInfo { Name = name + ".exe", Pid = p.Id });
                    // Only the Id is kept, so each Process handle is released right away.
                    p.Dispose();
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Which processes hold the given files open (the "Files in Use" list). This implementation
    /// always reports none.
    /// </summary>
    public sealed class NoLockingProcessFinder : ILockingProcessFinder
    {
        public IReadOnlyList<RunningProcessInfo> WhoLocks(IReadOnlyList<string> paths)
        {
            // A new empty list is returned on every call, so callers may modify it.
            return new List<RunningProcessInfo>();
        }
    }
}
