using System.IO;
using System.Linq;
using System.Reflection;

namespace Ralvelin.Updater.Core.Security
{
    /// <summary>
    /// The public keys this updater release trusts — one embedded resource per key under trusted-keys/.
    /// Only resources holding a "BEGIN PUBLIC KEY" block are kept.
    /// </summary>
    public static class TrustedKeys
    {
        static string[] LoadEmbedded()
        {
            var asm = typeof(TrustedKeys).Assembly;
            var pems = new System.Collections.Generic.List<string>();
            // Ordinal: the key order (and so the first-key fingerprint shown in the UI) must not depend on the culture.
            foreach (var name in asm.GetManifestResourceNames()
                .Where(n => n.StartsWith("trusted-keys/", System.StringComparison.Ordinal))
                .OrderBy(n => n, System.StringComparer.Ordinal))
            {
                using (var s = asm.GetManifestResourceStream(name))
                using (var r = new System.IO.StreamReader(s))
                {
                    var pem = r.ReadToEnd();
                    // Resources without a public-key block are silently skipped rather than
                    // failing the load.
                    if (pem.Contains("BEGIN PUBLIC KEY")) pems.Add(pem);
                }
            }
            return pems.ToArray();
        }

        /// <summary>
        /// Loaded once when the type is initialised; adding a resource needs a rebuild.
        /// </summary>
        public static readonly string[] Production = LoadEmbedded();
    }
}
