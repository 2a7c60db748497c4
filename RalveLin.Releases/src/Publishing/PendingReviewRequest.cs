/*
 * Holds the data of a pending-review run without doing any work itself. PendingReviewRequest
 * carries what the caller gathers beforehand: the pending manifest bytes and the release id and
 * channel they must carry, trusted keys, the live manifest and signature, module locations, a
 * thread count, an expected base URL and an optional progress sink. ModuleReview carries one
 * module's results as plain values, with its problems as a list of strings.
 */
using System;
using System.Collections.Generic;
using RalveLin.Releases.Signing;

namespace RalveLin.Releases.Publishing
{
    /// <summary>Everything a pending-review run needs, gathered by its caller.
    /// </summary>
    public sealed class PendingReviewRequest
    {
        public byte[] ManifestBytes { get; set; }
        public string ExpectedReleaseId { get; set; }
        /// <summary>
        /// Stays "stable" unless the caller sets another channel.
        /// </summary>
        public string ExpectedChannel { get; set; } = "stable";
        public List<TrustedKey> Trusted { get; } = new List<TrustedKey>();

        public byte[] CurrentManifestBytes { get; set; }
        public byte[] CurrentSignatureBytes { get; set; }

        public List<string> ModuleRoots { get; } = new List<string>();
        /// <summary>
        /// Keys compare ordinally and ignore case, so two keys that differ only in letter case
        /// address the same entry.
        /// </summary>
        public Dictionary<string, string> ModuleFolders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public int Threads { get; set; } = 4;

        /// <summary>The base URL the pending release will be downloaded from.</summary>
        public string ExpectedBaseUrl { get; set; }

        public IProgress<string> Log { get; set; }
    }

    /// <summary>One module's findings, surfaced as data.</summary>
    public sealed class ModuleReview
    {
        public string Id { get; set; }
        public string Folder { get; set; }
        public string Version { get; set; }
        public string LiveVersion { get; set; }
        public string Status { get; set; }
        public string LocalFolder { get; set; }
        public int Files { get; set; }
        public long Size { get; set; }
        public int ChangedFromLive { get; set; }
        public int ExtraLocalFiles { get; set; }
        public long BytesHashed { get; set; }
        /// <summary>
        /// The list is get-only and starts empty, so code adds problems to it and never swaps it
        /// for a new list.
        /// </summary>
        public List<string> Problems { get; } = new List<string>();
    }
}
