/*
 * Tracks transfer speed over a sliding five-second window of byte counts, guarded by a lock so
 * several threads can call Add, and formats byte counts in 1024-based units.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Ralvelin.Updater.Core.Install {
    sealed class SpeedMeter {
        /// <summary>
        /// Samples older than five seconds, measured from the newest sample, are dropped and
        /// subtracted from the running sum.
        /// </summary>
        public void Add(long n) { lock (_gate) { var now = Stopwatch.GetTimestamp(); _q.Enqueue((now, n)); _sum += n; while (_q.Count > 0 && now - _q.Peek().at > Stopwatch.Frequency * 5) _sum -= _q.Dequeue().bytes; } }
        /// <summary>
        /// Fewer than two samples, or a span of 50 ms or less, reports 0 so a single early burst
        /// does not show a huge rate.
        /// </summary>
        public double BytesPerSecond { get { lock (_gate) { if (_q.Count < 2) return 0; var span = (double)(Stopwatch.GetTimestamp() - _q.Peek().at) / Stopwatch.Frequency; return span <= 0.05 ? 0 : Math.Max(0, _sum / span); } } }
        readonly Queue<(long at, long bytes)> _q = new(); readonly object _gate = new(); long _sum;
    }
    public static class Units {
        /// <summary>
        /// Divides by 1024 until under 1024 or at TB: 1536 gives "1.5 KB", 153600 gives "150 KB",
        /// and 500 gives "500 B".
        /// </summary>
        public static string Bytes(long b) { double v = b; string[] u = { "B", "KB", "MB", "GB", "TB" }; int i = 0; while (Math.Abs(v) >= 1024 && i < u.Length - 1) { v /= 1024; i++; } return (i == 0 ? v.ToString("0") : v.ToString(v >= 100 ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture)) + " " + u[i]; }
    }
}
