namespace Ralvelin.Updater.Core.Model
{
    /// <summary>
    /// The .lnk writer, a seam the tests replace with a capture.
    /// </summary>
    public interface IShortcutWriter
    {
        /// <summary>Create or replace the shortcut file.</summary>
        void Create(string lnkPath, string targetExe, string arguments, string description);
    }
}
