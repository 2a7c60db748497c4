using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Linq;
using Ralvelin.Updater.Core.IO;
using Ralvelin.Updater.Core.Logging;
using System.Threading.Tasks;
using Ralvelin.Updater.Core.Install;

namespace Ralvelin.Updater.Core.Net;

public sealed class HttpFetchException : Exception
{
    public HttpFetchException(string message, HttpStatusCode? status = null, Exception inner = null)
        : base(message, inner)
    { Status = status; }
    public HttpStatusCode? Status { get; }
}

public sealed class HttpFetcher
{
    readonly HttpClient _http;
    readonly IFileSystem _fs;
    readonly IUpdaterLog _log;

    public HttpFetcher(HttpClient http, IFileSystem fs, IUpdaterLog log, RetryPolicy retry = null)
    { _http = http; _fs = fs; _log = log; Retry = retry ?? new RetryPolicy(); }

    public RetryPolicy Retry { get; }
    public HttpClient Client => _http;
    public RequestPacer Pacer { get; set; }

    // One paced slot shared by everything that talks to the API: manifest checks, hashing,
    // downloads and launcher self-locate all pull from the same bucket. Deliberately NOT
    // per-request — a Task.Delay per file is how the throttle used to throw the number away.
    Task PaceAsync(CancellationToken ct)
        => Pacer?.WaitTurnAsync(ct) ?? Task.CompletedTask;

    // Everything downloading pauses together: one Retry-After, and a per-file handler
    // would have every worker hammer the server again the moment its own wait ended.
    async Task SlowDownAsync(HttpResponseMessage resp, string what, int rateLimited, CancellationToken ct)
    {
        // rateLimited already counts this 429, so the message reports the earlier ones in a row.
        if (rateLimited > Retry.MaxRateLimited)
        {
            throw new HttpFetchException(
                $"The server kept asking to slow down (429, {rateLimited - 1} times in a row): {what}. "
                + "Try again in a few minutes; what was already downloaded is kept.",
                resp.StatusCode);
        }

        var wait = Retry.RateLimitWait(RetryPolicy.RetryAfterOf(resp));
        // Without a pacer every caller logs at Info; with one only the caller that starts or
        // extends the pause does, the rest log at Warn.
        bool first = Pacer?.HoldOff(wait) ?? true;
        _log?.Write(first ? LogLevel.Info : LogLevel.Warn, $"{what}: 429 Too Many Requests; all downloads pause {wait.TotalSeconds:0.#} s");
        await Retry.Delay(wait, ct).ConfigureAwait(false);
    }

    public static HttpClient CreateClient(string appVersion)
    {
        // One updater machine can hold many connections (per-host pool is small by default).
        // ServicePointManager is the legacy .NET Framework API but still the effective knob here.
        if (ServicePointManager.DefaultConnectionLimit < 32)
            ServicePointManager.DefaultConnectionLimit = 32;
        var client = new HttpClient(new HttpClientHandler
        {
            // Objects are already zip-compressed; the handler also lets us
            // advertise gzip/deflate on small JSON requests.
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            UseCookies = false,
        });
        // No client-wide timeout: each request sets its own, and huge objects must not be cut off.
        client.Timeout = Timeout.InfiniteTimeSpan;
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LotRMPUpdater/" + appVersion);
        return client;
    }

