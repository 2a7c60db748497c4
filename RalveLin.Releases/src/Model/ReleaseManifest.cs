using System;
using System.Collections.Generic;
using System.Linq;
using RalveLin.Releases.Json;

namespace RalveLin.Releases.Model
{
    /// <summary>
    /// The module roles a release module can carry.
    /// </summary>
    public static class ModuleRoles
    {
        public const string Event = "event";
        public const string Core = "core";
        public const string AdminClient = "admin-client";

        /// <summary>
        /// Roles are compared ordinally, so "Core" is not a known role.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[] { Event, Core, AdminClient };

        public static bool IsKnown(string role)
        {
            return All.Contains(role, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// One release of the mod (schema 1): everything a client and the server
    /// need to validate, cache and install it.
    /// </summary>
    public sealed class ReleaseManifest
    {
        public const int CurrentSchema = 1;

        /// <summary>
        /// A new manifest defaults to the current schema.
        /// </summary>
        public int Schema { get; set; } = CurrentSchema;
        public string ReleaseId { get; set; }
        public string Channel { get; set; }
        public string PublishedAt { get; set; }
        public string PublishedBy { get; set; }
        public ReleaseEndpoints Endpoints { get; set; }
        public GameRange Game { get; set; } = new GameRange();
        public SortedDictionary<string, string> Notes { get; set; } =
            new SortedDictionary<string, string>(StringComparer.Ordinal);
        public List<ManifestModule> Modules { get; set; } = new List<ManifestModule>();
        public JsonObject Extra { get; set; } = new JsonObject();

        public ManifestModule FindModule(string id)
        {
            // Module ids are compared case-sensitively here, while FindFile ignores case for
            // paths.
            return Modules.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.Ordinal));
        }

        public IEnumerable<ManifestFile> AllFiles => Modules.SelectMany(m => m.Files);

        /// <summary>
        /// The total is the sum of the installed sizes of all files, not of the stored object
        /// sizes.
        /// </summary>
        public long TotalSize => Modules.Sum(m => m.TotalSize);
    }

    /// <summary>
    /// The game versions the modules were built and tested against.
    /// </summary>
    public sealed class GameRange
    {
        public string MinVersion { get; set; }
        public string MaxVersion { get; set; }
    }

    /// <summary>
    /// The service paths for this release. Site-relative by default.
    /// </summary>
    public sealed class ReleaseEndpoints
    {
        public string Base { get; set; }
        public string Files { get; set; } = "/files/releases/";
        public string Queue { get; set; } = "/api/queue";
        public string Support { get; set; } = "/api/support";
    }

    /// <summary>
    /// One module of the release, mirroring the <c>SubModule.xml</c> shape
    /// (Id / Name / Version plus dependencies and scenes) with the release's
    /// own folder name and its file list on top.
    /// </summary>
    public sealed class ManifestModule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Folder { get; set; }
        public string Role { get; set; }
        public List<ModuleDependency> DependsOn { get; set; } = new List<ModuleDependency>();
        public string WorkshopItem { get; set; }
        public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();

        /// <summary>
        /// The module's scenes, read from its <c>scene.xscene</c> files. A
        /// module without scenes leaves this empty.
        /// </summary>
        public List<SceneInfo> Scenes { get; set; } = new List<SceneInfo>();

        public JsonObject Extra { get; set; } = new JsonObject();

        public long TotalSize => Files.Sum(f => f.Size);

        public ManifestFile FindFile(string path)
        {
            // Paths are matched ignoring case, the same way ModuleScanner refuses paths that
            // differ only by case.
            return Files.FirstOrDefault(f =>
                string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class ModuleDependency
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public bool Optional { get; set; }
        public JsonObject Extra { get; set; } = new JsonObject();
    }

    /// <summary>
    /// One file of a module. A plain file is stored as a single object; a
    /// chunked file is reached through its chunk index object.
    ///
    /// <see cref="Size"/> is the installed file's length; the length of the
    /// bytes stored under the object path is <see cref="ObjectSize"/>.
    /// </summary>
    public sealed class ManifestFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }

        /// <summary>The plain file's object path.</summary>
        public string Object { get; set; }

        /// <summary>Length of the bytes stored under <see cref="Object"/>.</summary>
        public long ObjectSize { get; set; }
        public bool Exec { get; set; }
        public bool Chunked { get; set; }
        public string ChunkIndex { get; set; }
        public JsonObject Extra { get; set; } = new JsonObject();

        /// <summary>The only stored object for a plain file; the index object for a
        /// chunked one.</summary>
        public string PrimaryObject => Chunked ? ChunkIndex : Object;

        /// <summary>The extension of <see cref="PrimaryObject"/>.</summary>
        public string ObjectExtension => ObjectNames.Extension(PrimaryObject);
    }
}
