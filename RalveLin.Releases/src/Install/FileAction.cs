/*
 * Lists the ways DownloadPlanner can obtain each target file.
 */
namespace RalveLin.Releases.Install
{
    public enum FileAction { Keep, CopyLocal, FromCache, Download, Rebuild, NeedsIndex }
}
