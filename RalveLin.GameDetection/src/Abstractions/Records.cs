/*
 * Holds two result records: an immutable snapshot of one running process and a settable
 * description of a shortcut's target, each with an optional Error text next to its data.
 */
namespace RalveLin.GameDetection.Abstractions;

/// <summary>A running system process's name, PID and executable path.</summary>
public sealed class RunningProcess
{
    /// <summary>
    /// error defaults to null, so a process that was read without trouble can be built from name,
    /// id and path alone.
    /// </summary>
    public RunningProcess(string name, int id, string? executablePath, string? error = null)
    {
        Name = name;
        Id = id;
        ExecutablePath = executablePath;
        Error = error;
    }

    public string Name { get; }

    public int Id { get; }

    public string? ExecutablePath { get; }

    public string? Error { get; }
}

/// <summary>Where a .lnk shortcut points.</summary>
public sealed class ShortcutTarget
{
    public string? TargetPath { get; set; }

    public string? Arguments { get; set; }

    public string? WorkingDirectory { get; set; }

    public string? RelativePath { get; set; }

    public string? Error { get; set; }
}
