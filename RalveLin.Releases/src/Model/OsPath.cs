using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RalveLin.Releases.Model;

/// <summary>
/// Windows path semantics. The team runs Windows; the build host may be anything.
/// v2 compared module paths with OrdinalIgnoreCase everywhere - this is the one place
/// that decides, so "is this file inside the game folder" and "is this one of our
/// modules" cannot disagree.
/// </summary>
public static class OsPath
{
    public static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    public static StringComparison Comparison => ComparisonFor(IsWindows);

    public static StringComparer Comparer => ComparerFor(IsWindows);

    // Pure versions take the platform as a parameter - tests drive both branches on
    // one machine.
    public static StringComparison ComparisonFor(bool windows) =>
        windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static StringComparer ComparerFor(bool windows) =>
        windows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Trailing separators are dropped, except on a root path that is nothing else
    /// ("/" stays "/" - an empty prefix or key is never what the caller meant).
    /// </summary>
    public static string TrimEndSeparators(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        // Backslash counts as a separator only on Windows; elsewhere it is an ordinary filename
        // character.
        var trimmed = IsWindows ? path.TrimEnd('\\', '/') : path.TrimEnd('/');
        // A path made only of separators trims to empty, so its first character is kept: "//"
        // gives "/".
        return trimmed.Length == 0 ? path.Substring(0, 1) : trimmed;
    }

    /// <summary>A path guaranteed to end in exactly one directory separator.</summary>
    public static string WithTrailingSeparator(string dir)
    {
        var t = TrimEndSeparators(dir);
        // TrimEndSeparators leaves a root like "/" as it is, so the separator is not added twice
        // there.
        return t.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? t : t + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Strict containment: inside the root, not equal to it. "C:\Game2" is not inside
    /// "C:\Game", and neither is "C:\Game" inside itself. Comparison is
    /// case-insensitive on Windows, ordinal everywhere else. A malformed path is
    /// "not inside" - callers that act on this answer must not act on garbage.
    /// </summary>
    public static bool IsStrictlyUnder(string path, string root)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root)) return false;
        try
        {
            // Both sides gain a trailing separator before the prefix test, so "C:\Game2\" does not
            // start with "C:\Game\".
            var p = WithTrailingSeparator(Path.GetFullPath(path));
            var r = WithTrailingSeparator(Path.GetFullPath(root));
            // Length must exceed the root's, which excludes the root itself once both end in a
            // separator.
            return p.Length > r.Length && p.StartsWith(r, Comparison);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>True when the two paths name the same folder on this platform.</summary>
    public static bool SameFolder(string a, string b) =>
        string.Equals(TrimEndSeparators(Path.GetFullPath(a)), TrimEndSeparators(Path.GetFullPath(b)), Comparison);
}
