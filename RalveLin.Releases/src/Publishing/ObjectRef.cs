namespace RalveLin.Releases.Publishing
{
    /// <summary>
    /// How one file is stored on the service.
    /// </summary>
    public sealed class ObjectRef
    {
        /// <summary>Lower-case hex, 64 characters.</summary>
        public string Sha256 { get; set; }

        /// <summary>"zst" | "raw"</summary>
        public string Ext { get; set; }

        /// <summary>
        /// Size of the stored object, which for "zst" is the compressed size.
        /// </summary>
        public long ObjectSize { get; set; }

        /// <summary>
        /// Set when ObjectSize has not been measured from a written object.
        /// </summary>
        public bool Estimated { get; set; }

        /// <summary>"file" | "index" | "chunk"</summary>
        public string Kind { get; set; }
    }
}
