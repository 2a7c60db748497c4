using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RalveLin.Releases.Model;

namespace RalveLin.Releases.Modules
{
    /// <summary>
    /// One file below a module folder, as found on disk.
    /// </summary>
    public sealed class ScannedFile
    {
        public string FullPath { get; set; }

        /// <summary>module-relative, '/' separated.</summary>
        public string Path { get; set; }

        public long Size { get; set; }
    }

    /// <summary>
    /// Walks a module folder for publishing.
    ///
    /// Everything below the folder is released, except the junk
    /// <see cref="DefaultExcludes"/> describe.
    ///
    /// Links and junctions are refused outright: the publisher ships bytes, and
    /// a link is a way for the tree it looks at being a different one than gets
    /// uploaded.
    /// </summary>
    public static class ModuleScanner
    {
        public static readonly IReadOnlyList<string> DefaultExcludes = new[]
        {
            ".git/**", "**/.git/**", ".gitattributes", ".gitignore",
            "**/Thumbs.db", "Thumbs.db", "**/desktop.ini", "desktop.ini",
            "**/.DS_Store", ".DS_Store", "**/*.tmp", "*.tmp", "**/~$*", "~$*",
        };

        /// <param name="moduleFolder">the folder that is the module.</param>
        /// <param name="extraExcludes">globs on top of <see cref="DefaultExcludes"/>.</param>
        /// <param name="warnings">collects one line per excluded item; may be null.</param>
        public static List<ScannedFile> Scan(string moduleFolder, IEnumerable<string> extraExcludes = null, List<string> warnings = null)
        {
            if (!Directory.Exists(moduleFolder))
            {
                throw new DirectoryNotFoundException("Module folder not found: " + moduleFolder);
            }
            // All globs are compiled once per scan rather than once per entry.
            var excludes = DefaultExcludes.Concat(extraExcludes ?? Enumerable.Empty<string>())
                .Select(GlobToRegex).ToList();

            var result = new List<ScannedFile>();
            // The walk uses an explicit stack, so deep trees do not recurse. The order of
            // traversal does not matter, because the result is sorted afterwards.
            var stack = new Stack<DirectoryInfo>();
            stack.Push(new DirectoryInfo(moduleFolder));

            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                foreach (var entry in dir.EnumerateFileSystemInfos())
                {
                    string rel = RelativePath.FromFileSystem(moduleFolder, entry.FullName);
                    // This is checked before excludes, so even a link whose name is excluded
                    // aborts the scan.
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new InvalidDataException(
                            "'" + rel + "' is a link or junction; a module folder must contain plain files only");
                    }
                    bool isDir = (entry.Attributes & FileAttributes.Directory) != 0;
                    if (excludes.Any(x => x.IsMatch(rel) || (isDir && x.IsMatch(rel + "/"))))
                    {
                        warnings?.Add("excluded: " + rel + (isDir ? "/" : string.Empty));
                        continue;
                    }
                    if (isDir)
                    {
                        stack.Push((DirectoryInfo)entry);
                        continue;
                    }
                    string reason;
                    // Safety is checked for files only; a directory's name is checked as part of
                    // each file path below it.
                    if (!RelativePath.IsSafe(rel, out reason))
                    {
                        throw new InvalidDataException("'" + rel + "' cannot be published: " + reason);
                    }
                    result.Add(new ScannedFile { FullPath = entry.FullName, Path = rel, Size = ((FileInfo)entry).Length });
                }
            }

            // Ordinal sorting gives a stable file order that does not depend on culture or on how
            // the file system enumerates.
            result.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));

            // 'Mods/X' and 'mods/x' are one file on Windows and two on a site;
            // refuse the tree rather than publish something that cannot install
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in result)
            {
                // Sorting is ordinal but the set ignores case, so the duplicate is found wherever
                // the two paths fall in the list, and the path reported is the second one seen.
                if (!seen.Add(f.Path))
                {
                    throw new InvalidDataException("Two files differ only by case: " + f.Path);
                }
            }
            return result;
        }

        /// <summary>
        /// '**/' also matches the empty string, so '**/.git/**' covers a
        /// top-level '.git' as well.
        /// </summary>
        internal static Regex GlobToRegex(string glob)
        {
            var pattern = new StringBuilder("^");
            for (int i = 0; i < glob.Length; i++)
            {
                char c = glob[i];
                if (c == '*' && i + 1 < glob.Length && glob[i + 1] == '*')
                {
                    if (i + 2 < glob.Length && glob[i + 2] == '/')
                    {
                        pattern.Append("(?:.*/)?");
                        i += 2;
                    }
                    else
                    {
                        pattern.Append(".*");
                        i++;
                    }
                    continue;
                }
                if (c == '*') { pattern.Append("[^/]*"); continue; }
                if (c == '?') { pattern.Append("[^/]"); continue; }
                // Every other character is escaped, so '.', '$' and the like in a glob match only
                // themselves.
                pattern.Append(Regex.Escape(c.ToString()));
            }
            pattern.Append('$');
            // The regex ignores case to match Windows names, so "THUMBS.DB" is excluded too.
            return new Regex(pattern.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
