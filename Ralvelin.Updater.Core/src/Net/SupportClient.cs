using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ralvelin.Updater.Core.Json;

namespace Ralvelin.Updater.Core.Net
{
    /// <summary>Result of one accepted log upload: the code to give to support and
    /// when it expires.</summary>
    public sealed class SupportCode
    {
        public string Code { get; set; }
        public string ExpiresAt { get; set; }
    }

    /// <summary>Uploads one masked log to the support endpoint and returns the code the
    /// server hands out. A 429 and other 4xx answers become an HttpFetchException with
    /// a readable message; an unreachable server does too.</summary>
    public sealed class SupportClient
    {
        readonly HttpFetcher _fetch;
        readonly ServerEndpoints _ep;

        /// <summary>Upper bound on the log's UTF-8 bytes; a longer log loses its start.</summary>
        public const int MaxBytes = 2_093_056;

        public SupportClient(HttpFetcher fetch, ServerEndpoints ep)
        {
            _fetch = fetch;
            _ep = ep;
        }

        /// <summary>One upload. <paramref name="appVersion"/> and
        /// <paramref name="installId"/> ride along with the log.</summary>
        public async Task<SupportCode> SendAsync(
            string installId, string appVersion, string maskedLog, CancellationToken ct)
        {
            string log = maskedLog ?? "";
            // Each pass drops the first quarter of the characters and adds a marker, so a log of 4
            // MiB takes about three passes; the newest lines are kept.
            while (Encoding.UTF8.GetByteCount(log) > MaxBytes)
                log = "(start cut)\n" + log.Substring(log.Length / 4);
            string body = Json.Json.Write(new JsonObject
            {
                ["installId"] = installId,
                ["appVersion"] = appVersion,
                ["log"] = log,
            });
            string text;
            try
            {
                text = await _fetch.PostJsonAsync(_ep.Support, body, ct,
                    (resp, b) =>
                    {
                        // The per-PC hourly cap — before the generic 4xx branch,
                        // so the friendlier copy wins.
                        if (resp.StatusCode == (System.Net.HttpStatusCode)429)
                            throw new HttpFetchException(
                                "Too many support requests from this PC in the last hour. " +
                                "Please wait a little, or copy the log by hand into your ticket.",
                                resp.StatusCode);
                        // A 5xx returns false below, so it goes to the fetcher's default handling
                        // and is not reworded here.
                        if ((int)resp.StatusCode >= 400 && (int)resp.StatusCode < 500)
                        {
                            string message = null;
                            try
                            {
                                JsonObject err = Json.Json.ParseObject(b);
                                message = err.Str("message") ?? err.Str("error");
                            }
                            catch (FormatException) { /* a non-JSON error body is still an error */ }
                            // The status code is always shown; the server's message is added only
                            // when the body is JSON with message or error.
                            throw new HttpFetchException(
                                "The support service refused the log (" +
                                ((int)resp.StatusCode) +
                                (message != null ? ": " + message : "") + ").",
                                resp.StatusCode);
                        }
                        return Task.FromResult(false);
                    }, null).ConfigureAwait(false);
            }
            catch (System.Net.Http.HttpRequestException e)
            {
                // Say plainly that nothing was sent, whatever the transport error was.
                throw new HttpFetchException(
                    "Could not reach the support service: " +
                    (e.InnerException?.Message ?? e.Message));
            }
            // A success body that is not JSON throws FormatException here, outside the try above.
            JsonObject o = Json.Json.ParseObject(text);
            // Code and ExpiresAt are null when the answer lacks them.
            return new SupportCode { Code = o.Str("code"), ExpiresAt = o.Str("expiresAt") };
        }
    }
}
