using System;
using System.Collections.Generic;
using RalveLin.Releases.Model;

namespace RalveLin.Releases.Publishing
{
    /// <summary>
    /// What was done to one module, kept through the whole run: bytes to
    /// report, and the objects to write.
    /// </summary>
    public sealed class ProcessedModule
    {
        public ManifestModule Module { get; set; }

        /// <summary>sha256 → the object.</summary>
        public Dictionary<string, ObjectRef> Objects { get; private set; }

        /// <summary>The bytes put through the hash.</summary>
        public long BytesHashed { get; set; }

        /// <summary>
        /// Wall time spent on this module.
        /// </summary>
        public TimeSpan Elapsed { get; set; }

        public List<string> Warnings { get; private set; }

        public ProcessedModule()
        {
            // Keyed by hex hash with ordinal comparison, so one object is written once per module.
            Objects = new Dictionary<string, ObjectRef>(StringComparer.Ordinal);
            Warnings = new List<string>();
        }
    }
}
