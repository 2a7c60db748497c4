using System;
using Ralvelin.Updater.Core.Model;

namespace Ralvelin.Updater.Core.Schedule
{
    /// <summary>
    /// Hour-ahead pre-download — pure, testable state-machine bits (the popup, network and file I/O stay
    /// where the downloader is).
    /// </summary>
    public static class PreDownloadPolicy
    {
        static readonly Random Rng = new Random();

        /// <summary>
        /// A launcher update is pending: remember its release id + a random window start. Returns true the FIRST time
        /// this release is seen (so the caller may pop the heads-up), false if it was already pending.
        /// </summary>
        public static bool Observe(UpdaterState s, string latestReleaseId, DateTime nowUtc)
        {
            // An empty id, or one equal to the installed release, never becomes pending.
            if (string.IsNullOrEmpty(latestReleaseId) || latestReleaseId == s.InstalledReleaseId) return false;
            if (s.PendingReleaseId == latestReleaseId) return false;       // already known
            s.PendingReleaseId = latestReleaseId;
            s.PendingSeenAtUtc = nowUtc.ToString("o");
            // A FRESH detection rolls a FRESH random delay: each release starts somewhere random in the window,
            // so players restarting together do not all download at the same moment.
            lock (Rng) { s.PendingJitterMinutes = Rng.Next(0, Math.Max(0, s.PreDownloadMaxJitterMinutes) + 1); }
            // A new release resets the downloaded flag so the new one gets pulled.
            s.PendingDownloaded = false;
            return true;
        }

        /// <summary>
        /// The wall-clock moment the download is due: [detected + jitter] UNLESS the next battle starts first — then
        /// ONE HOUR BEFORE KICK-OFF.
        /// </summary>
        public static DateTime? DueUtc(UpdaterState s)
        {
            if (string.IsNullOrEmpty(s.PendingReleaseId)) return null;
            DateTime seen;
            if (!DateTime.TryParse(s.PendingSeenAtUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out seen)) return null;
            // Example: seen 10:00 UTC with 90 min jitter gives 11:30; if kick-off is 11:00, the
            // hour-ahead 10:00 is not after seen, so 11:30 stands.
            DateTime normal = seen.ToUniversalTime().AddMinutes(s.PendingJitterMinutes);
            DateTime hourBefore = EventSchedule.NextStartUtc(seen.ToUniversalTime()).AddHours(-1);
            // The hour-before moment is used only when it is earlier than the jitter time and
            // still after detection.
            return normal > hourBefore && hourBefore > seen.ToUniversalTime() ? hourBefore : normal;
        }

        /// <summary>Pull due now: enabled, not started yet, detected, the due moment reached.</summary>
        public static bool IsDue(UpdaterState s, DateTime nowUtc)
        {
            if (!s.PreDownload || s.PendingDownloaded) return false;
            var due = DueUtc(s);
            return due != null && nowUtc >= due.Value;
        }
    }
}
