using System;
using System.IO;

namespace RalveLin.Releases.Transport
{
    /// <summary>
    /// Per-codec object encode/decode.
    /// </summary>
    public interface ITransportCodec
    {
        /// <summary>Object-file extension, including the leading dot.</summary>
        string Extension { get; }

        /// <summary>Plaintext bytes to the on-disk object-file bytes for this transport.</summary>
        byte[] Encode(ArraySegment<byte> data);

        /// <summary>On-disk object-file bytes back to the decoded plaintext bytes.</summary>
        byte[] Decode(byte[] objectBytes, long expectedSize);

        /// <summary>A readable stream of the decoded plaintext, from an open object-file stream; may
        /// return the argument when the transport is raw.</summary>
        Stream OpenDecoded(Stream objectStream);

        /// <summary>Reject a structurally invalid object-file. Throws on failure.</summary>
        void CheckStructure(byte[] objectBytes, long expectedSize);
    }
}
