using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ralvelin.Updater.Core.Net
{
    /// <summary>
    /// Reads release data; a seam so the decision pipeline is tested without the network.
    /// </summary>
    public interface IReleaseSource
    {
        /// <summary>The endpoints the source reads.</summary>
        ServerEndpoints Endpoints { get; }

        /// <summary>
        /// The current release id of one channel.
        /// </summary>
        Task<string> GetCurrentReleaseIdAsync(string channel, CancellationToken ct);

        /// <summary>
        /// The manifest bytes and its signature; the caller verifies the signature itself.
        /// </summary>
        Task<SignedManifest> GetManifestAsync(string releaseId, CancellationToken ct);

        /// <summary>
        /// The address of one file of one release.
        /// </summary>
        Uri ObjectUri(string releaseId, string objectName);
    }
}
