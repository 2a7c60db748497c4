// Stand-in for the update website: serves a web root's files as the site does and answers the
// download queue and support API that the updater calls. It is not the team's website.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;

namespace RalveLin.Stubs.UpdateServer
{
    public static class Program
    {
        /// <summary>dotnet run --project stubs/UpdateServer -- &lt;web root&gt; --urls http://127.0.0.1:&lt;port&gt; [--Queue:Slots=n]</summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: UpdateServer <web root> --urls http://127.0.0.1:<port> [--Queue:Slots=4] [--Queue:HeartbeatSec=30] [--Queue:LeaseSec=90]");
                return 2;
            }
            string webRoot = Path.GetFullPath(args[0]);
            var builder = WebApplication.CreateBuilder(args.Skip(1).ToArray());
            // Loopback unless --urls says otherwise.
            if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
            var app = builder.Build();
            var queue = new DownloadQueue(
                builder.Configuration.GetValue("Queue:Slots", 4),
                builder.Configuration.GetValue("Queue:HeartbeatSec", 30),
                builder.Configuration.GetValue("Queue:LeaseSec", 90));
            var support = new SupportInbox(Path.Combine(Path.GetDirectoryName(webRoot), "support"));

            // The framework's static files: byte ranges, 404 for what is not there, query strings ignored.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(webRoot),
                ServeUnknownFileTypes = true,
                DefaultContentType = "application/octet-stream",
            });
            app.MapPost("/api/queue/slot", async (HttpRequest r) => queue.Acquire((await Body(r)).Str("client") ?? r.HttpContext.Connection.RemoteIpAddress?.ToString()));
            app.MapPost("/api/queue/heartbeat", async (HttpRequest r) => queue.Heartbeat((await Body(r)).Str("token")));
            app.MapPost("/api/queue/release", async (HttpRequest r) => queue.Release((await Body(r)).Str("token")));
            app.MapPost("/api/support", async (HttpRequest r) => support.Keep(await Body(r)));
            app.Run();
            return 0;
        }

        /// <summary>The posted JSON object, or null when the body is not one.</summary>
        private static async Task<JsonElement?> Body(HttpRequest r)
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(r.Body);
                return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
            }
            catch (JsonException) { return null; }
        }

        internal static string Str(this JsonElement? o, string key)
            => o.HasValue && o.Value.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        internal static IResult Json(int status, object body) => Results.Json(body, statusCode: status);

        internal static string Iso(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
    }
}
