using System.Collections.Generic;
using RalveLin.GameDetection.Abstractions;

namespace RalveLin.GameDetection.Sources
{
    /// <summary>
    /// Shared mutable state of one detection run: evidence found while probing, candidates rejected
    /// along the way, and hints for the report.
    /// </summary>
    public sealed class DiscoveryContext
    {
        /// <summary>
        /// One context is created per run; Hints and Rejections start empty and are filled by the
        /// sources.
        /// </summary>
        public DiscoveryContext(SystemAccess system, DetectionOptions options)
        {
            System = system;
            Options = options;
        }

        public SystemAccess System { get; }
        public DetectionOptions Options { get; }
        public IFileSystem Fs => System.FileSystem;
        public IRegistryReader Registry => System.Registry;
        public ISystemEnvironment Env => System.Environment;
        public List<string> Hints { get; } = new();
        public List<RejectedCandidate> Rejections { get; } = new();

        /// <summary>
        /// Any value that is not a string, such as a DWORD or binary value, becomes null just as a
        /// missing value does.
        /// </summary>
        public string RegString(RegistryHiveKind hive, RegistryViewKind view, string key, string value)
            => Registry.GetValue(hive, view, key, value) as string;
    }
}
