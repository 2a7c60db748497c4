// Stand-in for a Windows PC's file system: maps C:\a\b onto <folder>/a/b (and any further drive onto
// its own folder) and matches each segment case-insensitively, as Windows does, so detection runs off
// Windows on a plain folder tree.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalveLin.GameDetection;
using RalveLin.GameDetection.Abstractions;

namespace RalveLin.Stubs.WindowsHost
{
    /// <summary>Stand-in <see cref="IFileSystem"/> over one folder per drive letter.</summary>
    public sealed class MappedFileSystem : IFileSystem
    {
        private static readonly EnumerationOptions AnyCase = new() { MatchCasing = MatchCasing.CaseInsensitive };

        public MappedFileSystem(string cDrive) { AddDrive('C', cDrive); }

        /// <summary>The fixed drives: letter to the folder that stands for its root.</summary>
        private SortedDictionary<char, string> Drives { get; } = new();

        public void AddDrive(char letter, string folder) { Drives[char.ToUpperInvariant(letter)] = Path.GetFullPath(folder); }

        /// <summary>The real path for a Windows drive path, or null when the path names no drive.</summary>
        private string Map(string windowsPath)
        {
            string p = PathUtil.Normalize(windowsPath);
            if (p == null || p.Length < 3 || p[1] != ':' || p[2] != '\\' || !Drives.TryGetValue(p[0], out string real)) { return null; }
            foreach (string segment in p.Substring(3).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // An exact name wins; otherwise the first entry that differs only in case, as on NTFS.
                string exact = Path.Combine(real, segment);
                real = File.Exists(exact) || Directory.Exists(exact) || !Directory.Exists(real)
                    ? exact
                    : Directory.EnumerateFileSystemEntries(real, segment, AnyCase).FirstOrDefault() ?? exact;
            }
            return real;
        }

        public bool FileExists(string path) { string r = Map(path); return r != null && File.Exists(r); }

        public bool DirectoryExists(string path) { string r = Map(path); return r != null && Directory.Exists(r); }

        public IEnumerable<string> EnumerateDirectories(string path) => List(path, "*", Directory.EnumerateDirectories);

        public IEnumerable<string> EnumerateFiles(string path, string searchPattern) => List(path, searchPattern, Directory.EnumerateFiles);

        private IEnumerable<string> List(string path, string pattern, Func<string, string, EnumerationOptions, IEnumerable<string>> list)
        {
            string r = Map(path);
            try
            {
                // Materialised here so an error shows as an empty list, never mid-enumeration.
                return r == null ? new List<string>() : list(r, pattern, AnyCase).Select(e => PathUtil.Combine(path, Path.GetFileName(e))).ToList();
            }
            catch (Exception) { return new List<string>(); }
        }

        public string ReadAllText(string path) => File.ReadAllText(Map(path) ?? throw new FileNotFoundException(path));

        public byte[] ReadAllBytes(string path) => File.ReadAllBytes(Map(path) ?? throw new FileNotFoundException(path));

        public string GetCanonicalPath(string path)
        {
            // The spelling on disk, as Windows reports a folder's final path.
            string p = PathUtil.Normalize(path), real = Map(p);
            return real == null || !(Directory.Exists(real) || File.Exists(real)) ? p : PathUtil.Combine(p.Substring(0, 3), real.Substring(Drives[p[0]].Length));
        }

        public bool? CheckWriteAccess(string directory, out string detail)
        {
            detail = "The stand-in cannot evaluate Windows permissions.";
            return null;
        }

        public bool? ProbeWriteWithTempFile(string directory, out string detail)
        {
            if (!DirectoryExists(directory)) { detail = "The folder does not exist."; return null; }
            try
            {
                using (new FileStream(Path.Combine(Map(directory), ".ralvelin-write-probe-" + Guid.NewGuid().ToString("N") + ".tmp"),
                           FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                detail = "Temp-file probe: the current user can create files in " + directory + ".";
                return true;
            }
            catch (UnauthorizedAccessException ex) { detail = "Temp-file probe: refused (" + ex.Message + ")."; return false; }
            catch (IOException ex) { detail = "Temp-file probe failed: " + ex.Message; return null; }
        }

        public IReadOnlyList<string> GetFixedDriveRoots() => Drives.Keys.Select(d => d + @":\").ToList();
    }
}
