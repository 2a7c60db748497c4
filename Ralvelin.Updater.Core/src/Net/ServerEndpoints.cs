using Ralvelin.Updater.Core.IO;
using Ralvelin.Updater.Core.Logging;

namespace Ralvelin.Updater.Core.Net;

// Maps paths to files on the update server. Layout scheme (v1):
//   channels.json                          — maps channel name → release id
//   releases/<release>/manifest.json       — file list with hashes + sizes
//   releases/<release>/manifest.json.sig   — RSA-SHA256 signature over the manifest bytes
//   releases/<release>/objects/ab/abcdef…  — zip objects keyed by sha256
// api/queue/{slot,heartbeat,release} — the download queue (POST, JSON in, state out)
public sealed class ServerEndpoints
{
    // "files/releases/" keeps releases under files/ so the same files proxy
    // serves them.
    public string FilesPath { get; set; } = "files/releases/";
    public string QueuePath { get; set; } = "api/queue";
    public string SupportPath { get; set; } = "api/support";

    public ServerEndpoints(string baseUrl)
    {
        // Exactly one trailing slash, so relative paths join under the base instead of replacing
        // its last segment.
        Base = new System.Uri(baseUrl.TrimEnd('/') + "/");
    }

    // The site address baked into this build by tools/Build-Shared.ps1 (assembly
    // metadata RalvelinBaseUrl), or null for a plain dev build. Read generically on
    // purpose: Core stays a POCO with no knowledge of any particular site.
    static string ReadBakedBase()
    {
        foreach (var meta in typeof(ServerEndpoints).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false))
        {
            var m = (System.Reflection.AssemblyMetadataAttribute)meta;
            // A trailing slash is stripped so the value matches how the constructor joins paths.
            if (m.Key == "RalvelinBaseUrl" && !string.IsNullOrWhiteSpace(m.Value)) return m.Value.TrimEnd('/');
        }
        return null;
    }

    // Unresolvable on purpose: a build that reaches this fallback is the shared
    // updater with no site baked in, and it must fail immediately rather than do
    // anything against someone else's host.
    public const string PlaceholderBase = "https://lotrmp.example";
    // The baked-in site address, or the placeholder that never resolves when the
    // build skipped the bake.
    public static readonly string ProductionBase = ReadBakedBase() ?? PlaceholderBase;

    public System.Uri Base { get; }

    public System.Uri Channels => new System.Uri(Base, FilesPath + "channels.json");
    public System.Uri Manifest(string releaseId) => new System.Uri(Base, FilesPath + releaseId + "/manifest.json");
    public System.Uri Signature(string releaseId) => new System.Uri(Base, FilesPath + releaseId + "/manifest.json.sig");
    // Security-scan results for a release; optional.
    public System.Uri Security(string releaseId) => new System.Uri(Base, FilesPath + releaseId + "/security.json");
    public System.Uri Object(string releaseId, string objectName) =>
        new System.Uri(Base, FilesPath + releaseId + "/objects/" + objectName.Substring(0, 2) + "/" + objectName);

    // The queueing API. None of these URLs carries anything that says who you are.
    public System.Uri QueueSlot => new System.Uri(Base, QueuePath + "/slot");
    public System.Uri QueueRelease => new System.Uri(Base, QueuePath + "/release");
    public System.Uri QueueHeartbeat => new System.Uri(Base, QueuePath + "/heartbeat");

    // Where "Send to support" posts.
    public System.Uri Support => new System.Uri(Base, SupportPath);

    // Same host, a `files/updater/` folder that no game release uses: where
    // updater self-updates are published (see tools/Publish-Updater.ps1).
    public System.Uri UpdaterLatest => new System.Uri(Base, "files/updater/latest.json");

    // The site's own news: a plain JSON file at the host root, separate from anything
    // an updater release carries.
    public System.Uri SiteNews => new System.Uri(Base, "hub.json");

    // A status.json at the host root, written by the site.
    public System.Uri Status => new System.Uri(Base, "status.json");

    // The summary printed on a failed run ("X could not reach ...") — the same block
    // the diagnostics pair with, so "what do I send" lives nowhere else.
    public string[] Describe()
    {
        return new[]
        {
            $"GET  {Channels}  (which release is current)",
            $"GET  {new System.Uri(Base, FilesPath)}<release>/manifest.json and .sig  (file list + signature)",
            $"GET  {new System.Uri(Base, FilesPath)}<release>/objects/...  (the mod files themselves)",
            $"GET  {new System.Uri(Base, FilesPath)}<release>/security.json  (antivirus scan results, if published)",
            $"POST {QueueSlot} , /heartbeat , /release  (only for the big Core download: a place in the download queue)",
            $"POST {Support}  (only when you press \"Send to support\")",
            $"GET  {UpdaterLatest}  (is there a newer updater)",
            $"GET  {SiteNews}  (the patch notes shown on Play and News: text from the site's Chronicles)",
        };
    }
}

public sealed class SignedManifest
{
    public byte[] Bytes { get; set; }
    public byte[] Signature { get; set; }
}
