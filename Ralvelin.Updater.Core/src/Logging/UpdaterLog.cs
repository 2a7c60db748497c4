using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Ralvelin.Updater.Core.Logging
{
    /// <summary>
    /// The run's log file under the logs folder, one <see cref="LogLine"/> per line. Download
    /// workers log at once, so writes are serialised.
    /// </summary>
    public sealed class UpdaterLog : IUpdaterLog
    {
        private readonly object _gate = new object();
        private readonly string _dir;
        private readonly string _file;

        public UpdaterLog(string dir)
        {
            _dir = dir;
            // One file per run; the name sorts by start time, which ReadRecent relies on.
            _file = Path.Combine(dir, "updater-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + System.Diagnostics.Process.GetCurrentProcess().Id + ".log");
        }

        public void Write(LogLevel level, string text)
        {
            lock (_gate)
            {
                // A log that cannot be written must never stop an update.
                try
                {
                    Directory.CreateDirectory(_dir);
                    File.AppendAllText(_file, new LogLine(DateTime.Now, level, text) + "\n", new UTF8Encoding(false));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            }
        }

        public void Info(string text) => Write(LogLevel.Info, text);

        public void Warn(string text) => Write(LogLevel.Warn, text);

        public void Error(string text) => Write(LogLevel.Error, text);

        public void Detail(string text) => Write(LogLevel.Detail, text);

        /// <summary>The newest <paramref name="maxFiles"/> log files, oldest first, cut to their last <paramref name="maxChars"/> characters.</summary>
        public string ReadRecent(int maxFiles, int maxChars)
        {
            var sb = new StringBuilder();
            lock (_gate)
            {
                try
                {
                    if (Directory.Exists(_dir))
                        foreach (var f in Directory.GetFiles(_dir, "updater-*.log").OrderBy(f => f, StringComparer.Ordinal).Reverse().Take(maxFiles).Reverse())
                            sb.Append(File.ReadAllText(f, Encoding.UTF8));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { sb.Append("(log unreadable: " + ex.Message + ")\n"); }
            }
            return sb.Length <= maxChars ? sb.ToString() : sb.ToString(sb.Length - maxChars, maxChars);
        }
    }
}
