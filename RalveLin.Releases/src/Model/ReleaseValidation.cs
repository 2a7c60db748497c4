/*
 * Checks a ReleaseManifest against the rules that can be tested from the manifest alone and
 * gathers the problems into errors and warnings, rather than stopping at the first one. Validate
 * works through the top-level fields, then each module, then each module's files and scenes, and
 * every message names its place, as in modules[0] (id) file 'x'. Path safety comes from
 * RelativePath, object names from ObjectNames and supported transports from TransportCodecs, so
 * the rules here change when those do.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RalveLin.Releases.Transport;

namespace RalveLin.Releases.Model;

/// <summary>
/// What validating a manifest found. Errors make the draft unpublishable; warnings
/// (an exec flag the extension contradicts, a version string that is not Bannerlord) do not.
/// </summary>
public sealed class ValidationResult
{
    public List<string> Errors { get; } = new List<string>();
    public List<string> Warnings { get; } = new List<string>();

    /// <summary>
    /// Warnings have no effect on validity, so a result that holds only warnings is valid.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    /// <summary>
    /// Errors are listed before warnings, one per line, each prefixed with its kind.
    /// </summary>
    public override string ToString()
    {
        return string.Join(Environment.NewLine,
            Errors.Select(e => "error: " + e).Concat(Warnings.Select(w => "warning: " + w)));
    }
}

/// <summary>
/// What can be said about a manifest without the files behind it: the shape, the
/// names, the promises between files and objects. It cannot say whether the objects
/// exist. A draft that validates here can still be unpublishable; one that fails must
/// never be.
/// </summary>
public static class ManifestValidator
{
    /// <summary>
    /// Checks shape only: eight digits, six digits and eight lowercase hex characters, joined by
    /// dashes. The digits are not checked as a real date or time.
    /// </summary>
    public static readonly Regex ReleaseIdPattern =
        new Regex(@"^\d{8}-\d{6}-[0-9a-f]{8}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A lowercase letter followed by up to 31 lowercase letters, digits or dashes, so at most 32
    /// characters; "Beta" and "1beta" both fail.
    /// </summary>
    public static readonly Regex ChannelPattern =
        new Regex(@"^[a-z][a-z0-9-]{0,31}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Uppercase hex fails, so a hash must be lowercase before it is stored.
    /// </summary>
    public static readonly Regex Sha256Pattern =
        new Regex(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A transport extension is limited to 1 to 16 lowercase letters or digits. A workshop item
    /// must be plain decimal digits, up to 20 of them.
    /// </summary>
    private static readonly Regex ExtPattern = new Regex(@"^[a-z0-9]{1,16}$", RegexOptions.CultureInvariant);
    private static readonly Regex WorkshopPattern = new Regex(@"^\d{1,20}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Each check adds to the same result and the method never returns early, so a manifest with
    /// several faults reports all of them. The one skip is per file, on a bad object name.
    /// </summary>
    public static ValidationResult Validate(ReleaseManifest m)
    {
        var result = new ValidationResult();

        if (m.Schema != ReleaseManifest.CurrentSchema)
            result.Errors.Add("schema must be " + ReleaseManifest.CurrentSchema);

        if (m.ReleaseId == null || !ReleaseIdPattern.IsMatch(m.ReleaseId))
            result.Errors.Add($"releaseId '{m.ReleaseId}' does not match yyyyMMdd-HHmmss-<8 hex>");

        if (m.Channel == null || !ChannelPattern.IsMatch(m.Channel))
            result.Errors.Add($"channel '{m.Channel}' is not a valid channel name (lowercase letters, digits, '-')");

        // Only this exact form with a literal Z is accepted, so an offset such as +00:00 or
        // fractional seconds fail.
        if (m.PublishedAt == null ||
            !DateTime.TryParseExact(m.PublishedAt, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out _))
            result.Errors.Add($"publishedAt '{m.PublishedAt}' must be UTC yyyy-MM-ddTHH:mm:ssZ");

        if (string.IsNullOrWhiteSpace(m.PublishedBy))
            result.Warnings.Add("publishedBy is empty");

        if (m.Notes.Count > 0 && !m.Notes.ContainsKey("en"))
            result.Warnings.Add("notes has no 'en' entry (the team language)");

        // A missing base is only a warning. A present one must be an absolute https URL, or an
        // http URL whose host is loopback; http to any other host is an error.
        if (m.Endpoints == null || string.IsNullOrWhiteSpace(m.Endpoints.Base))
            result.Warnings.Add("endpoints.base is missing: the updater falls back to its built-in base URL");
        else if (!Uri.TryCreate(m.Endpoints.Base, UriKind.Absolute, out var baseUri) ||
                 (baseUri.Scheme != "https" && !(baseUri.Scheme == "http" && baseUri.IsLoopback)))
            result.Errors.Add($"endpoints.base '{m.Endpoints.Base}' must be an absolute https URL (http allowed for loopback only)");

        if (m.Extra.ContainsKey("security"))
            result.Warnings.Add("manifest carries a 'security' block: ignored, scan results belong in the unsigned security.json sidecar (CONTRACTS §8)");

        if (m.Modules.Count == 0)
            result.Errors.Add("modules is empty");

        // Ids A and a count as two different modules, yet folders A and a collide.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // Windows folders compare case-insensitively
        for (int mi = 0; mi < m.Modules.Count; mi++)
        {
            var mod = m.Modules[mi];
            var where = $"modules[{mi}] ({mod.Id ?? "?"})";

            if (string.IsNullOrWhiteSpace(mod.Id)) result.Errors.Add($"{where}: id is missing");
            else if (!ids.Add(mod.Id)) result.Errors.Add($"{where}: duplicate module id");

            // An unparseable version is kept and only warned about, whereas an empty one is an
            // error.
            if (string.IsNullOrWhiteSpace(mod.Version))
                result.Errors.Add($"{where}: version is missing");
            else if (ModuleVersion.TryParse(mod.Version) == null)
                result.Warnings.Add($"{where}: version '{mod.Version}' is not a Bannerlord version (kept verbatim)");

            // Only a folder that passes the safety check enters the duplicate set, so an unsafe
            // folder is reported once.
            if (!RelativePath.IsSafeSegment(mod.Folder))
                result.Errors.Add($"{where}: folder '{mod.Folder}' must be a single safe folder name");
            else if (!folders.Add(mod.Folder))
                result.Errors.Add($"{where}: two modules share folder '{mod.Folder}'");

            if (!ModuleRoles.IsKnown(mod.Role))
                result.Errors.Add($"{where}: role '{mod.Role}' must be one of {string.Join(", ", ModuleRoles.All)}");

            if (mod.WorkshopItem != null && !WorkshopPattern.IsMatch(mod.WorkshopItem))
                result.Errors.Add($"{where}: workshopItem '{mod.WorkshopItem}' must be digits");

            foreach (var dep in mod.DependsOn)
                if (string.IsNullOrWhiteSpace(dep.Id)) result.Errors.Add($"{where}: a dependency has no id");

            if (mod.Files.Count == 0)
                result.Errors.Add($"{where}: no files");
            // A module with no SubModule.xml entry is an error even when all its other files are
            // fine.
            if (mod.FindFile("SubModule.xml") == null)
                result.Errors.Add($"{where}: SubModule.xml is not listed (the game would not see the module)");

            // seen is rebuilt for each module, so the same path may appear in two modules; within
            // one module, A.dll and a.dll count as a duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in mod.Files)
            {
                var at = $"{where} file '{f.Path}'";
                if (!RelativePath.IsSafe(f.Path, out var reason))
                    result.Errors.Add($"{at}: unsafe path ({reason})");
                else if (!seen.Add(f.Path))
                    result.Errors.Add($"{at}: listed twice (paths are case-insensitive on Windows)");

                if (f.Size < 0 || f.ObjectSize < 0) result.Errors.Add($"{at}: negative size");

                // The object, transport and exec checks below run only for a well-formed sha256,
                // so a bad hash suppresses them for that file.
                if (f.Sha256 == null || !Sha256Pattern.IsMatch(f.Sha256))
                    result.Errors.Add($"{at}: sha256 must be 64 lowercase hex characters");
                else
                {
                    var ext = f.ObjectExtension;
                    if (f.Chunked)
                    {
                        if (f.Object != null)
                            result.Errors.Add($"{at}: a chunked file has no whole-file object");
                        // ObjectNames.Sha cuts the chunk index name at its last dot, so for '<64
                        // hex>.zst' only the part before .zst must be a 64-character hash.
                        if (f.ChunkIndex == null || ext == null || !ExtPattern.IsMatch(ext) ||
                            !Sha256Pattern.IsMatch(ObjectNames.Sha(f.ChunkIndex)))
                            result.Errors.Add($"{at}: chunkIndex must be '<sha256 of the index>.<ext>'");
                    }
                    else
                    {
                        if (f.ChunkIndex != null)
                            result.Errors.Add($"{at}: chunkIndex without chunked: true");
                        // The object name must be exactly the sha256, a dot and the extension:
                        // with sha ab12… and ext zst it must read ab12….zst. On failure, continue
                        // skips the raw-size, transport and exec checks for this file.
                        if (f.Object == null || ext == null || !ExtPattern.IsMatch(ext) ||
                            !string.Equals(f.Object, f.Sha256 + "." + ext, StringComparison.Ordinal))
                        { result.Errors.Add($"{at}: object must be '<sha256>.<ext>'"); continue; }
                        // For the raw transport, objectSize must equal size.
                        if (ext == "raw" && f.ObjectSize != f.Size)
                            result.Errors.Add($"{at}: raw object size differs from file size");
                    }
                    // Reached for chunked files and for whole files with a valid object name. An
                    // extension this build has no codec for is an error.
                    if (ext != null && TransportCodecs.Find(ext) == null)
                        result.Errors.Add($"{at}: transport '{ext}' is not supported by this build (known: {string.Join(", ", TransportCodecs.Known)})");
                    // The exec flag is compared with what RelativePath.IsExecutable derives from
                    // the path, and a mismatch is only a warning.
                    var exec = RelativePath.IsExecutable(f.Path);
                    if (exec != f.Exec)
                        result.Warnings.Add($"{at}: exec flag {f.Exec} but extension says {exec}");
                }
            }

            // A scene missing any of its three fields produces a warning, never an error.
            foreach (var s in mod.Scenes)
                if (string.IsNullOrWhiteSpace(s.Name) || string.IsNullOrWhiteSpace(s.UniqueToken) || string.IsNullOrWhiteSpace(s.Revision))
                    result.Warnings.Add($"{where}: scene '{s.Name}' lacks name, uniqueToken or revision");
        }

        return result;
    }
}
