/*
 * Groups the file system, registry, process list, environment and shortcut services into one
 * object for discovery code to take. CreateReal wires the Windows implementations, building the
 * file system and environment first because the .lnk resolver is constructed with those same two
 * instances, so shortcut resolution works through them rather than its own copies.
 */
using RalveLin.GameDetection.Parsing;
using RalveLin.GameDetection.Windows;

namespace RalveLin.GameDetection.Abstractions;

/// <summary>
/// Bundle of the five system-service interfaces used by discovery.
/// </summary>
public sealed class SystemAccess
{
    /// <summary>
    /// Arguments are stored exactly as given, with no null checks.
    /// </summary>
    public SystemAccess(IFileSystem fileSystem, IRegistryReader registry, IProcessList processes, ISystemEnvironment environment, IShortcutResolver shortcuts)
    {
        FileSystem = fileSystem;
        Registry = registry;
        Processes = processes;
        Environment = environment;
        Shortcuts = shortcuts;
    }

    public IFileSystem FileSystem { get; }

    public IRegistryReader Registry { get; }

    public IProcessList Processes { get; }

    public ISystemEnvironment Environment { get; }

    public IShortcutResolver Shortcuts { get; }

    /// <summary>Wiring for the real machine.</summary>
    public static SystemAccess CreateReal()
    {
        var fileSystem = new WindowsFileSystem();
        var environment = new WindowsEnvironment();
        return new SystemAccess(
            fileSystem,
            new WindowsRegistryReader(),
            new WindowsProcessList(),
            environment,
            new LnkShortcutResolver(fileSystem, environment));
    }
}
