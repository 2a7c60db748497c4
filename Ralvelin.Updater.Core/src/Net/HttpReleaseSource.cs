using System;
using System.Threading;
using System.Threading.Tasks;
using RalveLin.Releases.Model;

namespace Ralvelin.Updater.Core.Net
{
    /// <summary>The server's flat GETs for channels, manifests and signatures, plus the
    /// address of each release object.</summary>
    public sealed class HttpReleaseSource : IReleaseSource
    {
        readonly HttpFetcher _fetch;
        public HttpReleaseSource(ServerEndpoints endpoints, HttpFetcher fetch)
        { Endpoints = endpoints; _fetch = fetch; }

        public ServerEndpoints Endpoints { get; }

        /// <summary>Null when the channel index is not there.</summary>
        public async Task<string> GetCurrentReleaseIdAsync(string channel, CancellationToken ct)
        {
            // The third argument is true here and false for the manifest, so a missing channel
            // index can come back as null bytes rather than an error; every fetch is capped at 64
            // MiB (67108864 bytes).
            byte[] bytes = await _fetch.GetBytesAsync(Endpoints.Channels, ct, true, 67108864L).ConfigureAwait(false);
            if (bytes == null) return null;
            return ChannelIndex.Parse(bytes).Get(channel);
        }

        /// <summary>Manifest and signature, bytes exactly as sent: the manifest is never
        /// normalised between fetch and verification.</summary>
        public async Task<SignedManifest> GetManifestAsync(string releaseId, CancellationToken ct)
        {
            // Manifest first, then signature, awaited one after the other; the bytes go into
            // SignedManifest untouched.
            byte[] manifest = await _fetch.GetBytesAsync(Endpoints.Manifest(releaseId), ct, false, 67108864L).ConfigureAwait(false);
            byte[] signature = await _fetch.GetBytesAsync(Endpoints.Signature(releaseId), ct, true, 67108864L).ConfigureAwait(false);
            return new SignedManifest { Bytes = manifest, Signature = signature };
        }

        public Uri ObjectUri(string releaseId, string objectName)
        {
            // Only builds the address; nothing is fetched here.
            return Endpoints.Object(releaseId, objectName);
        }
    }
}
