namespace RalveLin.Releases.Publishing
{
    /// <summary>
    /// One file of one module, for the progress callback.
    /// </summary>
    public sealed class ProcessProgress
    {
        /// <summary>"process" | "hash" | "verify" | "compress" | "write" | "done"</summary>
        public string Phase { get; set; }

        /// <summary>
        /// Counts files of the current module, not of the whole run.
        /// </summary>
        public int FilesDone { get; set; }
        public int FilesTotal { get; set; }

        /// <summary>
        /// Runs up to BytesTotal for the module.
        /// </summary>
        public long BytesDone { get; set; }

        /// <summary>The module's bytes in the manifest.</summary>
        public long BytesTotal { get; set; }

        /// <summary>The manifest path (forward slashes) of the file in hand.</summary>
        public string Current { get; set; }
    }
}
