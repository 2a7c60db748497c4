using System.Collections.Generic;

namespace RalveLin.GameDetection.Abstractions;

/// <summary>
/// The filesystem as discovery sees it.
/// </summary>
public interface IFileSystem
{
    bool FileExists(string path);

    bool DirectoryExists(string path);

    /// <summary>Direct child directories of <paramref name="path"/>.</summary>
    IEnumerable<string> EnumerateDirectories(string path);

    /// <summary>Files directly under <paramref name="path"/> matching the wildcard pattern.</summary>
    IEnumerable<string> EnumerateFiles(string path, string searchPattern);

    string ReadAllText(string path);

    byte[] ReadAllBytes(string path);

    /// <summary>
    /// Used to compare paths that name the same folder in different forms.
    /// </summary>
    string GetCanonicalPath(string path);

    /// <summary>
    /// True/false/null write-access check against <paramref name="directory"/> (null =
    /// the check could not run).
    /// </summary>
    bool? CheckWriteAccess(string directory, out string detail);

    /// <summary>
    /// True/false/null by attempting creation of a unique temp file in <paramref name="directory"/>.
    /// </summary>
    bool? ProbeWriteWithTempFile(string directory, out string detail);

    /// <summary>Fixed local drive roots.</summary>
    IReadOnlyList<string> GetFixedDriveRoots();
}

/// <summary>Snapshot of running processes with the given names.</summary>
public interface IProcessList
{
    /// <summary>
    /// Only processes whose names are in processNames are returned; a process whose path could not
    /// be read still appears, with its Error set.
    /// </summary>
    IReadOnlyList<RunningProcess> GetProcesses(IEnumerable<string> processNames);
}

/// <summary>
/// Read-only access to registry data, by hive and view.
/// </summary>
public interface IRegistryReader
{
    /// <summary>One registry value.</summary>
    object? GetValue(RegistryHiveKind hive, RegistryViewKind view, string keyPath, string valueName);

    /// <summary>Direct subkey names of a key.</summary>
    IReadOnlyList<string> GetSubKeyNames(RegistryHiveKind hive, RegistryViewKind view, string keyPath);
}

/// <summary>Resolves a Windows .lnk shortcut.</summary>
public interface IShortcutResolver
{
    ShortcutTarget Resolve(string shortcutPath);
}

/// <summary>Known folders and environment-variable expansion.</summary>
public interface ISystemEnvironment
{
    /// <summary>
    /// Null when the folder cannot be resolved.
    /// </summary>
    string? GetFolder(KnownFolderKind kind);

    string ExpandEnvironmentVariables(string value);
}
