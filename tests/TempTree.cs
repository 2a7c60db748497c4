using System;
using System.IO;

namespace Program.Tests
{
    /// <summary>A temporary folder a test fills and that is deleted afterwards.</summary>
    public sealed class TempTree : IDisposable
    {
        public TempTree() { Directory.CreateDirectory(Root); }

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "ralvelin-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>Writes a file at a '/'-separated path under the root and returns its full path.</summary>
        public string Write(string relative, string text = "")
        {
            string full = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        public string Dir(string relative) => Directory.CreateDirectory(Path.Combine(Root, relative)).FullName;

        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }
}
