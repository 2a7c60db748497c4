using System;
using System.IO;
using RalveLin.Releases.Signing;

namespace Ralvelin.Updater.Core.SelfUpdate
{
    /// <summary>
    /// The Windows Authenticode reading used by the self-update. A file that cannot be read counts as
    /// unsigned.
    /// </summary>
    public sealed class WindowsAuthenticodeInspector : IAuthenticodeInspector
    {
        public AuthenticodeInfo Inspect(string path)
        {
            // Only read failures are softened; other exceptions from the inspection reach the
            // caller.
            try { return Authenticode.Inspect(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return AuthenticodeInfo.Unsigned("unreadable: " + ex.Message);
            }
        }
    }
}
