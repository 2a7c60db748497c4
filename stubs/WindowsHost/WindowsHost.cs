// Stand-in for a Windows PC under RalveLin.GameDetection's SystemAccess: the registry, the process list
// and the environment are held in memory and filled by the caller; the file system maps C:\ onto a folder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RalveLin.GameDetection.Abstractions;
using RalveLin.GameDetection.Parsing;

namespace RalveLin.Stubs.WindowsHost
{
    /// <summary>A stand-in Windows PC: fill its registry, processes and folders, then hand <see cref="Access"/> to GameLocator.</summary>
    public sealed class WindowsHost : IRegistryReader, IProcessList, ISystemEnvironment
    {
        // Registry keys and value names are case-insensitive on Windows; the view is ignored.
        private readonly Dictionary<string, Dictionary<string, object>> _keys = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>A PC whose C:\ is <paramref name="cDrive"/>; further drives are added to <see cref="FileSystem"/>.</summary>
        public WindowsHost(string cDrive)
        {
            FileSystem = new MappedFileSystem(cDrive);
            Access = new SystemAccess(FileSystem, this, this, this, new LnkShortcutResolver(FileSystem, this));
        }

        public MappedFileSystem FileSystem { get; }

        public SystemAccess Access { get; }

        public List<RunningProcess> Processes { get; } = new();

        public Dictionary<KnownFolderKind, string> Folders { get; } = new();

        public Dictionary<string, string> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);

        public void SetValue(RegistryHiveKind hive, string keyPath, string valueName, object value)
        {
            string key = hive + @"\" + keyPath.Trim('\\');
            if (!_keys.TryGetValue(key, out var values)) { _keys[key] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); }
            values[valueName] = value;
        }

        public object GetValue(RegistryHiveKind hive, RegistryViewKind view, string keyPath, string valueName)
            => _keys.TryGetValue(hive + @"\" + keyPath.Trim('\\'), out var values) && values.TryGetValue(valueName, out var v) ? v : null;

        public IReadOnlyList<string> GetSubKeyNames(RegistryHiveKind hive, RegistryViewKind view, string keyPath)
        {
            string prefix = hive + @"\" + keyPath.Trim('\\') + @"\";
            return _keys.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(k => k.Substring(prefix.Length).Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public IReadOnlyList<RunningProcess> GetProcesses(IEnumerable<string> processNames)
            => Processes.Where(p => processNames.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList();

        public string GetFolder(KnownFolderKind kind) => Folders.TryGetValue(kind, out var f) ? f : null;

        public string ExpandEnvironmentVariables(string value)
            => value == null ? null : Regex.Replace(value, "%([^%]+)%", m => Variables.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
    }
}
