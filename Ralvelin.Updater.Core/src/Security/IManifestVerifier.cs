using System.Collections.Generic;

namespace Ralvelin.Updater.Core.Security
{
    /// <summary>The seam around verification, so tests run on their own signing keys.</summary>
    public interface IManifestVerifier
    {
        /// <summary>
        /// Takes the raw bytes exactly as downloaded; the signature covers those bytes, so any
        /// re-encoding before the call breaks verification.
        /// </summary>
        VerificationResult Verify(byte[] manifestBytes, byte[] signatureFile);

        /// <summary>The fingerprints this verifier accepts, for diagnostics.</summary>
        IReadOnlyList<string> TrustedFingerprints { get; }
    }
}
