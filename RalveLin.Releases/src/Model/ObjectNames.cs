using System;

namespace RalveLin.Releases.Model;

/// <summary>
/// Names of the objects in the shared content storage (CONTRACTS §2): under
/// objects/, every file is "&lt;sha256 of its content&gt;.&lt;transport extension&gt;". This is the
/// one place the rule lives - archive entries, patch indexes and validation all go
/// through here, so a name is never composed or cut by hand twice.
/// </summary>
public static class ObjectNames
{
    /// <summary>"&lt;sha&gt;.&lt;ext&gt;".</summary>
    public static string Make(string sha256, string ext)
    {
        // No check on either part; callers pass a sha and extension already validated, and the dot
        // is the only separator the readers below split on.
        return sha256 + "." + ext;
    }

    /// <summary>
    /// The extension of an object file name, or null when the name has no dot
    /// ("a.b.zst" -> "zst").
    /// </summary>
    public static string Extension(string objectName)
    {
        // LastIndexOf, not IndexOf: only the final dot separates the extension, so a sha
        // containing dots would still split at the transport suffix.
        int dot = objectName?.LastIndexOf('.') ?? -1;
        return dot >= 0 ? objectName.Substring(dot + 1) : null;
    }

    /// <summary>"a.b.zst" -> "a.b"; a name without an extension comes back unchanged.</summary>
    public static string Sha(string objectName)
    {
        int dot = objectName?.LastIndexOf('.') ?? -1;
        return dot >= 0 ? objectName.Substring(0, dot) : objectName;
    }

    /// <summary>
    /// The object's path inside the content store, relative to the store root
    /// (the manifest's endpoints.base): "objects/ab/ab12....zst" - two hex
    /// characters of fan-out (CONTRACTS §2). Slashes, whatever the separator.
    /// </summary>
    public static string RelativePath(string objectName)
    {
        // Fan-out is the first two characters of the name itself; a name shorter than two
        // characters throws here, so callers must pass a full object name.
        return "objects/" + objectName.Substring(0, 2) + "/" + objectName;
    }
}
