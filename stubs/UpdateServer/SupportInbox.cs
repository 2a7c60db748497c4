// Stand-in for the update website's support inbox: keeps each posted log and answers with a
// short code. It is not the team's website.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace RalveLin.Stubs.UpdateServer
{
    /// <summary>Keeps posted support logs in a folder beside the web root.</summary>
    public sealed class SupportInbox
    {
        // The updater cuts its log to this many UTF-8 bytes before sending.
        private const int MaxLogBytes = 2_093_056;
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private readonly string _folder;

        public SupportInbox(string folder) { _folder = folder; }

        public IResult Keep(JsonElement? body)
        {
            string log = body.Str("log");
            if (string.IsNullOrEmpty(log)) return Program.Json(400, new { error = "the log is empty" });
            if (Encoding.UTF8.GetByteCount(log) > MaxLogBytes) return Program.Json(413, new { error = "the log is larger than " + MaxLogBytes + " bytes" });
            var code = new StringBuilder();
            foreach (byte b in RandomNumberGenerator.GetBytes(8)) code.Append(CodeAlphabet[b % CodeAlphabet.Length]);
            var expires = DateTime.UtcNow.AddDays(30);
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, code + ".txt"),
                "installId: " + body.Str("installId") + "\nappVersion: " + body.Str("appVersion") + "\nexpiresAt: " + Program.Iso(expires) + "\n\n" + log);
            return Program.Json(200, new { code = code.ToString(), expiresAt = Program.Iso(expires) });
        }
    }
}
