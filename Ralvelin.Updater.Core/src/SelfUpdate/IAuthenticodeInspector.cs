using System.Security.Cryptography.X509Certificates;
using RalveLin.Releases.Signing;

namespace Ralvelin.Updater.Core.SelfUpdate
{
    /// <summary>
    /// The Authenticode read the self-update verification uses, seamed so the policy tests cover what Windows
    /// decided instead of the machine's trust store.
    /// </summary>
    public interface IAuthenticodeInspector
    {
        /// <summary>
        /// The path is an executable on disk; the result reflects Windows' own trust decision for
        /// that file.
        /// </summary>
        AuthenticodeInfo Inspect(string path);
    }
}
