/*
 * Stores, loads and uses an ECDSA release-signing key and checks detached signatures on release
 * manifests. KeyStore writes the key as a PEM file under one of four protections, going through a
 * side file that gets a restricted ACL. Load chooses the decoder from the PEM label it finds.
 * PassphraseBox provides the passphrase container and its PBKDF2 key derivation. ReleaseSigner
 * signs manifest bytes, ManifestSignature builds one ES256 entry per signer into a JSON document,
 * and Verify checks those entries against TrustedKey public keys. Save and Load both read the
 * static PassphraseProvider when no passphrase is passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using RalveLin.Releases.Json;

namespace RalveLin.Releases.Signing
{
    /// <summary>
    /// Handling of the P-256 release-signing private key, stored as a PEM file in one of four forms:
    ///   passphrase   : RALVELIN PASSPHRASE PRIVATE KEY = PassphraseBox (PBKDF2-SHA256, AES-256-CBC, HMAC-SHA256).
    ///                  Portable, but only as strong as the passphrase (see PassphraseBox.CheckPassphrase).
    ///   dpapi-user   : RALVELIN DPAPI USER PRIVATE KEY = DPAPI(CurrentUser): usable only by this Windows
    ///                  account on this machine.
    ///   dpapi        : RALVELIN DPAPI PRIVATE KEY = DPAPI(LocalMachine): usable only on this machine.
    ///   plain        : PRIVATE KEY = raw PKCS#8.
    /// The loader recognises each form.
    /// </summary>
    public static class KeyStore
    {
        /// <summary>
        /// Load and Save find each protection form only by these PEM labels, so changing a label
        /// makes existing key files of that form unreadable.
        /// </summary>
        public const string DpapiLabel = "RALVELIN DPAPI PRIVATE KEY";
        public const string DpapiUserLabel = "RALVELIN DPAPI USER PRIVATE KEY";
        public const string PlainLabel = "PRIVATE KEY";
        public const string PassphraseLabel = "RALVELIN PASSPHRASE PRIVATE KEY";
        /// <summary>
        /// This is passed as the optional entropy to both DPAPI Protect and Unprotect, so a key
        /// sealed with one value opens only with the same value.
        /// </summary>
        static readonly byte[] Entropy = Encoding.ASCII.GetBytes("LotRMPEvent release signing key v1");

        /// <summary>
        /// Supplies the passphrase for passphrase-protected keys when none was passed explicitly:
        /// (path, creating) where creating is true when a NEW key is being written.
        /// </summary>
        public static Func<string, bool, string> PassphraseProvider;

        /// <summary>Default location of the (user-scoped DPAPI) key.</summary>
        public static string DefaultPcKeyPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lotrmp", "release-signing.key");

        /// <summary>Default location of the passphrase-protected backup key.</summary>
        public static string DefaultPcBackupPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lotrmp", "release-signing.backup.key");

        /// <summary>
        /// Gives the human-readable text for a protection mode. Any value not matched explicitly,
        /// including Plain, falls through to the plain PKCS#8 text.
        /// </summary>
        public static string Describe(KeyProtection p)
        {
            switch (p)
            {
                case KeyProtection.Passphrase: return "passphrase-encrypted backup (AES-256, PBKDF2-SHA256)";
                case KeyProtection.DpapiUser: return "DPAPI current-user scope (this account on this PC only)";
                case KeyProtection.DpapiMachine: return "DPAPI machine scope";
                default: return "plain PKCS#8";
            }
        }

        /// <summary>
        /// Maps the command-line word to a mode with exact, case-sensitive matching, so "DPAPI" is
        /// rejected. A null text means the option was absent and returns the fallback. Any other
        /// text throws.
        /// </summary>
        public static KeyProtection ParseProtection(string text, KeyProtection fallback)
        {
            if (text == null) return fallback;
            switch (text)
            {
                case "dpapi": return KeyProtection.DpapiMachine;
                case "dpapi-user": return KeyProtection.DpapiUser;
                case "plain": return KeyProtection.Plain;
                case "passphrase": return KeyProtection.Passphrase;
                default: throw new ArgumentException("--protection must be dpapi (server), dpapi-user (a team member's PC), passphrase (backup) or plain (transfer), not " + text);
            }
        }

        /// <summary>
        /// Writes the private key atomically. Refuses to overwrite an existing key unless
        /// <paramref name="overwrite"/> is set.
        /// </summary>
        public static void Save(string path, ECDsa key, KeyProtection protection, bool applyAcl,
            IEnumerable<string> extraAccounts = null, bool overwrite = false, string passphrase = null)
        {
            // The passphrase is resolved and checked before the existence check below, so a prompt
            // can appear even when the write is later refused. The provider is called with
            // creating = true.
            if (protection == KeyProtection.Passphrase)
            {
                passphrase = passphrase
                    ?? (PassphraseProvider != null ? PassphraseProvider(path, true) : null)
                    ?? throw new InvalidOperationException("a passphrase-protected key needs a passphrase");
                string problem = PassphraseBox.CheckPassphrase(passphrase);
                if (problem != null) throw new ArgumentException(problem);
            }
            // Overwriting replaces the only copy of the signing key, so it must be asked for
            // explicitly.
            if (File.Exists(path) && !overwrite)
                throw new IOException("Refusing to overwrite the existing key " + path +
                    " (use --force, after a backup: every published release is signed with it)");
            // GetFullPath comes first so that a bare file name still yields a directory, namely
            // the current one, to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The exported plaintext key bytes are wiped in the finally block once each branch has
            // wrapped them into the PEM text.
            byte[] der = EcKeys.ExportPkcs8(key);
            string pem;
            try
            {
                switch (protection)
                {
                    case KeyProtection.Passphrase:
                        pem = EcKeys.ToPem(PassphraseLabel, PassphraseBox.Seal(der, passphrase));
                        break;
                    case KeyProtection.DpapiUser:
                        pem = EcKeys.ToPem(DpapiUserLabel,
                            ProtectedData.Protect(der, Entropy, DataProtectionScope.CurrentUser));
                        break;
                    case KeyProtection.DpapiMachine:
                        pem = EcKeys.ToPem(DpapiLabel,
                            ProtectedData.Protect(der, Entropy, DataProtectionScope.LocalMachine));
                        break;
                    default:
                        pem = EcKeys.ToPem(PlainLabel, der);
                        break;
                }
            }
            finally { Array.Clear(der, 0, der.Length); }

            // The side file sits next to the target, so File.Replace and File.Move below stay
            // within one directory. An existing ".new" file is overwritten.
            string tmp = path + ".new";
            // The file is created empty so that the ACL is in place before any key material
            // reaches the disk.
            File.WriteAllText(tmp, string.Empty);          // empty file: set the ACL before any content
            // For dpapi-user and passphrase keys, ownerOnly keeps Administrators out and the
            // current user stays on the ACL after writing. For machine DPAPI and plain keys, the
            // second RestrictAcl call below drops the current user's own entry, leaving SYSTEM,
            // Administrators and any extra accounts.
            bool encrypted = protection == KeyProtection.DpapiUser || protection == KeyProtection.Passphrase;
            // This first ACL always grants the current user full control, which is needed so that
            // the next line can write the content.
            if (applyAcl) RestrictAcl(tmp, extraAccounts, true, encrypted);
            File.WriteAllText(tmp, pem, new UTF8Encoding(false));
            if (applyAcl) RestrictAcl(tmp, extraAccounts, encrypted, encrypted);
            // Writing to a side file and then replacing means a failure mid-write leaves the
            // previous key intact. File.Replace keeps the replaced file's ACL, so that file gets
            // the restricted one first.
            if (File.Exists(path))
            {
                // File.Replace keeps the ACL of the file being replaced, so the existing key must
                // get the same restricted ACL as the side file. A null backup name means no copy
                // of the old key is kept.
                if (applyAcl) RestrictAcl(path, extraAccounts, encrypted, encrypted);
                File.Replace(tmp, path, null);
            }
            else File.Move(tmp, path);
        }

        /// <summary>
        /// Loads a private key in any of the four storage forms: a passphrase-protected backup,
        /// a DPAPI (user-scope) package, a machine-DPAPI package, or raw PKCS#8.
        /// </summary>
        /// <param name="passphrase">Passphrase for a passphrase-protected key; when null the
        /// <see cref="PassphraseProvider"/> is asked.</param>
        public static ECDsa Load(string path, string passphrase = null)
        {
            // Forms are tried in a fixed order, and the first label found decides how the file is
            // decoded.
            string pem = File.ReadAllText(path);
            if (EcKeys.HasPem(pem, PassphraseLabel))
            {
                // The provider is asked with creating = false. If no passphrase can be obtained,
                // the error points the user to converting the backup into a DPAPI user-scope key.
                passphrase = passphrase
                    ?? (PassphraseProvider != null ? PassphraseProvider(path, false) : null)
                    ?? throw new CryptographicException(path +
                        " is a passphrase-protected backup: restore it first with " +
                        "ralvelin-publish export-key --key <backup> --protection dpapi-user");
                // PassphraseBox.Open checks the MAC before decrypting, so a wrong passphrase fails
                // there with a CryptographicException. The decrypted bytes are cleared after
                // import.
                byte[] der = PassphraseBox.Open(EcKeys.FromPem(pem, PassphraseLabel), passphrase);
                try { return EcKeys.ImportPkcs8(der); }
                finally { Array.Clear(der, 0, der.Length); }
            }
            if (EcKeys.HasPem(pem, DpapiUserLabel))
            {
                byte[] der;
                // Unprotect succeeds only for the account and machine that sealed the data. The
                // failure is wrapped so that the message says where the key can be opened.
                try { der = ProtectedData.Unprotect(EcKeys.FromPem(pem, DpapiUserLabel), Entropy, DataProtectionScope.CurrentUser); }
                catch (CryptographicException ex)
                {
                    throw new CryptographicException("Cannot decrypt " + path + ": it is protected for ONE Windows account on ONE PC (DPAPI user scope); run this as that account on that PC: " + ex.Message, ex);
                }
                try { return EcKeys.ImportPkcs8(der); }
                finally { Array.Clear(der, 0, der.Length); }
            }
            if (EcKeys.HasPem(pem, DpapiLabel))
            {
                byte[] der;
                // Machine-scope DPAPI works for any account on the machine that wrote the key, and
                // not on any other machine.
                try { der = ProtectedData.Unprotect(EcKeys.FromPem(pem, DpapiLabel), Entropy, DataProtectionScope.LocalMachine); }
                catch (CryptographicException ex)
                {
                    throw new CryptographicException("Cannot decrypt " + path + " with this machine's DPAPI key (DPAPI keys only work on the machine that created them): " + ex.Message, ex);
                }
                try { return EcKeys.ImportPkcs8(der); }
                finally { Array.Clear(der, 0, der.Length); }
            }
            // A plain key is imported directly from the PEM body, with no wiping step.
            if (EcKeys.HasPem(pem, PlainLabel))
                return EcKeys.ImportPkcs8(EcKeys.FromPem(pem, PlainLabel));
            // These two common OpenSSL forms are recognised only to give a conversion hint instead
            // of the generic "not found" error.
            if (EcKeys.HasPem(pem, "ENCRYPTED PRIVATE KEY") || EcKeys.HasPem(pem, "EC PRIVATE KEY"))
                throw new CryptographicException(path + ": password-encrypted PKCS#8 and SEC1 'EC PRIVATE KEY' are not supported; convert with: openssl pkcs8 -topk8 -nocrypt");
            throw new CryptographicException(path + ": no private key PEM block found");
        }

        /// <summary>
        /// Replaces the file's ACL (no inheritance): SYSTEM always gets full control,
        /// Administrators unless <paramref name="ownerOnly"/>, the current user when
        /// <paramref name="writerIsCurrentUser"/>, and each extra account ("current" = the
        /// current user) gets read access.
        /// </summary>
        public static void RestrictAcl(string path, IEnumerable<string> extraAccounts,
            bool writerIsCurrentUser = false, bool ownerOnly = false)
        {
            // The ACL is built from scratch and then set on the file, replacing whatever entries
            // the file had.
            var security = new FileSecurity();
            // This protects the ACL from inheritance and does not keep the inherited rules, so
            // only the rules added below apply.
            security.SetAccessRuleProtection(true, false);
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            // Owner-only protection leaves Administrators out.
            if (!ownerOnly) security.AddAccessRule(new FileSystemAccessRule(admins, FileSystemRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, AccessControlType.Allow));
            if (writerIsCurrentUser)
                security.AddAccessRule(new FileSystemAccessRule(
                    WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
            // A null list means no extra readers. The word "current" (any case) means the running
            // user; any other name is looked up as an NT account name.
            foreach (string account in extraAccounts ?? new string[0])
            {
                IdentityReference id = account.Equals("current", StringComparison.OrdinalIgnoreCase)
                    ? WindowsIdentity.GetCurrent().User : (IdentityReference)new NTAccount(account);
                // Extra accounts can read the data, attributes and permissions, but cannot write,
                // delete or change the ACL.
                security.AddAccessRule(new FileSystemAccessRule(id,
                    FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes
                    | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions
                    | FileSystemRights.Synchronize, AccessControlType.Allow));
            }
            // This needs the right to change the file's permissions. The first RestrictAcl call in
            // Save therefore runs while the creator still owns the new file.
            new FileInfo(path).SetAccessControl(security);
        }

        /// <summary>
        /// Returns true only when the current token is in the Administrators role. Under UAC, an
        /// administrator running without elevation gets false.
        /// </summary>
        public static bool IsElevated()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// A trusted release-signing public key. Input is the SubjectPublicKeyInfo DER
    /// (also as a PEM "PUBLIC KEY" block).
    /// </summary>
    public sealed class TrustedKey
    {
        /// <summary>
        /// The key id is computed from the exact SPKI bytes. The throwaway import makes a malformed
        /// key fail here, when it is configured, rather than later during Verify.
        /// </summary>
        public TrustedKey(byte[] spki, string label = null)
        {
            Spki = spki;
            KeyId = EcKeys.KeyId(spki);
            // When no label is given, the first 16 characters of the key id serve as a short
            // display name.
            Label = label ?? KeyId.Substring(0, 16);
            using (EcKeys.ImportSpki(spki)) { } // validate that the key can be imported
        }
        /// <summary>The SubjectPublicKeyInfo DER.</summary>
        public byte[] Spki { get; }
        public string KeyId { get; }
        public string Label { get; }
        public string Fingerprint => EcKeys.FormatFingerprint(KeyId);
        public static TrustedKey FromPem(string pem, string label = null) =>
            new TrustedKey(EcKeys.SpkiFromPublicPem(pem), label);
        /// <summary>
        /// The file name becomes the label, so messages from Verify name the file the trusted key
        /// came from.
        /// </summary>
        public static TrustedKey FromPemFile(string path) =>
            FromPem(File.ReadAllText(path), Path.GetFileName(path));
    }

    /// <summary>
    /// Wraps a private key for signing, and takes ownership of it: disposing the signer disposes
    /// the key.
    /// </summary>
    public sealed class ReleaseSigner : IDisposable
    {
        readonly ECDsa key;
        public ReleaseSigner(ECDsa key)
        {
            if (key == null) throw new ArgumentNullException("key");
            this.key = key;
            // The SPKI and key id are computed once, at construction. They are the values written
            // into each signature entry and matched against TrustedKey.KeyId.
            Spki = EcKeys.ExportSpki(key);
            KeyId = EcKeys.KeyId(Spki);
        }
        public byte[] Spki { get; }
        public string KeyId { get; }
        /// <summary>
        /// ECDsa.SignData returns the IEEE P1363 r||s form, which is 64 bytes for a P-256 key. That
        /// is the length Verify requires.
        /// </summary>
        public byte[] SignData(byte[] data) => key.SignData(data, HashAlgorithmName.SHA256);
        public void Dispose() => key.Dispose();
    }

    /// <summary>Outcome of checking a manifest's signature file.</summary>
    public sealed class SignatureCheck
    {
        public bool Valid { get; set; }
        public string KeyId { get; set; }
        public string Message { get; set; }
        public override string ToString() => Message;
    }

    /// <summary>
    /// The detached signature a release ships beside its manifest:
    /// <code>{ "schema": 1, "signatures": [ { "alg": "ES256", "keyId": "&lt;key id&gt;",
    /// "sig": "&lt;base64 signature&gt;" } ] }</code>
    /// Signed bytes = the manifest file's exact bytes.
    /// </summary>
    public static class ManifestSignature
    {
        public const string Algorithm = "ES256";
        public const int Schema = 1;

        /// <summary>Produces the signature-file bytes: one ES256 entry per signer.</summary>
        public static byte[] Create(byte[] manifestBytes, IEnumerable<ReleaseSigner> signers)
        {
            // Each signer signs the exact manifest bytes, and the result is stored as base64
            // together with the signer's key id.
            var entries = new JsonArray();
            foreach (ReleaseSigner s in signers)
            {
                byte[] sig = s.SignData(manifestBytes);
                entries.Add(new JsonObject { ["alg"] = Algorithm, ["keyId"] = s.KeyId,
                                             ["sig"] = Convert.ToBase64String(sig) });
            }
            // The signers are enumerated first, so an empty sequence is only detected after the
            // loop has finished.
            if (entries.Count == 0) throw new InvalidOperationException("No signing key given");
            return new JsonObject { ["schema"] = Schema, ["signatures"] = entries }.ToCanonicalBytes();
        }

        /// <summary>Returns (alg, keyId, rawSig) for every entry; throws FormatException on a malformed document.</summary>
        public static IReadOnlyList<(string Alg, string KeyId, byte[] Sig)> Parse(byte[] sigFile)
        {
            // Any structural problem throws FormatException. Invalid base64 in "sig" also throws
            // FormatException from Convert.FromBase64String, which Verify catches.
            var root = JsonParser.Parse(sigFile) as JsonObject;
            if (root == null) throw new FormatException("signature file is not a JSON object");
            JsonNode schema = root["schema"];
            // AsLong must equal 1, so a missing schema field or any other schema value is
            // rejected.
            if (schema == null || schema.AsLong() != Schema)
                throw new FormatException("signature file: unsupported schema");
            var arr = root["signatures"] as JsonArray;
            if (arr == null) throw new FormatException("signature file: no signatures array");
            var list = new List<(string Alg, string KeyId, byte[] Sig)>();
            foreach (JsonNode n in arr)
            {
                var o = n as JsonObject;
                if (o == null) throw new FormatException("signature file: entry is not an object");
                // The null-conditional operator keeps a missing field as null, so the check below
                // can report any of the three fields as absent.
                string alg = o["alg"]?.AsString(), keyId = o["keyId"]?.AsString(), sig = o["sig"]?.AsString();
                if (alg == null || keyId == null || sig == null)
                    throw new FormatException("signature file: entry lacks alg, keyId or sig");
                list.Add((alg, keyId, Convert.FromBase64String(sig)));
            }
            return list;
        }

        /// <summary>
        /// Checks the first ES256 entry whose key id is in <paramref name="trusted"/>: valid if
        /// its signature matches the manifest bytes. Entries with another algorithm are ignored.
        /// </summary>
        public static SignatureCheck Verify(byte[] manifestBytes, byte[] sigFile, IEnumerable<TrustedKey> trusted)
        {
            // Without a trusted key nothing can pass, so the result is reported as invalid before
            // the file is parsed.
            List<TrustedKey> list = trusted == null ? new List<TrustedKey>() : trusted.ToList();
            if (list.Count == 0) return new SignatureCheck { Valid = false, Message = "no trusted public key configured" };
            IReadOnlyList<(string Alg, string KeyId, byte[] Sig)> entries;
            // Parse failures become an invalid result instead of an exception, so callers only
            // need to inspect SignatureCheck.
            try { entries = Parse(sigFile); }
            catch (Exception ex) when (ex is FormatException || ex is JsonParseException)
            {
                return new SignatureCheck { Valid = false, Message = "signature file unreadable: " + ex.Message };
            }
            var unknown = new List<string>();
            // Entries are checked in file order, and the first ES256 entry with a trusted key id
            // decides the outcome, valid or not. For example, with [RS256 entry, ES256 entry with
            // unknown id, ES256 entry with trusted id], the first is skipped, the second is
            // recorded as unknown, and the third is verified.
            foreach (var e in entries)
            {
                if (e.Alg != Algorithm) continue;                       // other algorithms: not verifiable here
                // Key ids are compared without regard to case.
                TrustedKey key = list.FirstOrDefault(
                    k => string.Equals(k.KeyId, e.KeyId, StringComparison.OrdinalIgnoreCase));
                if (key == null) { unknown.Add(e.KeyId); continue; }
                using (ECDsa ek = EcKeys.ImportSpki(key.Spki))
                {
                    // The length check accepts only the 64-byte r||s form. A signature of any
                    // other length is reported as not matching, without calling VerifyData.
                    if (e.Sig.Length == 64 && ek.VerifyData(manifestBytes, e.Sig, HashAlgorithmName.SHA256))
                        return new SignatureCheck { Valid = true, KeyId = key.KeyId,
                            Message = "signed by trusted key " + key.Label + " (" + key.Fingerprint + ")" };
                    return new SignatureCheck { Valid = false, KeyId = key.KeyId,
                        Message = "signature by key " + key.Label + " does NOT match the manifest bytes (manifest altered or corrupted)" };
                }
            }
            // Reaching this point means no ES256 entry matched a trusted key. Unknown ids are cut
            // to 16 characters for display.
            return new SignatureCheck
            {
                Valid = false,
                Message = unknown.Count > 0
                    ? "manifest signed only by unknown key(s) " + string.Join(", ", unknown.Select(k => k.Length > 16 ? k.Substring(0, 16) : k))
                      + "; update the utility if the team rotated its key"
                    : "no ES256 signature found",
            };
        }
    }

    /// <summary>
    /// Passphrase box format (all big-endian integers):
    /// magic "LPK1" (4) || iterations UInt32 (4) || salt16 (16) || iv16 (16)
    /// || AES-256-CBC/PKCS7( secret ) || HMACSHA256( macKey, everything before it ) (32).
    /// PBKDF2(passphrase) gives 64 bytes: first 32 bytes AES key, last 32 bytes HMAC key.
    /// </summary>
    public static class PassphraseBox
    {
        /// <summary>
        /// Open compares these four bytes against the start of each box, so changing them makes
        /// existing boxes unreadable.
        /// </summary>
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("LPK1");
        /// <summary>PBKDF2-HMAC-SHA256 iteration count for new boxes.</summary>
        public const int DefaultIterations = 600_000;
        /// <summary>Minimum passphrase length (after trimming).</summary>
        public const int MinPassphraseLength = 20;

        /// <summary>null when the passphrase is acceptable; otherwise the reason (shown to the user).</summary>
        public static string CheckPassphrase(string passphrase)
        {
            // Length is measured after trimming, but Seal derives the key from the untrimmed
            // string, so leading and trailing spaces still have to match when the box is opened. A
            // 19-character passphrase padded with spaces is still rejected.
            if (passphrase == null || passphrase.Trim().Length < MinPassphraseLength)
                return "the passphrase must have at least " + MinPassphraseLength +
                    " characters (5 or 6 words you can remember, e.g. a short sentence)";
            return null;
        }

        /// <summary>
        /// Layout, for a 130-byte secret: 4 magic bytes + 4 iteration bytes + 16 salt bytes + 16 IV
        /// bytes + 144 ciphertext bytes (PKCS7 pads 130 up to 144) + a 32-byte MAC = 216 bytes.
        /// </summary>
        public static byte[] Seal(byte[] secret, string passphrase, int iterations = DefaultIterations)
        {
            string weak = CheckPassphrase(passphrase);
            if (weak != null) throw new ArgumentException(weak);
            byte[] salt = Random(16), iv = Random(16);
            // A single 64-byte PBKDF2 output supplies both the AES key (bytes 0-31) and the HMAC
            // key (bytes 32-63). The buffer is cleared in the finally block.
            byte[] keys = Pbkdf2Sha256(Encoding.UTF8.GetBytes(passphrase), salt, iterations, 64);
            try
            {
                byte[] enc;
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = Slice(keys, 0, 32);
                    aes.IV = iv;
                    using (ICryptoTransform t = aes.CreateEncryptor())
                        enc = t.TransformFinalBlock(secret, 0, secret.Length);
                }
                var ms = new MemoryStream();
                ms.Write(Magic, 0, 4);
                // The count is written big-endian. For example, 600000 = 0x000927C0 becomes the
                // bytes 00 09 27 C0.
                ms.Write(new[] { (byte)(iterations >> 24), (byte)(iterations >> 16),
                                 (byte)(iterations >> 8), (byte)iterations }, 0, 4);
                ms.Write(salt, 0, 16);
                ms.Write(iv, 0, 16);
                ms.Write(enc, 0, enc.Length);
                // The MAC covers everything from the magic through the ciphertext. Open verifies
                // it before decrypting anything.
                byte[] prefix = ms.ToArray();
                byte[] mac;
                using (var h = new HMACSHA256(Slice(keys, 32, 32))) mac = h.ComputeHash(prefix);
                // Writing the MAC onto the same stream means ToArray returns the full box.
                ms.Write(mac, 0, mac.Length);
                return ms.ToArray();
            }
            finally { Array.Clear(keys, 0, keys.Length); }
        }

        /// <exception cref="CryptographicException">Wrong passphrase or damaged file.</exception>
        public static byte[] Open(byte[] box, string passphrase)
        {
            // The minimum is the 72 bytes of fixed fields plus one 16-byte AES block, which is 88
            // bytes. A wrong magic value is rejected before any costly key derivation.
            if (box == null || box.Length < 4 + 4 + 16 + 16 + 16 + 32 ||
                box[0] != Magic[0] || box[1] != Magic[1] || box[2] != Magic[2] || box[3] != Magic[3])
                throw new CryptographicException("not a RalveLin passphrase-protected key (or a newer format)");
            // A count with the top bit set comes out negative here, so it is rejected by the range
            // check below, along with counts that are too small or too large to derive in
            // reasonable time.
            int iterations = (box[4] << 24) | (box[5] << 16) | (box[6] << 8) | box[7];
            if (iterations < 1000 || iterations > 50000000)
                throw new CryptographicException("damaged passphrase-protected key (iteration count " + iterations + ")");
            byte[] salt = Slice(box, 8, 16), iv = Slice(box, 24, 16);
            // Ciphertext length = total length minus the 72 fixed bytes. For a 216-byte box this
            // is 144; the ciphertext starts at offset 40 and the MAC at 184.
            int encLen = box.Length - 4 - 4 - 16 - 16 - 32;
            // A null passphrase is treated as empty, so it fails the MAC check below instead of
            // throwing an argument error.
            byte[] keys = Pbkdf2Sha256(Encoding.UTF8.GetBytes(passphrase ?? string.Empty), salt, iterations, 64);
            try
            {
                byte[] expect;
                using (var h = new HMACSHA256(Slice(keys, 32, 32)))
                    expect = h.ComputeHash(box, 0, 40 + encLen);
                // All 32 bytes are always XORed into one value, so the time taken does not reveal
                // where the first mismatch is.
                int diff = 0;  // constant-time compare
                for (int i = 0; i < 32; i++) diff |= expect[i] ^ box[40 + encLen + i];
                if (diff != 0)
                    throw new CryptographicException("wrong passphrase (or the backup file was altered)");
                // Decryption runs only after the MAC matches, so bad padding here would mean the
                // same passphrase produced a valid MAC over corrupted data.
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = Slice(keys, 0, 32);
                    aes.IV = iv;
                    using (ICryptoTransform t = aes.CreateDecryptor())
                        return t.TransformFinalBlock(box, 40, encLen);
                }
            }
            finally { Array.Clear(keys, 0, keys.Length); }
        }

        /// <summary>RFC 2898 PBKDF2 with HMAC-SHA256.</summary>
        public static byte[] Pbkdf2Sha256(byte[] password, byte[] salt, int iterations, int length)
        {
            // Each block n is the HMAC of salt || n (big-endian), XORed with each repeated HMAC of
            // the previous result, for the given number of iterations. Requesting 64 bytes runs
            // blocks 1 and 2, at 32 bytes each, and copies both in full.
            byte[] output = new byte[length];
            using (var hmac = new HMACSHA256(password))
            {
                byte[] block = new byte[salt.Length + 4];
                Buffer.BlockCopy(salt, 0, block, 0, salt.Length);
                int done = 0;
                for (uint blockIndex = 1; done < length; blockIndex++)
                {
                    block[salt.Length] = (byte)(blockIndex >> 24);
                    block[salt.Length + 1] = (byte)(blockIndex >> 16);
                    block[salt.Length + 2] = (byte)(blockIndex >> 8);
                    block[salt.Length + 3] = (byte)blockIndex;
                    byte[] u = hmac.ComputeHash(block);
                    byte[] t = (byte[])u.Clone();
                    for (int i = 1; i < iterations; i++)
                    {
                        u = hmac.ComputeHash(u);
                        for (int j = 0; j < t.Length; j++) t[j] ^= u[j];
                    }
                    // The last block is truncated to the bytes still needed. For example, a
                    // request for 40 bytes takes 32 from block 1 and 8 from block 2.
                    int n = Math.Min(t.Length, length - done);
                    Buffer.BlockCopy(t, 0, output, done, n);
                    done += n;
                }
            }
            return output;
        }

        /// <summary>
        /// Salt and IV come from the cryptographic random generator, so each Seal call gives a
        /// different box even for the same secret and passphrase.
        /// </summary>
        static byte[] Random(int n)
        {
            byte[] b = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        /// <summary>
        /// Returns a new copy, so the AES and HMAC objects never hold references into the shared
        /// key or box arrays.
        /// </summary>
        static byte[] Slice(byte[] a, int offset, int count)
        {
            byte[] b = new byte[count];
            Buffer.BlockCopy(a, offset, b, 0, count);
            return b;
        }
    }
}
