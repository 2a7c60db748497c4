using System;
using System.IO;
using System.Linq;

namespace RalveLin.Releases.Model
{
    /// <summary>
    /// Module-relative paths as the manifest writes them: '/'-separated, no leading '/'. The
    /// safety rule is the same on every OS, since the publisher and the client both validate.
    /// </summary>
    public static class RelativePath
    {
        private static readonly string[] ExecutableExtensions = { ".exe", ".dll", ".bat", ".cmd", ".ps1", ".sh" };

        /// <summary>The path of <paramref name="fullPath"/> below <paramref name="root"/>, '/'-separated.</summary>
        public static string FromFileSystem(string root, string fullPath)
        {
            // The root may be relative while enumerated entries are absolute.
            string prefix = OsPath.WithTrailingSeparator(Path.GetFullPath(root));
            string full = Path.GetFullPath(fullPath);
            if (!full.StartsWith(prefix, OsPath.Comparison))
                throw new ArgumentException("'" + fullPath + "' is not inside '" + root + "'");
            return full.Substring(prefix.Length).Replace(Path.DirectorySeparatorChar, '/');
        }

        /// <summary>The full path of a manifest path under <paramref name="root"/>; an unsafe path throws InvalidDataException.</summary>
        public static string ToFileSystem(string root, string relativePath)
        {
            if (!IsSafe(relativePath, out var reason))
                throw new InvalidDataException("unsafe path '" + relativePath + "': " + reason);
            return Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>False, with a reason, for anything that could leave the module folder on Windows or elsewhere.</summary>
        public static bool IsSafe(string relativePath, out string reason)
        {
            if (string.IsNullOrEmpty(relativePath)) reason = "empty";
            else if (relativePath.StartsWith("/", StringComparison.Ordinal)) reason = "starts with '/'";
            else if (relativePath.IndexOf('\\') >= 0) reason = "contains '\\'";
            else if (relativePath.IndexOf(':') >= 0) reason = "contains ':'";
            else if (relativePath.IndexOf('\0') >= 0) reason = "contains NUL";
            else if (relativePath.Split('/').Any(s => s.Length == 0 || s == "." || s == "..")) reason = "has an empty, '.' or '..' element";
            else reason = null;
            return reason == null;
        }

        /// <summary>One safe path element: a folder or file name.</summary>
        public static bool IsSafeSegment(string name) => IsSafe(name, out _) && name.IndexOf('/') < 0;

        /// <summary>By extension: files Windows runs or loads as code.</summary>
        public static bool IsExecutable(string relativePath)
            => ExecutableExtensions.Any(e => relativePath.EndsWith(e, StringComparison.OrdinalIgnoreCase));
    }
}
