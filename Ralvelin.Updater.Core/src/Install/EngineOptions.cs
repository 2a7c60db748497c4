using System;
using System.Threading;

namespace Ralvelin.Updater.Core.Install
{
    /// <summary>Tuning of the install engine; UpdaterService sets Connections from the config.</summary>
    public sealed class EngineOptions
    {
        /// <summary>Parallel downloads, clamped to 1..32 where used.</summary>
        public int Connections { get; set; } = 8;

        /// <summary>Free space kept on every volume the install writes to.</summary>
        public long SafetyMarginBytes { get; set; } = 100L << 20;

        /// <summary>A reused local file that changed is downloaded instead of failing the install.</summary>
        public bool DownloadWhenLocalSourceFails { get; set; } = true;

        /// <summary>Waits before retrying a move that hit a sharing violation (antivirus scans are brief); null = no retry.</summary>
        public int[] LockRetryDelaysMs { get; set; } = { 250, 1000, 3000 };

        /// <summary>How the engine waits between those retries (milliseconds).</summary>
        public Action<int> Sleep { get; set; } = Thread.Sleep;
    }
}
