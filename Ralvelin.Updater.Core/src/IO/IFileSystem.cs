using System;
using System.Collections.Generic;
using System.IO;

namespace Ralvelin.Updater.Core.IO
{
    /// <summary>
    /// The single file-system abstraction for install reading, planning, backup, apply, rollback and
    /// legacy cleanup, so every one of those is tested without touching a real disk.
    /// No method returns translated text; a path the system rejects surfaces as the exception of the operation.
    /// </summary>
    public interface IFileSystem
    {
        /// <summary>False when the path does not exist or names a directory.</summary>
        bool FileExists(string path);

        /// <summary>False when the path does not exist or names a file.</summary>
        bool DirectoryExists(string path);

        /// <summary>Throws when the file does not exist.</summary>
        long GetFileLength(string path);

        /// <summary>UTC timestamp of the last content change.</summary>
        DateTime GetLastWriteTimeUtc(string path);

        /// <summary>
        /// Callers dispose the returned stream; a missing file surfaces as the operation's
        /// exception.
        /// </summary>
        Stream OpenRead(string path);

        /// <summary>append = false truncates, true keeps and seeks to the end.</summary>
        Stream OpenWrite(string path, bool append);

        /// <summary>Creates the folder and any missing ancestors, successful when it already exists.</summary>
        void CreateDirectory(string path);

        /// <summary>
        /// No overwrite option here; whether an existing destination throws is up to the
        /// implementation.
        /// </summary>
        void MoveFile(string source, string destination);

        /// <summary>
        /// Puts the source in the existing destination's place in one step, so a crash leaves
        /// one of the two there, never neither.
        /// </summary>
        void ReplaceFile(string source, string destination);

        /// <summary>Throws when the destination exists and overwrite is false.</summary>
        void CopyFile(string source, string destination, bool overwrite);

        void DeleteFile(string path);

        /// <summary>
        /// With recursive false, a folder that still has contents is expected to fail rather than
        /// be emptied.
        /// </summary>
        void DeleteDirectory(string path, bool recursive);

        /// <summary>Regular files under one folder.</summary>
        IEnumerable<string> EnumerateFiles(string directory, bool recursive);

        /// <summary>Direct child folders.</summary>
        IEnumerable<string> EnumerateDirectories(string directory);

        /// <summary>
        /// Free space on the volume that holds the path.
        /// </summary>
        long GetAvailableFreeSpace(string path);

        /// <summary>
        /// Probes whether writes land in the folder, the outcome naming where it failed.
        /// </summary>
        WriteProbeResult ProbeWritable(string directory);

        /// <summary>
        /// True when the file carries the Windows Mark of the Web (a Zone.Identifier alternate data stream).
        /// </summary>
        bool HasMarkOfTheWeb(string path);

        /// <summary>
        /// Removes the Mark of the Web; false when the file cannot be unblocked.
        /// </summary>
        bool ClearMarkOfTheWeb(string path);

        /// <summary>
        /// True when both paths live on one volume. False when either volume cannot be determined.
        /// </summary>
        bool SameVolume(string a, string b);
    }
}
