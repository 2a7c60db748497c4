using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ralvelin.Updater.Core.Json;
using Ralvelin.Updater.Core.Logging;

namespace Ralvelin.Updater.Core.Net
{
    /// <summary>The updater's side of the server's download queue: a slot is asked for
    /// before the download starts.
    ///
    /// - a queue that is off (404) is a normal answer — download directly, quietly;
    /// - a 429 puts the asker in line and carries the wait;
    /// - a queue that does not answer, refuses, or answers unreadably is asked once more
    ///   after a short pause, then the download goes ahead directly.</summary>
    public sealed class QueueSlotClient
    {
        readonly HttpFetcher _fetch;
        readonly ServerEndpoints _ep;
        readonly IUpdaterLog _log;

        /// <summary>Bounds each queue request. A short pause before the one retry when
        /// the queue cannot be reached.</summary>
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(15);
        public TimeSpan UnavailableRetryDelay { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>The check-in interval. One minute until a slot is granted; the grant
        /// overrides it.</summary>
        TimeSpan _heartbeat = TimeSpan.FromSeconds(60);

        public QueueSlotClient(HttpFetcher fetch, ServerEndpoints ep, IUpdaterLog log)
        { _fetch = fetch; _ep = ep; _log = log; }

        /// <summary>Take a turn and return its token, or null when the download should go
        /// ahead without one: the queue is off, or it did not answer.
        /// <paramref name="onWaiting"/> runs after every answer that put the asker in line.
        /// Each wait is capped at five minutes.</summary>
        public async Task<string> AcquireAsync(
            string installId, Action<int, TimeSpan> onWaiting, CancellationToken ct)
        {
            // The same body is reused for every attempt, so every retry and every turn in line
            // asks with the same install id.
            string body = Json.Json.Write(new JsonObject
            {
                ["kind"] = "core",
                ["client"] = installId
            });

            // Counts consecutive failed attempts; after two the download goes ahead without a
            // token. A queued answer resets it.
            int unavailable = 0;
            for (;;)
            {
                // One request's worth of answers: a readable answer, or the reason
                // there is none.
                int position = 0;
                TimeSpan retry = TimeSpan.Zero;
                bool queued = false;
                bool noQueue = false;
                string text = null;
                string why = null;
                try
                {
                    // The callback handles 429 and 404 itself and returns true for them; false
                    // hands every other status back to the fetcher's default handling.
                    text = await _fetch.PostJsonAsync(_ep.QueueSlot, body, ct,
                        (resp, b) =>
                        {
                            if (resp.StatusCode == (HttpStatusCode)429)
                            {
                                queued = true;
                                // An unreadable body falls back to the Retry-After header.
                                try
                                {
                                    JsonObject body429 = Json.Json.ParseObject(b);
                                    // A missing position reads as 0, so the waiting message can
                                    // show number 0.
                                    position = (int)body429.Long("position", 0);
                                    // At least one second, so a retryAfter of 0 or a negative
                                    // value cannot make the loop spin; 15 s when the field is
                                    // absent.
                                    retry = TimeSpan.FromSeconds(Math.Max(1, body429.Long("retryAfter", 15)));
                                }
                                catch (FormatException)
                                {
                                    // Only a FormatException falls back here; with no usable
                                    // header the wait is 15 s.
                                    retry = RetryPolicy.RetryAfterOf(resp) ?? TimeSpan.FromSeconds(15);
                                }
                                return Task.FromResult(true);
                            }
                            if (resp.StatusCode == HttpStatusCode.NotFound)
                            {
                                noQueue = true;
                                return Task.FromResult(true);
                            }
                            return Task.FromResult(false);
                        }, RequestTimeout).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (HttpFetchException e)
                {
                    // A refusal from a working queue downgrades too —
                    // a download must not stop because the queue is unhappy.
                    why = e.Status.HasValue ? ((int)e.Status.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) : e.Message;
                }
                catch (HttpRequestException e)
                {
                    // The inner exception usually names the real socket or DNS failure, which the
                    // outer message does not.
                    why = "unreachable: " + (e.InnerException?.Message ?? e.Message);
                }
                catch (OperationCanceledException)
                {
                    // RequestTimeout expired (cancellation was handled above).
                    why = "no answer within " + RequestTimeout.TotalSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s";
                }
                catch (System.IO.IOException e) { why = e.Message; }

                // noQueue and queued are set only in the callback, so they count only when no
                // exception set why.
                if (why == null && noQueue)
                {
                    _log?.Write(LogLevel.Detail, "No download queue on this server; downloading directly.");
                    return null;
                }

                if (why == null && !queued)
                {
                    // A success answer must carry a token; a bare 200 does not count
                    // as a turn.
                    try
                    {
                        // Here text is the body of a success answer, since 404 and 429 were taken
                        // by the callback.
                        JsonObject ok = Json.Json.ParseObject(text);
                        string tok = ok.Str("token");
                        if (string.IsNullOrEmpty(tok))
                            throw new FormatException("no token");
                        // The server's heartbeatSec is clamped to 5–60 s, e.g. 2 becomes 5 and 300
                        // becomes 60; absent, it is 60.
                        HeartbeatInterval = TimeSpan.FromSeconds(Math.Max(5, Math.Min(60, ok.Long("heartbeatSec", 60))));
                        _log?.Write(LogLevel.Info,
                            "Download slot granted (valid until " + ok.Str("expiresAt") + ").");
                        return tok;
                    }
                    catch (FormatException e)
                    {
                        why = "unreadable answer (" + e.Message + ")";
                    }
                }

                // Cancellation is never downgraded into a direct download; it propagates.

                if (why != null)
                {
                    // The counter starts at 0, so the first failure retries and the second gives
                    // up; that makes two attempts at most.
                    if (++unavailable < 2) // one retry
                    {
                        _log?.Write(LogLevel.Detail,
                            "Download queue: " + why + "; asking once more.");
                        await _fetch.Retry.Delay(UnavailableRetryDelay, ct).ConfigureAwait(false);
                        continue;
                    }
                    _log?.Write(LogLevel.Warn,
                        "The download queue is not answering (" + why + "); downloading directly.");
                    return null;
                }

                unavailable = 0;
                // A server asking for 20 minutes is still tried again after 5.
                if (retry > TimeSpan.FromMinutes(5))
                    retry = TimeSpan.FromMinutes(5);
                onWaiting?.Invoke(position, retry);
                _log?.Write(LogLevel.Info,
                    $"Many players are downloading the Core right now: you are number {position} in the queue. " +
                    $"Next try in {retry.TotalSeconds:0} s.");
                // Cancellation during the wait throws out of the loop; it is not counted as an
                // unavailable queue.
                await _fetch.Retry.Delay(retry, ct).ConfigureAwait(false);
            }
        }

        /// <summary>The check-in interval the current slot runs at; the override wins
        /// when set. Callers' loops should re-read it between waits rather than
        /// cache it.</summary>
        public TimeSpan HeartbeatInterval
        {
            // The override is read on every get, so setting it takes effect on the next tick
            // without a new slot.
            get => HeartbeatIntervalOverride ?? _heartbeat;
            private set => _heartbeat = value;
        }

        /// <summary>When set, used instead of the interval the server granted.</summary>
        public TimeSpan? HeartbeatIntervalOverride { get; set; }

        /// <summary>Check in mid-download so the server keeps the turn while
        /// the download runs. Returns false when the lease is gone (410).
        /// Failures are only logged: the next tick tries again.</summary>
        public async Task<bool> HeartbeatAsync(string token, CancellationToken ct)
        {
            bool expired = false;
            try
            {
                string body = Json.Json.Write(new JsonObject { ["token"] = token });
                await _fetch.PostJsonAsync(_ep.QueueHeartbeat, body, ct,
                    (r, b) =>
                    {
                        // Any other status, error or not, counts as the lease still being held;
                        // only 410 ends it.
                        if (r.StatusCode == HttpStatusCode.Gone) expired = true;
                        return Task.FromResult(true);
                    }, RequestTimeout).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                _log?.Write(LogLevel.Detail, "Queue heartbeat failed: " + e.Message);
            }
            // A transport failure returns true, so one missed heartbeat does not drop the
            // download.
            return !expired;
        }

        /// <summary>Best-effort and bounded; on any failure the lease simply expires on
        /// the server.</summary>
        public async Task ReleaseAsync(string token)
        {
            if (string.IsNullOrEmpty(token))
                return;
            try
            {
                string body = Json.Json.Write(new JsonObject { ["token"] = token });
                // It is not cancellable, so it can still run during shutdown after the caller's
                // token fired; only RequestTimeout bounds it.
                await _fetch.PostJsonAsync(_ep.QueueRelease, body, CancellationToken.None,
                    (r, b) => Task.FromResult(true), RequestTimeout).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _log?.Write(LogLevel.Detail, "Queue release failed (the slot expires by itself): " + e.Message);
            }
        }
    }
}
