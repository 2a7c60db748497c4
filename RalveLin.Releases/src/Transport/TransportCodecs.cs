namespace RalveLin.Releases.Transport;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
///   The codec registry, keyed by the manifest extension (<c>raw</c> |
///   <c>zst</c>). Opaque bytes stay lossless: codecs wrap the canonical
///   bytes with magic/header/trailing-checksum only, never normalise them.
///   <c>zpatch</c> is reserved in the namespace and has no codec: dispatching
///   one is a precise error.
/// </summary>
public static class TransportCodecs
{
    public const string ReservedPatchExt = "zpatch";

    /// <summary>A release object must be at least this much smaller compressed.</summary>
    public const double MinSaving = 0.03;

    private static readonly Dictionary<string, ITransportCodec> Codecs =
        new Dictionary<string, ITransportCodec>(StringComparer.Ordinal)
        {
            { RawCodec.Ext, RawCodec.Instance },
            { ZstdCodec.Ext, ZstdCodec.Instance },
        };

    /// <summary>Null for codecs this build doesn't have (e.g. zpatch).</summary>
    public static ITransportCodec Find(string extension)
    {
        ITransportCodec c;
        // A null extension yields null rather than throwing, so a manifest lacking the field is
        // treated like an unknown codec.
        return extension != null && Codecs.TryGetValue(extension, out c) ? c : null;
    }

    public static ITransportCodec Get(string extension)
    {
        ITransportCodec c = Find(extension);
        if (c == null)
        {
            // Covers zpatch as well as unknown extensions, since Find returns null for both.
            throw new InvalidDataException("Unknown object transport '" + extension + "'");
        }
        return c;
    }

    public static IEnumerable<string> Known
    {
        get { return Codecs.Keys; }
    }

    /// <summary>
    ///   Encode an object the way the publisher does: compress with zstd-19 /
    ///   window-log 27 and a checksum, and fall back to raw if the saving is
    ///   under <see cref="MinSaving"/> - a codec is never forced to compress.
    /// </summary>
    public static EncodedObject EncodeBest(ArraySegment<byte> data)
    {
        // Empty input is stored raw: a zstd frame for zero bytes would be larger than the object,
        // so the saving test could never pass.
        if (data.Count == 0)
        {
            return new EncodedObject(RawCodec.Ext, new byte[0]);
        }
        byte[] packed = ZstdCodec.Instance.Encode(data);
        // Floor makes the threshold strict on small objects: 100 bytes must pack to 97 or fewer,
        // 1000 bytes to 970 or fewer.
        if (packed.Length <= Math.Floor(data.Count * (1.0 - MinSaving)))
        {
            return new EncodedObject(ZstdCodec.Ext, packed);
        }
        // Falls back to a fresh raw copy, not the packed bytes, so the manifest extension and the
        // stored bytes always agree.
        return new EncodedObject(RawCodec.Ext, RawCodec.Instance.Encode(data));
    }
}

public sealed class EncodedObject
{
    public EncodedObject(string extension, byte[] bytes)
    {
        Extension = extension;
        Bytes = bytes;
    }

    public string Extension { get; }
    public byte[] Bytes { get; }
}
