using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalveLin.Releases.Model;

/// <summary>
/// A module version as SubModule.xml states it: type char + four components, ordered
/// by (major, minor, revision, changeSet) - the v2 manifest field order. The full
/// tuple decides what "the same module version" means for acquisition, adoption and
/// inspection (v2 revision pin: a major/minor/revision match with a lower changeset
/// on Steam is the team's rebuild, not a different release).
///
/// Parsing is deliberately lenient: a string that does not parse is not an error;
/// downstream comparisons fall back to exact equality (v2 AreVersionsEquivalent
/// semantics). Validation of the manifest warns about unparseable versions instead of
/// rejecting them.
/// </summary>
public sealed class ModuleVersion : IComparable<ModuleVersion>
{
    private static readonly Regex Pattern =
        new Regex(@"^([abdev])?(\d{1,9})(?:\.(\d{1,9}))?(?:\.(\d{1,9}))?(?:\.(\d{1,9}))?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private ModuleVersion(char type, int major, int minor, int revision, int changeSet, string text)
    {
        Type = type; Major = major; Minor = minor; Revision = revision; ChangeSet = changeSet; Text = text;
    }

    /// <summary>'\0' when the type char is absent (e.g. "2.0.0").</summary>
    public char Type { get; }
    public int Major { get; }
    public int Minor { get; }
    public int Revision { get; }
    public int ChangeSet { get; }
    public string Text { get; }

    /// <summary>Null when the string is not a Bannerlord version.</summary>
    public static ModuleVersion TryParse(string text)
    {
        if (text == null) return null;
        // Surrounding whitespace is ignored and Text stores the trimmed form.
        var m = Pattern.Match(text.Trim());
        if (!m.Success) return null;
        int Part(int g) => m.Groups[g].Success ? int.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture) : 0;
        return new ModuleVersion(
            m.Groups[1].Success ? char.ToLowerInvariant(m.Groups[1].Value[0]) : '\0',
            Part(2), Part(3), Part(4), Part(5), text.Trim());
    }

    /// <summary>
    /// The type char plays no part in the order, so "v1.0.0" and "e1.0.0" compare equal. A null
    /// other sorts first.
    /// </summary>
    public int CompareTo(ModuleVersion other)
    {
        if (other == null) return 1;
        int c = Major.CompareTo(other.Major); if (c != 0) return c;
        c = Minor.CompareTo(other.Minor); if (c != 0) return c;
        c = Revision.CompareTo(other.Revision); if (c != 0) return c;
        return ChangeSet.CompareTo(other.ChangeSet);
    }

    /// <summary>
    /// The v2 "same release" test: the three first components, ignoring the
    /// changeSet (v2 revision pin). Type chars are not compared.
    /// </summary>
    public bool SameRelease(ModuleVersion other)
    {
        return other != null && Major == other.Major && Minor == other.Minor && Revision == other.Revision;
    }

    public override string ToString() => Text;
}
