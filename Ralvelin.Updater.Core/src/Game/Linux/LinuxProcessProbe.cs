namespace Ralvelin.Updater.Core.Game.Linux
{
    using global::RalveLin.GameDetection;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Finds the game on Linux by reading <c>/proc</c> directly.
    ///
    /// <c>comm</c> holds at most 15 characters, so a long process name shows up cut short; the first
    /// argument of <c>cmdline</c> is checked as well.
    /// </summary>
    public sealed class LinuxProcessProbe : IProcessProbe
    {
        private readonly string _proc;

        /// <param name="procRoot">Exposed for tests; /proc in real use.</param>
        public LinuxProcessProbe(string procRoot = "/proc")
        {
            _proc = procRoot;
        }

        public IReadOnlyList<RunningProcessInfo> RunningGameProcesses()
        {
            var found = new List<RunningProcessInfo>();
            IEnumerable<string> entries;

            try
            {
                // Listed in full first so the loop works on a fixed snapshot while processes come
                // and go.
                entries = Directory.EnumerateDirectories(_proc).ToList();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // /proc missing or unreadable: there is nothing to look at, so report nothing.
                return found;
            }

            foreach (var path in entries)
            {
                var name = Path.GetFileName(path);

                // PIDs only.
                if (name.Length == 0 || !name.All(char.IsDigit) || !int.TryParse(name, out var pid))
                    continue;

                string comm = null, argv0 = null;

                // Each file is read separately; a process can lose one and still match by the
                // other.
                try { comm = File.ReadAllText(Path.Combine(path, "comm")); }
                catch (Exception ex) when (IsGone(ex)) { }

                // /proc/<pid>/cmdline is one buffer of NUL-separated strings; the first one is argv[0].
                try
                {
                    var bytes = File.ReadAllBytes(Path.Combine(path, "cmdline"));
                    argv0 = FirstArgument(bytes);
                }
                catch (Exception ex) when (IsGone(ex)) { }

                var match = Match(comm, argv0);
                if (match != null)
                    found.Add(new RunningProcessInfo { Name = match, Pid = pid });
            }

            return found;
        }

        private static bool IsGone(Exception ex)
        {
            // The process can exit between EnumerateDirectories and the read. That is "not running", not an error.
            return ex is IOException || ex is UnauthorizedAccessException;
        }

        /// <summary>First NUL-terminated string in a cmdline buffer, or <c>null</c> if there is none.</summary>
        public static string FirstArgument(byte[] cmdline)
        {
            if (cmdline == null || cmdline.Length == 0)
                return null;

            // With no NUL the whole buffer is the argument.
            var end = Array.IndexOf(cmdline, (byte)0);
            var arg = System.Text.Encoding.UTF8.GetString(cmdline, 0, end < 0 ? cmdline.Length : end);
            // An empty first argument, as kernel threads have, gives null.
            return arg.Length == 0 ? null : arg;
        }

        /// <summary>
        /// Decide whether a process belongs to the game, from its two candidate names.
        /// Returns the matching process name with <c>.exe</c>, or <c>null</c>.
        /// </summary>
        public static string Match(string comm, string argv0)
        {
            // comm ends in a newline, which the trim removes.
            comm = comm?.Trim();

            string fromArgv0 = null;
            if (!string.IsNullOrEmpty(argv0))
            {
                // Both '\' and '/' are treated as separators.
                var i = Math.Max(argv0.LastIndexOf('\\'), argv0.LastIndexOf('/'));
                fromArgv0 = argv0.Substring(i + 1).Trim();
            }

            foreach (var stem in BannerlordConstants.ProcessNames)
            {
                var withExe = stem + ".exe";

                if (Same(fromArgv0, stem) || Same(fromArgv0, withExe) || Same(comm, stem) || Same(comm, withExe))
                    return withExe;

                // comm is capped at 15 characters, so a longer name only matches by its start.
                if (comm != null && comm.Length == 15 && withExe.StartsWith(comm, StringComparison.OrdinalIgnoreCase))
                    return withExe;
            }

            return null;
        }

        private static bool Same(string a, string b)
        {
            // A null or empty candidate never matches.
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
