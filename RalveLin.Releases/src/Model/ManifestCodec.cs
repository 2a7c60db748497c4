/*
 * Converts a release manifest between its model objects and JSON. ToJson and ToCanonicalBytes
 * build a JsonObject tree and serialise it, while Parse and FromJson turn a parsed tree back into
 * a ReleaseManifest and check each field's JSON type as they go. Each level (top, module,
 * dependency, file and scene) keeps the keys it does not model in an Extra object, and writing
 * merges those extras in beneath the model keys, so unknown fields survive a read and write. Type
 * errors raise ManifestFormatException with a path such as manifest.modules[1].files[0].size. The
 * key arrays decide what counts as modelled: a modelled key missing from its array would also be
 * copied into Extra.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveLin.Releases.Json;

namespace RalveLin.Releases.Model;

/// <summary>
/// The scenes a module declares (from its SubModule.xml).
/// </summary>
public sealed class SceneInfo
{
    public string Name { get; set; }          // "Main", "Battle_Town"
    public string UniqueToken { get; set; }   // "CalradiaCustomBattle_Main"
    public string Revision { get; set; }
    /// <summary>
    /// Holds a scene entry's keys other than name, uniqueToken and revision; ModuleFromJson fills
    /// it and Carry writes it back. It starts empty rather than null.
    /// </summary>
    public JsonObject Extra { get; set; } = new JsonObject();
}

/// <summary>manifest.json is not in the form the contract describes (CONTRACTS §8).</summary>
public sealed class ManifestFormatException : FormatException
{
    public ManifestFormatException(string message) : base(message) { }
}

/// <summary>
/// Writes and reads manifest.json. The file is the signed thing, so its bytes are
/// canonical (JsonNode.ToCanonicalBytes: sorted keys, compact, UTF-8 without BOM) and its shape is
/// CONTRACTS §8's: a key this build does not model is carried through instead of being
/// dropped - a newer publisher's manifest re-serialises with its extra fields intact.
/// </summary>
public static class ManifestCodec
{
    /// <summary>
    /// Builds the tree with ToJson and then serialises it canonically, so the order in which ToJson
    /// sets keys has no effect on the bytes.
    /// </summary>
    public static byte[] ToCanonicalBytes(ReleaseManifest m)
    {
        return ToJson(m).ToCanonicalBytes();
    }

    /// <summary>Parses and validates, so a malformed document fails here and not later.</summary>
    public static ReleaseManifest Parse(byte[] utf8)
    {
        // JsonParser.Parse turns the UTF-8 bytes into a node tree, and FromJson then rejects any
        // tree that does not have the manifest's shape.
        return FromJson(JsonParser.Parse(utf8));
    }

    public static JsonObject ToJson(ReleaseManifest m)
    {
        // The extras are copied first and the model keys are assigned after them, so a same-named
        // extra is overwritten; reversing the two steps would let an extra replace a modelled
        // value.
        var j = new JsonObject();
        foreach (var kv in m.Extra ?? new JsonObject()) j[kv.Key] = kv.Value;   // never clobber a model key
        j["schema"] = m.Schema;
        j["releaseId"] = m.ReleaseId;
        j["channel"] = m.Channel;
        j["publishedAt"] = m.PublishedAt;
        j["publishedBy"] = m.PublishedBy;
        var notes = new JsonObject();
        // A null Notes map is written as an empty object, so the notes key is always present in
        // the output.
        foreach (var kv in m.Notes ?? new SortedDictionary<string, string>(StringComparer.Ordinal)) notes[kv.Key] = kv.Value;
        j["notes"] = notes;
        // Unlike endpoints, game is written even when Game is null, and in that case both of its
        // fields hold null.
        j["game"] = new JsonObject { ["minVersion"] = m.Game?.MinVersion, ["maxVersion"] = m.Game?.MaxVersion };
        j["modules"] = new JsonArray(m.Modules.Select(ModuleToJson));
        // When the model has no endpoints, the endpoints key is left out, and FromJson reads a
        // missing block back as a null Endpoints.
        if (m.Endpoints != null)
            j["endpoints"] = new JsonObject
            {
                ["base"] = m.Endpoints.Base, ["files"] = m.Endpoints.Files,
                ["queue"] = m.Endpoints.Queue, ["support"] = m.Endpoints.Support
            };
        return j;
    }

    /// <summary>
    /// Writes one module. Dependency, file and scene entries are built from their model keys and
    /// then topped up through Carry, which adds an extra only where no model key of that name
    /// already exists.
    /// </summary>
    private static JsonNode ModuleToJson(ManifestModule mod)
    {
        var j = new JsonObject();
        foreach (var kv in mod.Extra ?? new JsonObject()) j[kv.Key] = kv.Value;
        j["id"] = mod.Id;
        j["name"] = mod.Name;
        j["version"] = mod.Version;
        j["folder"] = mod.Folder;
        j["role"] = mod.Role;
        j["dependsOn"] = new JsonArray(mod.DependsOn.Select(d =>
        {
            var o = new JsonObject { ["id"] = d.Id };
            // version and optional are written only when they carry information. FromJson reads an
            // absent optional as false, so {"id":"X"} comes back as a required dependency with no
            // version.
            if (d.Version != null) o["version"] = d.Version;
            if (d.Optional) o["optional"] = true;
            return Carry(o, d.Extra);
        }));
        j["workshopItem"] = mod.WorkshopItem;
        j["files"] = new JsonArray(mod.Files.Select(f =>
        {
            var o = new JsonObject
            {
                ["path"] = f.Path, ["size"] = f.Size, ["sha256"] = f.Sha256,
                ["objectSize"] = f.ObjectSize, ["exec"] = f.Exec
            };
            // Only one of chunkIndex and object is written, chosen by Chunked, whatever the model
            // holds in the other field.
            if (f.Chunked)
            {
                o["chunked"] = true;
                o["chunkIndex"] = f.ChunkIndex;
            }
            else
                o["object"] = f.Object;
            return Carry(o, f.Extra);
        }));
        j["scenes"] = new JsonArray(mod.Scenes.Select(s =>
            Carry(new JsonObject { ["name"] = s.Name, ["uniqueToken"] = s.UniqueToken, ["revision"] = s.Revision }, s.Extra)));
        return j;
    }

    public static ReleaseManifest FromJson(JsonNode node)
    {
        // A root that is not an object, such as an array or a string, is rejected before any field
        // is read.
        var o = node as JsonObject ?? throw new ManifestFormatException("manifest: the document is not a JSON object");
        var m = new ReleaseManifest();
        // schema is the only required top-level scalar, and the other strings read as null when
        // absent. The strings are type-checked before the schema comparison, so a wrongly typed
        // releaseId is reported ahead of an unsupported schema.
        m.Schema = (int)(Long(o, "schema", "manifest") ?? throw new ManifestFormatException("manifest.schema is missing"));
        m.ReleaseId = Str(o, "releaseId", "manifest");
        m.Channel = Str(o, "channel", "manifest");
        m.PublishedAt = Str(o, "publishedAt", "manifest");
        m.PublishedBy = Str(o, "publishedBy", "manifest");
        if (m.Schema != ReleaseManifest.CurrentSchema)
            throw new ManifestFormatException($"manifest.schema {m.Schema} is not supported (this build reads schema 1)");

        // notes is optional, but each of its values must be a JSON string: {"en": 5} fails with
        // manifest.notes.en must be a string.
        var notes = Obj(o, "notes", "manifest");
        if (notes != null)
            foreach (var kv in notes)
                m.Notes[kv.Key] = kv.Value.AsString() ?? throw new ManifestFormatException($"manifest.notes.{kv.Key} must be a string");
        var game = Obj(o, "game", "manifest");
        if (game != null)
        {
            m.Game.MinVersion = Str(game, "minVersion", "manifest.game");
            m.Game.MaxVersion = Str(game, "maxVersion", "manifest.game");
        }
        var ep = Obj(o, "endpoints", "manifest");
        if (ep != null)
            m.Endpoints = new ReleaseEndpoints
            {
                Base = Str(ep, "base", "manifest.endpoints"),
                Files = Str(ep, "files", "manifest.endpoints"),
                Queue = Str(ep, "queue", "manifest.endpoints"),
                Support = Str(ep, "support", "manifest.endpoints")
            };
        // modules is required, and a missing, null or non-array value all fail here.
        if (o["modules"] is not JsonArray mods)
            throw new ManifestFormatException("manifest.modules must be an array");
        int i = 0;
        // The running index goes into each module's path, so errors in the third module read
        // manifest.modules[2]....
        foreach (var node2 in mods)
            m.Modules.Add(ModuleFromJson(node2, $"manifest.modules[{i++}]"));
        // Every top-level key outside TopKeys goes into Extra for ToJson to write back.
        foreach (var kv in o)
            if (!TopKeys.Contains(kv.Key)) m.Extra[kv.Key] = kv.Value;
        return m;
    }

    private static ManifestModule ModuleFromJson(JsonNode node, string where)
    {
        var o = node as JsonObject ?? throw new ManifestFormatException($"{where} must be an object");
        var mod = new ManifestModule
        {
            Id = Str(o, "id", where),
            Name = Str(o, "name", where),
            Version = Str(o, "version", where),
            Folder = Str(o, "folder", where),
            Role = Str(o, "role", where),
            WorkshopItem = Str(o, "workshopItem", where)
        };
        // dependsOn and scenes are optional. When one is absent, or present but not an array, it
        // is skipped and its list stays as constructed; files, by contrast, must be an array.
        if (o["dependsOn"] is JsonArray deps)
        {
            int d = 0;
            foreach (var node2 in deps)
            {
                var at = $"{where}.dependsOn[{d++}]";
                var dep = node2 as JsonObject ?? throw new ManifestFormatException($"{at} must be an object");
                mod.DependsOn.Add(new ModuleDependency
                {
                    Id = Str(dep, "id", at),
                    Version = Str(dep, "version", at),
                    Optional = dep["optional"]?.AsBool() ?? false,
                    Extra = ExtraOf(dep, DependencyKeys)
                });
            }
        }
        if (o["files"] is not JsonArray files)
            throw new ManifestFormatException($"{where}.files must be an array");
        int i = 0;
        foreach (var node2 in files)
        {
            var at = $"{where}.files[{i++}]";
            var f = node2 as JsonObject ?? throw new ManifestFormatException($"{at} must be an object");
            // size and objectSize are required integers, while path, sha256, object and chunkIndex
            // may be absent. Whether the combination makes sense is left to ManifestValidator.
            mod.Files.Add(new ManifestFile
            {
                Path = Str(f, "path", at),
                Size = Long(f, "size", at) ?? throw new ManifestFormatException($"{at}.size is missing"),
                Sha256 = Str(f, "sha256", at),
                Object = Str(f, "object", at),
                ObjectSize = Long(f, "objectSize", at) ?? throw new ManifestFormatException($"{at}.objectSize is missing"),
                Exec = f["exec"]?.AsBool() ?? false,
                Chunked = f["chunked"]?.AsBool() ?? false,
                ChunkIndex = Str(f, "chunkIndex", at),
                Extra = ExtraOf(f, FileKeys)
            });
        }
        if (o["scenes"] is JsonArray scenes)
        {
            int i2 = 0;
            foreach (var node2 in scenes)
            {
                var at = $"{where}.scenes[{i2++}]";
                var s = node2 as JsonObject ?? throw new ManifestFormatException($"{at} must be an object");
                mod.Scenes.Add(new SceneInfo
                {
                    Name = Str(s, "name", at),
                    UniqueToken = Str(s, "uniqueToken", at),
                    Revision = Str(s, "revision", at),
                    Extra = ExtraOf(s, SceneKeys)
                });
            }
        }
        // The same carry-through as at the top level, checked against ModuleKeys.
        foreach (var kv in o)
            if (!ModuleKeys.Contains(kv.Key)) mod.Extra[kv.Key] = kv.Value;
        return mod;
    }

    /// <summary>
    /// Lookups in these arrays use Contains, which compares strings exactly, so a key spelled
    /// "Schema" is treated as unknown and carried in Extra.
    /// </summary>
    private static readonly string[] TopKeys =
        { "schema", "releaseId", "channel", "publishedAt", "publishedBy", "notes", "game", "modules", "endpoints" };

    private static readonly string[] ModuleKeys =
        { "id", "name", "version", "folder", "role", "dependsOn", "workshopItem", "files", "scenes" };

    // Like a module's, the keys of a dependency, file or scene entry that this build does not
    // model are carried through, so a newer manifest re-serialises to its signed bytes.
    private static readonly string[] DependencyKeys = { "id", "version", "optional" };

    private static readonly string[] FileKeys =
        { "path", "size", "sha256", "object", "objectSize", "exec", "chunked", "chunkIndex" };

    private static readonly string[] SceneKeys = { "name", "uniqueToken", "revision" };

    /// <summary>
    /// Returns a fresh object holding the keys missing from known, so an entry with only modelled
    /// keys gets an empty Extra, never a null one.
    /// </summary>
    private static JsonObject ExtraOf(JsonObject o, string[] known)
    {
        var extra = new JsonObject();
        foreach (var kv in o)
            if (!known.Contains(kv.Key)) extra[kv.Key] = kv.Value;
        return extra;
    }

    /// <summary>Adds an entry's carried-through keys; a model key already written wins.</summary>
    private static JsonObject Carry(JsonObject o, JsonObject extra)
    {
        foreach (var kv in extra ?? new JsonObject())
            if (!o.ContainsKey(kv.Key)) o[kv.Key] = kv.Value;
        return o;
    }

    /// <summary>
    /// Str, Long and Obj all treat an absent key and an explicit JSON null the same way, returning
    /// null and leaving the caller to decide whether that is an error. A present value of the wrong
    /// type throws; for example, "size": "12" under manifest.modules[0].files[1] gives
    /// manifest.modules[0].files[1].size must be an integer.
    /// </summary>
    private static string Str(JsonObject o, string key, string where)
    {
        var n = o[key];
        if (n == null || n.IsNull) return null;
        return n.AsString() ?? throw new ManifestFormatException($"{where}.{key} must be a string");
    }

    private static long? Long(JsonObject o, string key, string where)
    {
        var n = o[key];
        if (n == null || n.IsNull) return null;
        return n.AsLong() ?? throw new ManifestFormatException($"{where}.{key} must be an integer");
    }

    private static JsonObject Obj(JsonObject o, string key, string where)
    {
        var n = o[key];
        if (n == null || n.IsNull) return null;
        return n.AsObject() ?? throw new ManifestFormatException($"{where}.{key} must be an object");
    }
}