    // Resilient small-file GET: retries transient network/server failures with backoff
    // rather than surfacing a raw exception. 404 can be allowed (Optional catalog entries) and
    // returned as null. Responses are size-capped.
    public async Task<byte[]> GetBytesAsync(Uri uri, CancellationToken ct,
        bool allowNotFound = false, long maxBytes = 64L << 20)
    {
        int rateLimited = 0;
        // A 429 never consumes a connection-drop retry: when 150 of these fly round-robin
        // through one worker queue, counting them as failures gives up after 5 files while
        // nothing is wrong at all.
        for (int attempt = 1; ; attempt++)
        {
            TimeSpan? serverDelay = null;
            string why;
            try
            {
                await PaceAsync(ct).ConfigureAwait(false);
                using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 60 s covers both the headers and the body read, because the same token goes
                // to ReadLimitedAsync.
                cts.CancelAfter(TimeSpan.FromSeconds(60));
                using var resp = await _http.GetAsync(uri, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    long? len = resp.Content.Headers.ContentLength;
                    // A declared length over the cap fails before any byte is read; a missing
                    // length falls back to the counting read.
                    if (len.HasValue && len.Value > maxBytes) throw new HttpFetchException("Response too large from " + uri);
                    return await ReadLimitedAsync(resp.Content, maxBytes, uri, cts.Token).ConfigureAwait(false);
                }
                if (resp.StatusCode == HttpStatusCode.NotFound && allowNotFound) return null;
                if (resp.StatusCode == (HttpStatusCode)429)
                {
                    await SlowDownAsync(resp, uri.AbsolutePath, ++rateLimited, ct).ConfigureAwait(false);
                    // Taking back the attempt keeps 429s from using up MaxAttempts; only
                    // SlowDownAsync's own counter limits them.
                    attempt--;
                    continue;
                }
                // Any non-429 answer ends a run of 429s, so MaxRateLimited counts only consecutive
                // ones.
                rateLimited = 0;
                if (!IsTransient(resp.StatusCode))
                    throw new HttpFetchException($"The server answered {(int)resp.StatusCode} {resp.ReasonPhrase} for {uri.AbsolutePath}", resp.StatusCode);
                serverDelay = RetryPolicy.RetryAfterOf(resp);
                why = $"{(int)resp.StatusCode} {resp.ReasonPhrase}";
            }
            catch (HttpRequestException ex)
            { why = ex.InnerException?.Message ?? ex.Message; }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            { why = "timeout"; }
            catch (System.IO.IOException ex)
            { why = ex.Message; }

            if (attempt >= Retry.MaxAttempts)
                throw new HttpFetchException($"Could not reach the server after {attempt} tries ({why}): {uri.AbsolutePath}");
            var wait = Retry.Backoff(attempt, serverDelay);
            _log?.Write(LogLevel.Warn, $"{uri.AbsolutePath}: {why}; retrying in {wait.TotalSeconds:0.#} s (try {attempt + 1}/{Retry.MaxAttempts})");
            await Retry.Delay(wait, ct).ConfigureAwait(false);
        }
    }

    // Hard ceiling on response bytes: a misbehaving CDN can't balloon memory.
    static async Task<byte[]> ReadLimitedAsync(HttpContent content, long maxBytes, Uri uri, CancellationToken ct)
    {
        using var s = await content.ReadAsStreamAsync().ConfigureAwait(false);
        using var ms = new System.IO.MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = await s.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so the stream never holds more than maxBytes.
            if (ms.Length + n > maxBytes) throw new HttpFetchException("Response too large from " + uri);
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    // POST a small JSON body and read a small expected answer — the queueing API's.
    // The outcome is judged by the caller: the queue answers "busy" with 409 and
    // "invalid" with 400, and a wrong answer at least has to reach the place that can
    // say what went wrong.
    // handleNonSuccess returns true when it has dealt with the answer (the call then
    // returns null); otherwise any non-success surfaces as HttpFetchException carrying
    // the status.
    public async Task<string> PostJsonAsync(Uri uri, string json,
        CancellationToken ct,
        Func<HttpResponseMessage, string, Task<bool>> handleNonSuccess = null,
        TimeSpan? timeout = null)
    {
        using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout != null) cts.CancelAfter(timeout.Value);
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(uri, content, cts.Token).ConfigureAwait(false);
        // The body is read before the status is judged so handleNonSuccess receives it; a reply
        // over 1 MiB throws even on error answers.
        string body = System.Text.Encoding.UTF8.GetString(await ReadLimitedAsync(resp.Content, 1L << 20, uri, cts.Token).ConfigureAwait(false));
        if (resp.IsSuccessStatusCode) return body;
        if (handleNonSuccess != null && await handleNonSuccess(resp, body).ConfigureAwait(false)) return null;
        throw new HttpFetchException($"The server answered {(int)resp.StatusCode} {resp.ReasonPhrase}", resp.StatusCode);
    }

