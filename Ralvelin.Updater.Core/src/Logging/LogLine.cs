/*
 * Holds one immutable log entry and turns it into a display line: an invariant-culture 24-hour
 * time, a four-character level column, then the text.
 */
using System;
using System.Globalization;

namespace Ralvelin.Updater.Core.Logging
{
    /// <summary>One timestamped log line.</summary>
    public sealed class LogLine
    {
        public LogLine(DateTime time, LogLevel level, string text)
        {
            Time = time;
            Level = level;
            Text = text;
        }

        public DateTime Time { get; }
        public LogLevel Level { get; }
        public string Text { get; }

        /// <summary>
        /// Info shows four blanks and Detail shows " .. ". Any other level shows its upper-cased
        /// name, padded to four characters but not cut. For example, Warn at 14:03:09 gives
        /// "14:03:09 WARN " followed by the text.
        /// </summary>
        public override string ToString() =>
            Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " +
            (Level == LogLevel.Info ? "    " : Level == LogLevel.Detail ? " .. " :
                Level.ToString().ToUpperInvariant().PadRight(4)) + " " + Text;
    }
}
