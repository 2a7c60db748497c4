using Ralvelin.Updater.Core.IO;
using Ralvelin.Updater.Core.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ralvelin.Updater.Core.Net;

// Keeps the whole updater under a steady request rate.
//
// This is a fixed spacing between requests, and it is shared: a download, a check and the
// launcher lookup all pull from the same slot, because they all hit the same server.
//
// Thread-safe: the `next` slot and the pause are read and advanced under the lock, so concurrent
// callers each get a later slot and observe each other's pauses.
public sealed class RequestPacer
{
    public const double DefaultRequestsPerSecond = 150.0;

    readonly TimeSpan _interval;
    TimeSpan _next;
    TimeSpan _holdUntil;
    readonly object _lock = new object();

    // Injected so tests step time instead of sleeping; production measures elapsed time.
    public Func<TimeSpan> Now { get; set; } = DefaultClock;

    // Injected, like HttpFetcher.Retry.Delay, so a test asserts the exact wait or blocks the
    // caller at a release instead of sleeping through it.
    public Func<TimeSpan, CancellationToken, Task> Delay { get; set; } =
        Task.Delay;

    public RequestPacer(double requestsPerSecond)
    {
        if (!(requestsPerSecond > 0)) throw new ArgumentOutOfRangeException(nameof(requestsPerSecond));
        RequestsPerSecond = requestsPerSecond;
        // Rounded up so the rate is never exceeded: 150 per second gives 66,667 ticks, about 6.67
        // ms.
        _interval = TimeSpan.FromTicks((long)Math.Ceiling(TimeSpan.TicksPerSecond / requestsPerSecond));
    }

    public double RequestsPerSecond { get; }

    static TimeSpan DefaultClock() => Clock.Elapsed;
    static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

    // Waits for this caller's slot. Returns immediately when the quota is idle, so nothing from
    // the rest of the code is paid for until a queue of requests is actually building up — the
    // common "is there an update" check on a day with none stays exactly as fast as before.
    public Task WaitTurnAsync(CancellationToken ct)
    {
        TimeSpan wait;
        lock (_lock)
        {
            var now = Now();
            var slot = now;
            // Each caller takes the later of now, the next free slot and any pause, so waiting
            // callers queue one interval apart.
            if (_next > slot) slot = _next;
            if (_holdUntil > slot) slot = _holdUntil;
            // The slot is reserved before the wait starts; a cancelled caller still uses up its
            // slot.
            _next = slot + _interval;
            wait = slot - now;
        }
        // Delay runs outside the lock so one waiting caller never blocks others from taking their
        // slots.
        return wait > TimeSpan.Zero ? Delay(wait, ct) : Task.CompletedTask;
    }

    // A 429 pauses the whole queue, so the requests already waiting cannot hit the limit again
    // the instant it reopens. Returns true when this call is the one that starts or extends the
    // pause, so the caller logs it once rather than per worker.
    public bool HoldOff(TimeSpan pause)
    {
        lock (_lock)
        {
            var until = Now() + pause;
            // A shorter pause never cuts an existing longer one.
            if (until <= _holdUntil) return false;
            _holdUntil = until;
            return true;
        }
    }
}
