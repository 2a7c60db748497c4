using System;
using System.Linq;
using Ralvelin.Updater.Core.Json;
using Ralvelin.Updater.Core.Schedule;

namespace Ralvelin.Updater.Core.News;

// Reading hub.json. One file now serves several parts of the page (patch notes,
// the muster schedule, maybe more later), so it has to be read in a way that does
// not break when the file gains something this code does not know about. The
// schema field already tells it apart; everything else only looks at the blocks it
// wants and skips the rest.
public static class SiteNews
{
    public const long MaxBytes = 512 * 1024;
    public const int MaxItems = 20;
    public const int MaxMusters = 20;

    // Everything the site offers, or the empty list when it offers nothing or
    // cannot be read. Kept separate from the old Parse so the schedule does not
    // ride along in the patch-notes cache.
    public static SiteHub ParseHub(byte[] json)
    {
        // News is parsed before any check so an oversized, malformed or wrong-schema file still
        // yields the same news list Parse alone would give, with no musters.
        var hub = new SiteHub { News = Parse(json) };
        if (json == null || json.Length == 0 || json.Length > MaxBytes) return hub;
        try
        {
            var o = Json.Json.ParseObject(System.Text.Encoding.UTF8.GetString(json));
            if (o.Str("schema") != "1") return hub;
            var sched = o.Obj("schedule");
            if (sched == null) return hub;
            foreach (var m in sched.Objs("musters"))
            {
                if (!Instant(m.Str("start"), out var start) || !Instant(m.Str("end"), out var end)) continue;
                // Zero-length, reversed and longer-than-12-hour windows are dropped one by one;
                // one bad entry does not discard the rest.
                if (end <= start || end - start > TimeSpan.FromHours(12)) continue; // a typo would announce a muster forever
                hub.Musters.Add(new Muster { StartUtc = start, EndUtc = end });
                if (hub.Musters.Count >= MaxMusters) break;
            }
        }
        catch (Exception) { hub.Musters.Clear(); } // keep whatever the older reader delivered
        return hub;
    }

    // ISO-8601 with an offset, or UTC left unmarked. The site writes what the
    // schedule file itself writes, so the same values mean the same thing here.
    private static bool Instant(string s, out DateTime utc)
    {
        utc = default(DateTime);
        if (string.IsNullOrWhiteSpace(s)) return false;
        // AdjustToUniversal: honour the offset when there is one, otherwise the
        // string is already UTC. Missing either of these is how a wrong zone sneaks in.
        if (!DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt)) return false;
        // The styles already adjusted the value to UTC; this pins Kind to Utc so later comparisons
        // never treat it as local time.
        utc = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        return true;
    }

    // Invalid input means "nothing to show", never an exception: this is called on a
    // background thread and a crash there kills the whole updater process.
    public static System.Collections.Generic.List<SiteNewsItem> Parse(byte[] json)
    {
        var list = new System.Collections.Generic.List<SiteNewsItem>();
        // The size check comes before decoding, so a huge file is never turned into a string at
        // all.
        if (json == null || json.Length == 0 || json.Length > MaxBytes) return list;
        try
        {
            var o = Json.Json.ParseObject(System.Text.Encoding.UTF8.GetString(json));
            if (o.Str("schema") != "1") return list;
            foreach (var e in o.Objs("news"))
            {
                string title = Line(e.Str("title"), 120);
                // An entry without a usable title is skipped, not shown blank; Date, Version and
                // the texts may each be null.
                if (title == null) continue;
                list.Add(new SiteNewsItem
                {
                    Title = title,
                    Date = Line(e.Str("date"), 10),
                    Version = NormalizeVersion(e.Str("version")),
                    Summary = ReleaseNews.CleanNotes(e.Str("summary")),
                    Text = ReleaseNews.CleanNotes(e.Str("text")),
                });
                // Stops at MaxItems kept entries, not MaxItems read: skipped entries do not count.
                if (list.Count >= MaxItems) break;
            }
        }
        catch (Exception) { list.Clear(); }
        return list;
    }

    // The article that announced this version, or null when the site has none.
    // Matching on the version rather than on dates: the updater's release dates and
    // the site's are entered separately and drift apart by a day often enough that
    // matching on "same day" would quietly show the wrong article.
    public static SiteNewsItem For(System.Collections.Generic.IEnumerable<SiteNewsItem> items, string eventVersion)
    {
        string v = NormalizeVersion(eventVersion);
        if (items == null || v == null) return null;
        // An article that matches the version but has neither text nor summary is passed over,
        // since Body would return null for it.
        return items.FirstOrDefault(i => i.Version == v && (i.Text != null || i.Summary != null));
    }

    // "1.5.1 · For the Children" instead of just the title: two articles can be the
    // same week apart and the Play screen shows no date, so without the number two
    // changes with different titles are indistinguishable there.
    public static string Heading(SiteNewsItem i) => i == null
        ? null
        : (i.Version != null ? i.Version + " · " + i.Title : i.Title);

    // What to show most of. Full text when the author wrote one, otherwise the
    // summary, so a site that only got a summary entered does not silently
    // produce an empty dialog.
    public static string Body(SiteNewsItem i) => i?.Text ?? i?.Summary;

    // Up to `max` articles announcing other versions that are dated before the one
    // being shown, newest first.
    public static System.Collections.Generic.List<NewsEntry> Previous(System.Collections.Generic.IEnumerable<SiteNewsItem> items, SiteNewsItem current, int max = 3)
    {
        if (items == null || current == null) return new System.Collections.Generic.List<NewsEntry>();
        // A current article with no date compares as "", and nothing sorts below "", so it gets no
        // previous articles.
        string cur = current.Date ?? "";
        return items
            // Ordinal compare, not DateTime.Compare: dates are carried as strings all
            // through this class, a second representation of the same date would not
            // sort correctly against them.
            .Where(i => !ReferenceEquals(i, current) && i.Version != null && Body(i) != null && string.CompareOrdinal(i.Date ?? "", cur) < 0)
            .OrderByDescending(i => i.Date ?? "", StringComparer.Ordinal)
            .Take(max)
            .Select(i => new NewsEntry { ReleaseId = "site:" + i.Version, PublishedAt = i.Date, Title = Heading(i), Notes = Body(i) })
            .ToList();
    }

    // Release version as text ("1.5.1", "v1.5.1" → "1.5.1"), digits and dots only.
    // Compared for equality, never parsed into a number.
    private static string NormalizeVersion(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        v = v.Trim();
        // The length check keeps a lone "v" from becoming an empty string; "v" alone then fails
        // the digit test instead.
        if (v.Length > 1 && (v[0] == 'v' || v[0] == 'V')) v = v.Substring(1);
        // "1..5" or "." pass this test; only the character set and a 30-character bound are
        // enforced.
        if (v.Length > 30 || !v.All(c => char.IsDigit(c) || c == '.') || v.Length <= 0)
            return null;
        return v;
    }

    // A metadata line: no line breaks, not unbounded. Longer text is cut to `max`
    // characters and marked with an ellipsis.
    private static string Line(string s, int max)
    {
        string c = ReleaseNews.CleanNotes(s);
        if (c == null) return null;
        // Only the platform newline is replaced, so this relies on CleanNotes producing
        // Environment.NewLine line breaks.
        c = c.Replace(Environment.NewLine, " ");
        // Example: max 10 and a 14-character date give the first 10 characters plus "…", 11 in
        // all.
        return c.Length <= max ? c : c.Substring(0, max) + "…";
    }
}
