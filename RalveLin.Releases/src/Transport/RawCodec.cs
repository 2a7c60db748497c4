namespace RalveLin.Releases.Transport;

using System;
using System.IO;

/// <summary>
///   The no-op codec: an object is its canonical bytes verbatim. The
///   manifest references it when an object doesn't compress, which a codec
///   is never forced to do: compressing something incompressible would only
///   cost the client CPU for zero bytes saved.
/// </summary>
public sealed class RawCodec : ITransportCodec
{
    public const string Ext = "raw";
    public static readonly RawCodec Instance = new RawCodec();

    public string Extension
    {
        get { return Ext; }
    }

    public byte[] Encode(ArraySegment<byte> data)
    {
        // Always copies, even when the segment spans its whole array, so the caller never shares a
        // buffer with the returned object.
        var copy = new byte[data.Count];
        Buffer.BlockCopy(data.Array, data.Offset, copy, 0, data.Count);
        return copy;
    }

    public byte[] Decode(byte[] objectBytes, long expectedSize)
    {
        // A raw object has no header, so the only structural check is that its length matches the
        // manifest size exactly.
        CheckStructure(objectBytes, expectedSize);
        return objectBytes;
    }

    public Stream OpenDecoded(Stream objectStream)
    {
        // Raw is already the decoded form; the caller keeps ownership of the stream and disposes
        // it as usual.
        return objectStream;
    }

    public void CheckStructure(byte[] objectBytes, long expectedSize)
    {
        if (objectBytes.Length != expectedSize)
        {
            throw new InvalidDataException(
                "raw object is " + objectBytes.Length + " bytes, expected " + expectedSize);
        }
    }
}
