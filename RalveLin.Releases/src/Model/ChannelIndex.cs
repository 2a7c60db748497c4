using System;
using System.Collections.Generic;
using System.IO;
using RalveLin.Releases.Json;

namespace RalveLin.Releases.Model
{
    /// <summary>
    /// <c>files/releases/channels.json</c>: channel name to its current release
    /// id. An empty object until the first release is published.
    /// </summary>
    public sealed class ChannelIndex
    {
        /// <summary>
        /// The dictionary is sorted ordinally, so ToBytes writes the channels in a stable order.
        /// </summary>
        public SortedDictionary<string, string> Channels { get; } =
            new SortedDictionary<string, string>(StringComparer.Ordinal);

        public string Get(string channel)
        {
            string id;
            // An unknown channel gives null rather than throwing.
            return Channels.TryGetValue(channel, out id) ? id : null;
        }

        public byte[] ToBytes()
        {
            var obj = new JsonObject();
            foreach (var entry in Channels)
            {
                obj[entry.Key] = entry.Value;
            }
            return obj.ToCanonicalBytes();
        }

        /// <exception cref="ManifestFormatException">the document is malformed.</exception>
        public static ChannelIndex Parse(byte[] utf8)
        {
            var root = JsonParser.Parse(utf8) as JsonObject;
            if (root == null)
            {
                throw new ManifestFormatException("channels.json: not an object");
            }
            var index = new ChannelIndex();
            foreach (var entry in root)
            {
                if (!ManifestValidator.ChannelPattern.IsMatch(entry.Key))
                {
                    throw new ManifestFormatException("channels.json: bad channel name '" + entry.Key + "'");
                }
                // A null entry is skipped, so that channel is left out of the index. The next
                // ToBytes drops it from the file.
                if (entry.Value.IsNull)
                {
                    continue;
                }
                string id = entry.Value.AsString();
                // A value that is not a string, or not a valid release id, rejects the whole file
                // rather than just the one entry.
                if (id == null || !ManifestValidator.ReleaseIdPattern.IsMatch(id))
                {
                    throw new ManifestFormatException("channels.json: '" + entry.Key + "' does not hold a release id");
                }
                index.Channels[entry.Key] = id;
            }
            return index;
        }

        /// <summary>
        /// The index as it stands, or an empty one when it has not been created
        /// yet. A file that exists but does not parse is an error, never treated
        /// as empty — the next publish would otherwise wipe the current channels.
        /// </summary>
        public static ChannelIndex Load(string path)
        {
            // Only a missing file gives an empty index. A read error or a parse error propagates.
            return File.Exists(path) ? Parse(File.ReadAllBytes(path)) : new ChannelIndex();
        }
    }
}
