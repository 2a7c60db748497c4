/*
 * Looks up running processes for each distinct requested name, ignoring case, and asks kernel32
 * for each one's full image path through a limited-information handle. Every process found yields
 * exactly one RunningProcess, carrying either a path or an error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using RalveLin.GameDetection.Abstractions;

namespace RalveLin.GameDetection.Windows
{
    /// <summary>
    /// Lists running processes with their full image paths via kernel32. Processes that cannot be
    /// opened or whose image path cannot be read are still listed, carrying an error text instead
    /// of a path.
    /// </summary>
    public sealed class WindowsProcessList : IProcessList
    {
        public IReadOnlyList<RunningProcess> GetProcesses(IEnumerable<string> processNames)
        {
            var result = new List<RunningProcess>();
            // Distinct ignoring case stops names that differ only in casing from listing the same
            // processes twice.
            foreach (var name in processNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                Process[] processes;
                // If enumeration fails for one name, that name is skipped silently and the other
                // names are still looked up.
                try { processes = Process.GetProcessesByName(name); } catch { continue; }
                foreach (var p in processes)
                {
                    using (p)
                    {
                        string path = null;
                        string error = null;
                        // PROCESS_QUERY_LIMITED_INFORMATION is the least access
                        // QueryFullProcessImageName needs, so it can open more processes than full
                        // query rights allow.
                        var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, p.Id);
                        if (handle == IntPtr.Zero)
                        {
                            error = "cannot open process " + p.Id + " (access denied?)";
                        }
                        else
                        {
                            try
                            {
                                // The buffer of 32K characters covers long paths. size goes in as
                                // the capacity and comes back as the number of characters written,
                                // without the terminator, so ToString takes exactly the path.
                                var buffer = new StringBuilder(32 * 1024);
                                uint size = (uint)buffer.Capacity;
                                if (NativeMethods.QueryFullProcessImageNameW(handle, 0, buffer, ref size))
                                    path = buffer.ToString(0, (int)size);
                                else
                                    error = "cannot read the image path of process " + p.Id;
                            }
                            finally
                            {
                                // The handle is closed in finally even if reading the path throws.
                                NativeMethods.CloseHandle(handle);
                            }
                        }
                        // The requested name is stored instead of p.ProcessName, so its casing
                        // follows the caller.
                        result.Add(new RunningProcess(name, p.Id, path, error));
                    }
                }
            }
            return result;
        }
    }
}