    // Range-resumable download of a fixed-length object.
    // A disk-full error is not retried: no further attempt can succeed until the
    // player frees space.
    // `partPath` is the in-progress file; bytes already there are kept (resume), a
    // short read resumes rather than restarts, and a transient answer is retried with
    // backoff. `progress` reports byte deltas as they land so a multi-MB object advances
    // the bar mid-download instead of only on completion; a negative delta takes back
    // bytes that were discarded.
    public async Task DownloadResumableAsync(Uri uri, string partPath, long expectedLength,
        Action<long> progress, CancellationToken ct)
    {
        int failures = 0;       // across the whole download
        int rateLimited = 0;
        for (;;)
        {
            ct.ThrowIfCancellationRequested();
            long have = _fs.FileExists(partPath) ? _fs.GetFileLength(partPath) : 0L;
            // A part file longer than the object cannot be a prefix of it, so it is deleted and
            // the download starts over.
            if (have > expectedLength) { _fs.DeleteFile(partPath); have = 0; }
            // Also covers a part file already complete from an earlier run: nothing is requested.
            if (have == expectedLength) return;

            TimeSpan? serverDelay = null;
            string why;
            try
            {
                await PaceAsync(ct).ConfigureAwait(false);
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
                // No per-request timeout here; a stalled body is caught by the 45 s read race
                // below instead.
                using var resp = await _http.SendAsync(req, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

                if (resp.StatusCode == (HttpStatusCode)429)
                {
                    await SlowDownAsync(resp, System.IO.Path.GetFileName(partPath), ++rateLimited, ct).ConfigureAwait(false);
                    // A 429 neither counts as a failure nor takes a backoff; the pause in
                    // SlowDownAsync is the only wait.
                    continue;
                }
                rateLimited = 0;

                if (resp.StatusCode == HttpStatusCode.OK || resp.StatusCode == HttpStatusCode.PartialContent)
                {
                    bool append = false;
                    if (resp.StatusCode == HttpStatusCode.PartialContent)
                    {
                        var cr = resp.Content.Headers.ContentRange;
                        // Appending only when the server starts at exactly our offset; any other
                        // range reply is written from zero.
                        if (cr != null && cr.From == have) append = true;
                    }
                    // The negative delta takes back the bytes already reported, so the progress
                    // bar does not count them twice.
                    if (have > 0 && !append) { progress?.Invoke(-have); have = 0; }   // server ignored Range: full body from 0
                    using (var body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var outp = _fs.OpenWrite(partPath, append))
                    {
                        var buf = new byte[131072];
                        while (true)
                        {
                            var readTask = body.ReadAsync(buf, 0, buf.Length, ct);
                            var winner = await Task.WhenAny(readTask, Task.Delay(TimeSpan.FromSeconds(45), ct)).ConfigureAwait(false);
                            // The abandoned read is left pending; leaving the using block disposes
                            // the stream, which can surface as ObjectDisposedException, caught
                            // below.
                            if (winner != readTask) throw new System.IO.IOException("connection stalled");
                            int n = await readTask.ConfigureAwait(false);
                            if (n == 0) break;
                            // Nothing past expectedLength is written; throwing here stops the
                            // download without retrying, as non-network errors do.
                            if (have + n > expectedLength) throw new HttpFetchException("The server sent more data than expected for " + uri.AbsolutePath);
                            outp.Write(buf, 0, n);
                            have += n;
                            progress?.Invoke(n);   // this many more bytes are on disk
                        }
                    }
                    if (have == expectedLength) break;   // done; otherwise loop resumes from the short offset
                    why = $"connection closed at {have}/{expectedLength} bytes";
                }
                else if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // The part file is discarded and its bytes taken back from progress; the next
                    // loop starts from 0.
                    progress?.Invoke(-have); _fs.DeleteFile(partPath);
                    why = "range not satisfiable, restarting";
                }
                else if (IsTransient(resp.StatusCode)) { serverDelay = RetryPolicy.RetryAfterOf(resp); why = $"{(int)resp.StatusCode} {resp.ReasonPhrase}"; }
                else throw new HttpFetchException($"The server answered {(int)resp.StatusCode} {resp.ReasonPhrase} for {uri.AbsolutePath}", resp.StatusCode);
            }
            catch (HttpRequestException ex) { why = ex.InnerException?.Message ?? ex.Message; }
            catch (System.IO.IOException ex) when (!PlayerErrors.IsDiskFull(ex)) { why = ex.Message; }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { why = "timeout"; }
            catch (ObjectDisposedException ex) { why = ex.Message; }

            // failures is never reset by progress, so MaxAttempts bounds the whole download,
            // counting short reads too.
            if (++failures >= Retry.MaxAttempts)
                throw new HttpFetchException($"Download kept failing ({why}): {uri.AbsolutePath}. Check your connection and try again; what was already downloaded is kept.");
            var wait = Retry.Backoff(failures, serverDelay);
            _log?.Write(LogLevel.Warn, $"{System.IO.Path.GetFileName(partPath)}: {why}; resuming in {wait.TotalSeconds:0.#} s");
            await Retry.Delay(wait, ct).ConfigureAwait(false);
        }
    }

    static bool IsTransient(HttpStatusCode s)
        => s == (HttpStatusCode)429 || s == HttpStatusCode.ServiceUnavailable
        || s == HttpStatusCode.BadGateway || s == HttpStatusCode.GatewayTimeout
        || s == HttpStatusCode.InternalServerError || s == HttpStatusCode.RequestTimeout;

    // Locale-free double formatting for user-facing byte counts.
    internal static string Fmt(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
}
