using System.Collections.Generic;

namespace RalveLin.GameDetection
{
    /// <summary>
    /// Switches for the detection engine.
    /// </summary>
    public sealed class DetectionOptions
    {
        /// <summary>
        /// The default value is the enum's zero member.
        /// </summary>
        public WriteProbeMode WriteProbe { get; set; }

        /// <summary>Last-resort scan of other fixed drives. Off by default.</summary>
        public bool DeepScan { get; set; }

        /// <summary>Maximum folder depth the deep scan descends to, counted from a drive root.</summary>
        public int DeepScanMaxDepth { get; set; } = 4;

        /// <summary>Safety valve against symlink/junction cycles and runaway scans.</summary>
        public int DeepScanMaxDirectories { get; set; } = 200000;

        /// <summary>Sources a caller may want to skip (tests, troubleshooting).</summary>
        public HashSet<DiscoverySource> DisabledSources { get; } = new HashSet<DiscoverySource>();
    }
}
