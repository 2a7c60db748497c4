/*
 * Turns a manifest signature check into a VerificationResult carrying a player-facing message. The
 * verifier parses its PEM keys once. Verify refuses, in this order, a missing signature, an empty
 * key list, a signature that fails to parse, and a non-matching signature. Only a valid check
 * yields Trusted with a formatted fingerprint. DevAcceptAllVerifier implements the same interface
 * and returns Trusted without inspecting its input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using RalveLin.Releases.Signing;

namespace Ralvelin.Updater.Core.Security
{
    /// <summary>Outcome of checking a release signature.</summary>
    public sealed class VerificationResult
    {
        public VerificationResult(bool trusted, string message, string keyFingerprint)
        { Trusted = trusted; Message = message; KeyFingerprint = keyFingerprint; }
        public bool Trusted { get; }
        public string Message { get; }
        public string KeyFingerprint { get; }
    }

    /// <summary>Checks manifest.json.sig against the embedded public keys, refusing anything malformed or untrusted.</summary>
    public sealed class ReleaseSignatureVerifier : IManifestVerifier
    {
        private readonly List<TrustedKey> _keys;

        public ReleaseSignatureVerifier(IEnumerable<string> publicKeysPem)
        {
            // A null sequence or blank strings yield no keys, which makes Verify refuse every
            // release.
            _keys = (publicKeysPem ?? Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => TrustedKey.FromPem(p))
                .ToList();
        }

        public IReadOnlyList<string> TrustedFingerprints
            => _keys.Select(k => k.Fingerprint).ToList();

        public VerificationResult Verify(byte[] manifestBytes, byte[] signatureFile)
        {
            // This is tested before the key count, so an unsigned release is reported as unsigned
            // even on a keyless build.
            if (signatureFile == null || signatureFile.Length == 0)
                return new VerificationResult(false,
                    "The release has no signature file (manifest.json.sig). It was refused: nothing was installed.", null);
            if (_keys.Count == 0)
                return new VerificationResult(false,
                    "This updater has no trusted release key yet, so it refuses every release.", null);

            SignatureCheck r;
            // Only these three exception types become a refusal; any other exception propagates to
            // the caller.
            try { r = ManifestSignature.Verify(manifestBytes, signatureFile, _keys); }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is System.IO.InvalidDataException)
            {
                return new VerificationResult(false, "The release signature is damaged (" + ex.Message + "). It was refused: nothing was installed.", null);
            }

            if (!r.Valid)
                return new VerificationResult(false, "The release signature does not match the RalveLin team key (" + r.Message + "). The download may have been altered: it was refused and nothing was installed.", null);

            // The fingerprint is built from the KeyId of whichever trusted key matched.
            string fp = EcKeys.FormatFingerprint(r.KeyId);
            return new VerificationResult(true, "Signature valid (key " + Short(fp) + ").", fp);
        }

        /// <summary>
        /// Keeps the first 19 characters, or the whole string if it is shorter; null gives "".
        /// </summary>
        private static string Short(string fp) => (fp != null) ? fp.Substring(0, Math.Min(19, fp.Length)) : "";
    }

    /// <summary>Test-only: no trusted keys and accepts everything — for injected unit tests.</summary>
    public sealed class DevAcceptAllVerifier : IManifestVerifier
    {
        public IReadOnlyList<string> TrustedFingerprints
            => new List<string>();

        /// <summary>
        /// Ignores both arguments and returns no fingerprint.
        /// </summary>
        public VerificationResult Verify(byte[] manifestBytes, byte[] signature)
            => new VerificationResult(true, "TEST: signature not checked.", null);
    }
}
