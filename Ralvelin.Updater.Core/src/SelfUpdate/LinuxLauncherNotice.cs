/*
 * Plain data holder for a notice: two version strings, a download page string and a size as a
 * long, all set through public setters.
 */
namespace Ralvelin.Updater.Core.SelfUpdate
{
    public sealed class LinuxLauncherNotice
    {
        public string Version { get; set; }
        public string CurrentVersion { get; set; }
        public string DownloadPage { get; set; }
        public long Size { get; set; }
    }
}
