/*
 * Holds the outcome of checking one release folder: its signature check, counts of what was
 * decoded, and the collected errors and warnings.
 */
using System;
using System.Collections.Generic;
using RalveLin.Releases.Signing;

namespace RalveLin.Releases.Publishing
{
    public sealed class ReleaseVerification
    {
        public string ReleaseId { get; set; }
        public SignatureCheck Signature { get; set; }
        /// <summary>True for a pending release: it has no signature yet.</summary>
        public bool SignatureOptional { get; set; }
        public int FilesChecked { get; set; }
        public int ObjectsChecked { get; set; }
        public long BytesDecoded { get; set; }
        public long ObjectBytes { get; set; }
        public TimeSpan Elapsed { get; set; }
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>
        /// Ok needs no errors and a non-null Signature; a pending release (SignatureOptional)
        /// passes with an invalid signature, but a null Signature still fails.
        /// </summary>
        public bool Ok { get { return Errors.Count == 0 && Signature != null && (Signature.Valid || SignatureOptional); } }
    }
}
