using System;

namespace Ralvelin.Updater.Core.Model
{
    /// <summary>A manifest was rejected by the updater's own admission rules in
    /// <see cref="UpdaterManifestRules"/> — distinct from other exceptions so callers
    /// can tell policy rejection apart without string matching.</summary>
    public sealed class ManifestException : Exception
    {
        /// <summary>
        /// The message is the one-sentence reason from UpdaterManifestRules.Check.
        /// </summary>
        public ManifestException(string message) : base(message) { }
    }
}
