using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Program.Tests
{
    /// <summary>The update site inside the test: GETs answered from a web root, POSTs by <see cref="Api"/>, every request recorded.</summary>
    public sealed class SiteHandler : HttpMessageHandler
    {
        public SiteHandler(string webRoot) { WebRoot = webRoot; }

        public string WebRoot { get; }

        /// <summary>Answers a request (path, body) or returns null to fall through to the web root.</summary>
        public Func<string, string, HttpResponseMessage> Api { get; set; }

        public List<string> Requests { get; } = new List<string>();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string path = request.RequestUri.AbsolutePath;
            lock (Requests) Requests.Add(request.Method + " " + path);
            string body = request.Content == null ? null : await request.Content.ReadAsStringAsync(ct);
            var answer = Api?.Invoke(path, body);
            if (answer != null) return answer;
            string file = Path.Combine(WebRoot, Uri.UnescapeDataString(path).TrimStart('/'));
            return request.Method == HttpMethod.Get && File.Exists(file)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(file)) }
                : new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        public static HttpResponseMessage Json(int status, string json)
            => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(json) };
    }
}
