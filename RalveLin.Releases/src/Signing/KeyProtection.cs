using System.Security;
using System.Security.Cryptography;

namespace RalveLin.Releases.Signing
{
    /// <summary>How the signing private key's bytes are wrapped on disk.</summary>
    public enum KeyProtection
    {
        /// <summary>
        /// Zero is the default, so an unset value means machine-bound DPAPI.
        /// </summary>
        DpapiMachine = 0,
        Plain = 1,
        DpapiUser = 2,
        Passphrase = 3,
    }
}
