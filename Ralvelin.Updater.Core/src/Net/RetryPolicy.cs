using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Linq;
using Ralvelin.Updater.Core.IO;
using Ralvelin.Updater.Core.Logging;
using System.Threading.Tasks;

namespace Ralvelin.Updater.Core.Net;

// How HttpFetcher spaces out attempts when a request fails transiently.
//
// A Play-and-update run issues thousands of requests; with only a fixed per-run
// retry cap a couple of long blips mid-run snowball into a failure. Connection
// refused, a timeout or a 429 is almost always worth retrying for a while (an
// "internet down for an hour" outage), and a Retry-After is respected instead
// of being ignored.
public sealed class RetryPolicy
{
    public int MaxAttempts { get; set; } = 8;                                // for hash/small requests: fail is fine, the user can retry the run
    public TimeSpan BaseDelay { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan MaxDelay { get; set; } = TimeSpan.FromSeconds(60);
    public TimeSpan MaxRetryAfter { get; set; } = TimeSpan.FromMinutes(10);

    // 429 is not a fault and not retried with the connection-drop schedule above: the
    // server is asking us to go slower, and keeping at 1 s doubling to a 60 s cap would
    // mean the updater stops answering for a minute at a time. 429 gets its own loop with
    // its own cap, big enough to ride out a long stretch of throttling.
    public int MaxRateLimited { get; set; } = 60;
    /// <summary>
    /// With a Retry-After of 0 or 1 s the wait is raised to this, so the loop cannot hammer the
    /// server.
    /// </summary>
    public TimeSpan MinRateLimitWait { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Used only when a 429 comes without a Retry-After header.
    /// </summary>
    public TimeSpan DefaultRateLimitWait { get; set; } = TimeSpan.FromSeconds(10);

    // Injected sleep so tests assert the exact backoff without waiting for it.
    public Func<TimeSpan, CancellationToken, Task> Delay { get; set; } =
        Task.Delay;

    // Shared, and locked around every use in Backoff: System.Random is not
    // thread-safe and jitter is drawn from the downloader's worker threads.
    private static readonly Random Rng = new Random();

    // attempt: 1 for the delay after the first failure. retryAfter: the
    // server's hint, when there is one. Backoff is capped, delayed ~50–100%.
    public TimeSpan Backoff(int attempt, TimeSpan? retryAfter)
    {
        // Honour Retry-After, but not past the cap: a confused/hostile server must not
        // be able to park a worker thread for hours. If it asks for more we wait the cap
        // and retry, which is what our own backoff would do anyway.
        if (retryAfter != null) return retryAfter.Value > MaxRetryAfter ? MaxRetryAfter : TimeSpan.Zero < retryAfter ? retryAfter.Value : TimeSpan.Zero;
        // attempt 1 gives BaseDelay, attempt 4 gives 8 s; attempt 0 or below is treated like 1.
        double ms = BaseDelay.TotalMilliseconds * Math.Pow(2, Math.Max(0, attempt - 1));
        ms = Math.Min(ms, MaxDelay.TotalMilliseconds);
        double jitter;
        lock (Rng) jitter = Rng.NextDouble(); // 0.5..1.0 of the capped delay, not every worker at once
        // Example: a capped 60 s with jitter 0.2 gives 60 × 0.6 = 36 s.
        return TimeSpan.FromMilliseconds(ms * (0.5 + jitter * 0.5));
    }

    // The wait after a 429, always at least MinRateLimitWait so a "Retry-After: 0"
    // or an instant repeat cannot spin the loop against the server.
    public TimeSpan RateLimitWait(TimeSpan? retryAfter)
    {
        TimeSpan wait = retryAfter ?? DefaultRateLimitWait;
        if (wait < MinRateLimitWait) wait = MinRateLimitWait;

        // Capped like Backoff: a server handing back a year would park this thread.
        if (wait > MaxRetryAfter) wait = MaxRetryAfter;
        return wait;
    }

    public static TimeSpan? RetryAfterOf(HttpResponseMessage resp)
    {
        var h = resp.Headers.RetryAfter;
        if (h == null) return null;
        if (h.Delta != null) return h.Delta;
        // An HTTP-date already in the past yields a negative span; Backoff turns it into zero and
        // RateLimitWait raises it to the minimum.
        return h.Date != null ? h.Date.Value - DateTimeOffset.UtcNow : (TimeSpan?)null;
    }
}
