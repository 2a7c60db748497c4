using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralvelin.Updater.Core.Schedule
{
    /// <summary>
    /// One battle in the official calendar. When a site schedule is supplied it is the truth; otherwise the
    /// hardcoded fallback below applies, so the countdown, the "we are in the fight" state and the
    /// pre-download timing all follow the same truth.
    /// </summary>
    public sealed class Muster
    {
        public DateTime StartUtc { get; set; }      // battle begins (UTC)
        public DateTime EndUtc { get; set; }        // battle over (UTC)
    }

    /// <summary>
    /// Official battle schedule — the source of truth shared by the play dialogs and the launcher's
    /// hour-ahead pre-download.
    /// </summary>
    public static class EventSchedule
    {
        /// <summary>Every Tuesday 20:00 Paris time.</summary>
        public static readonly DayOfWeek Day = DayOfWeek.Tuesday;
        public static readonly TimeSpan Start = new TimeSpan(20, 0, 0);  // 20:00 Paris time, local clock
        public static readonly TimeSpan Length = TimeSpan.FromHours(2.5);// until 22:30 Paris time

        /// <summary>Paris time zone (Windows / Linux IDs; UTC as a final fallback on exotic machines).</summary>
        public static TimeZoneInfo Paris
        {
            get
            {
                // The Windows ID is tried first, then the IANA ID; if neither exists the schedule
                // runs on UTC times.
                try { return TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time"); }
                catch (TimeZoneNotFoundException) { }
                try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris"); }
                catch (TimeZoneNotFoundException) { return TimeZoneInfo.Utc; }
            }
        }

        /// <summary>
        /// The next battle that has not ended at <paramref name="nowUtc"/> (UTC in, UTC out). With a site
        /// schedule, what the site announced is the truth. Without one, the hardcoded course stands:
        /// Tuesday 20:00 Paris plus <see cref="Length"/>.
        /// </summary>
        public static Muster Next(DateTime nowUtc, IReadOnlyList<Muster> site = null)
        {
            // The earliest announced battle that has not ended wins; an empty or past-only site
            // list falls back to the weekly rule.
            Muster announced = site == null ? null : site.Where(x => x.EndUtc > nowUtc)
                .OrderBy(x => x.StartUtc).FirstOrDefault();
            if (announced != null) return announced;
            var start = NextStartUtc(nowUtc);
            return new Muster { StartUtc = start, EndUtc = start + Length };
        }

        /// <summary>Start of the next battle that has not ended at <paramref name="nowUtc"/> (UTC in, UTC out).</summary>
        public static DateTime NextStartUtc(DateTime nowUtc)
        {
            TimeZoneInfo p = Paris;
            // nowUtc is forced to Kind Utc, so a Local or Unspecified value is read as if it were
            // UTC.
            DateTime pNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), p);
            // Walk candidate Tuesdays from yesterday's date (a Tuesday-evening DST skew is absorbed by
            // the nowUtc test below) up to a week out.
            for (int d = -1; d <= 7; d++)
            {
                DateTime day = pNow.Date.AddDays(d);
                if (day.DayOfWeek != Day) continue;
                DateTime candidate = day + Start;
                // Converted from Paris wall time, so the UTC start moves by an hour across DST
                // changes.
                DateTime candidateUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(candidate, DateTimeKind.Unspecified), p);
                // The battle is kept until it ends, so during a battle this returns its
                // already-past start.
                if (candidateUtc + Length > nowUtc) return candidateUtc;
            }
            throw new InvalidOperationException("unreachable");
        }

        /// <summary>Is a battle playing right now?</summary>
        public static bool InProgress(DateTime nowUtc, IReadOnlyList<Muster> site = null)
        {
            var m = Next(nowUtc, site);
            return nowUtc >= m.StartUtc && nowUtc < m.EndUtc;
        }

        /// <summary>Human countdown to kick-off (or the battle-on message if it kicked off already).</summary>
        public static string Countdown(DateTime nowUtc, IReadOnlyList<Muster> site = null)
        {
            DateTime next = Next(nowUtc, site).StartUtc;
            // Within a running battle the start is already past, which gives the battle-on
            // message.
            if (nowUtc >= next) return "The battle is on right now!";
            TimeSpan d = next - nowUtc;
            // Example: 1 d 3 h 5 min left prints "1 d 3 h 05 min"; d.Hours is the remainder after
            // whole days.
            if (d.TotalDays >= 1) return string.Format("{0} d {1} h {2:00} min", (int)d.TotalDays, d.Hours, d.Minutes);
            if (d.TotalHours >= 1) return string.Format("{0} h {1:00} min", (int)d.TotalHours, d.Minutes);
            return string.Format("{0} min {1:00} s", d.Minutes, d.Seconds);
        }
    }
}
