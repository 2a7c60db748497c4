namespace RalveLin.Releases.Transport;

using System;
using System.IO;
using System.Threading;
using ZstdSharp;
using ZstdSharp.Unsafe;

/// <summary>
///   zstd transport, pinned: level 19, window-log 27 (128 MiB) or smaller.
///   The cap is enforced twice, independently: once by requiring exactly one
///   compressed frame whose declared window (or single-segment content size)
///   is <= 128 MiB, and once by the decoder, whose window is clamped with
///   <c>ZSTD_d_windowLogMax</c>. No dictionary, ever: two machines with the
///   same bytes must agree about acceptance. The checksum flag is REQUIRED -
///   truncation must be detected, never accepted as whatever prefix survived.
/// </summary>
public sealed class ZstdCodec : ITransportCodec
{
    public const string Ext = "zst";
    public const int Level = 19;
    public const int MaxWindowLog = 27;
    public static readonly ZstdCodec Instance = new ZstdCodec();

    /// <summary>
    ///   One Compressor per thread, at the pinned level/window/checksum, so a
    ///   level-19 context isn't minted per object. Reuse is sound: each
    ///   Wrap produces a self-contained frame.
    /// </summary>
    private static readonly ThreadLocal<Compressor> Compressors =
        new ThreadLocal<Compressor>(delegate()
        {
            // These parameters must agree with what ZstdFrame.Inspect accepts: without the content
            // size flag or the checksum flag, the codec's own output would be rejected.
            var c = new Compressor(Level);
            c.SetParameter(ZSTD_cParameter.ZSTD_c_windowLog, MaxWindowLog);
            // Long-distance matching only pays off with the large window; the window stays within
            // MaxWindowLog, so decoders with the clamp can still read it.
            c.SetParameter(ZSTD_cParameter.ZSTD_c_enableLongDistanceMatching, 1);
            c.SetParameter(ZSTD_cParameter.ZSTD_c_contentSizeFlag, 1);
            c.SetParameter(ZSTD_cParameter.ZSTD_c_checksumFlag, 1);
            return c;
        });

    public string Extension
    {
        get { return Ext; }
    }

    public byte[] Encode(ArraySegment<byte> data)
    {
        Compressor c = Compressors.Value;
        // The compress bound is the worst case for one frame, so Wrap cannot run out of room; the
        // array is trimmed to the written length afterwards.
        var output = new byte[Compressor.GetCompressBound(data.Count)];
        int written = c.Wrap(data, new ArraySegment<byte>(output));
        Array.Resize(ref output, written);
        return output;
    }

    public byte[] Decode(byte[] objectBytes, long expectedSize)
    {
        // The frame is validated before any allocation, so a header declaring an oversized window
        // or a wrong size is refused before expectedSize bytes are allocated.
        CheckStructure(objectBytes, expectedSize);
        var output = new byte[expectedSize];
        using (var d = new Decompressor())
        {
            // This is the second, independent window cap; it holds even if a frame slips past the
            // header parse.
            d.SetParameter(ZSTD_dParameter.ZSTD_d_windowLogMax, MaxWindowLog);
            int n;
            try
            {
                n = d.Unwrap(objectBytes, 0, objectBytes.Length, output, 0, output.Length);
            }
            catch (ZstdException e)
            {
                throw new InvalidDataException("zstd object does not decode: " + e.Message, e);
            }
            // Unwrap stops at the end of the buffer, so a frame that decodes to fewer bytes than
            // expected is caught here and not returned with zero padding.
            if (n != expectedSize)
            {
                throw new InvalidDataException(
                    "zstd object decoded to " + n + " bytes, expected " + expectedSize);
            }
        }
        return output;
    }

    /// <summary>
    ///   A streaming decoder with the same window cap <see cref="Decode"/>
    ///   applies, reading through a 1 MiB buffer. Disposing it closes the
    ///   object stream.
    /// </summary>
    public Stream OpenDecoded(Stream objectStream)
    {
        // Streaming skips CheckStructure, so the window clamp set next is the only cap on this
        // path; the end-of-stream check refuses a frame cut off before its end.
        var d = new DecompressionStream(objectStream, 1 << 20, true, false);
        d.SetParameter(ZSTD_dParameter.ZSTD_d_windowLogMax, MaxWindowLog);
        return d;
    }

    public void CheckStructure(byte[] objectBytes, long expectedSize)
    {
        ZstdFrame.Info frame = ZstdFrame.Inspect(objectBytes);
        // Inspect has already required a declared content size, so this is an exact comparison
        // against the manifest and never against an unknown value.
        if (frame.ContentSize != expectedSize)
        {
            throw new InvalidDataException(
                "zstd frame declares " + frame.ContentSize + " bytes, expected " + expectedSize);
        }
    }
}

/// <summary>
///   Minimal, loud zstd FRAME inspection - the declared-window refusal. A
///   frame declaring a 2 GiB window must be rejected here, where WE know it's
///   a frame, not merely trusted to fail downstream with an opaque decoder
///   error.
/// </summary>
public static class ZstdFrame
{
    public const uint Magic = 0xFD2FB528;

    public sealed class Info
    {
        public long ContentSize { get; set; }
        public long WindowSize { get; set; }
        public bool SingleSegment { get; set; }
        public bool HasChecksum { get; set; }
        public long FrameLength { get; set; }
        public int Blocks { get; set; }
    }

    /// <summary>
    ///   Parses exactly one frame and rejects: bad magic, a reserved header
    ///   bit, a dictionary, a missing frame checksum, a window over
    ///   2^<see cref="ZstdCodec.MaxWindowLog"/>, a missing content size,
    ///   reserved or truncated block headers, trailing bytes. Every throw is
    ///   the same kind of thing - not a publishable object.
    /// </summary>
    public static Info Inspect(byte[] b)
    {
        // Six bytes is magic, descriptor and one further header byte; shorter input cannot hold a
        // frame header.
        if (b.Length < 6)
        {
            throw Bad("too short for a zstd frame");
        }
        // The magic is little-endian: the first byte is the low byte.
        uint magic = (uint)(b[0] | b[1] << 8 | b[2] << 16 | b[3] << 24);
        if (magic != Magic)
        {
            throw Bad("not a zstd frame (magic 0x" + magic.ToString("X8") + ")");
        }

        int descriptor = b[4];
        int fcs = descriptor >> 6;
        bool singleSegment = (descriptor >> 5 & 1) == 1;
        bool contentChecksum = (descriptor >> 2 & 1) == 1;
        bool reserved = (descriptor >> 3 & 1) == 1;
        int dict = descriptor & 3;

        if (reserved)
        {
            throw Bad("reserved header bit set");
        }
        if (dict != 0)
        {
            throw Bad("dictionary frames are not allowed");
        }
        if (!contentChecksum)
        {
            throw Bad("frame has no content checksum");
        }

        int pos = 5;
        long window = 0;
        if (!singleSegment)
        {
            // Window descriptor: the size is 2^(10+exponent) plus mantissa eighths of that. For
            // example 0x88 gives exponent 17, mantissa 0, so a window of 2^27.
            byte wd = b[pos++];
            int exponent = wd >> 3;
            int mantissa = wd & 7;
            int windowLog = 10 + exponent;
            // An exponent of 18 or more already exceeds the cap, whatever the mantissa, so it is
            // refused before the shift.
            if (windowLog > ZstdCodec.MaxWindowLog)
            {
                throw Bad("window log " + windowLog + " exceeds " + ZstdCodec.MaxWindowLog);
            }
            long windowBase = 1L << windowLog;
            window = windowBase + (windowBase / 8) * mantissa;
            // With log 27 any nonzero mantissa goes past 2^27; for example mantissa 1 gives 2^27 +
            // 2^24.
            if (window > (1L << ZstdCodec.MaxWindowLog))
            {
                throw Bad("window " + window + " exceeds 2^" + ZstdCodec.MaxWindowLog);
            }
        }

        int fcsBytes;
        switch (fcs)
        {
            case 0:
                // A field flag of 0 has no size field unless the frame is single-segment, in which
                // case the field is one byte.
                fcsBytes = singleSegment ? 1 : 0;
                break;
            case 1:
                fcsBytes = 2;
                break;
            case 2:
                fcsBytes = 4;
                break;
            default:
                fcsBytes = 8;
                break;
        }
        if (fcsBytes == 0)
        {
            throw Bad("frame does not declare its content size");
        }
        // Only the fixed header is bounds-checked; a single-segment frame has no window byte to
        // read here.
        if (pos + fcsBytes > b.Length)
        {
            throw Bad("truncated header");
        }
        ulong contentSize = 0;
        for (int i = 0; i < fcsBytes; i++)
        {
            contentSize |= (ulong)b[pos + i] << (8 * i);
        }
        if (fcsBytes == 2)
        {
            // The two-byte form stores size minus 256, so bytes 0x00 0x01 mean 256 + 256 = 512.
            contentSize += 256;
        }
        pos += fcsBytes;
        if (contentSize > (ulong)long.MaxValue)
        {
            throw Bad("absurd content size");
        }
        if (singleSegment)
        {
            // A single-segment frame has no window descriptor; its window is the content size, so
            // the same 2^27 cap applies to it.
            window = (long)contentSize;
            if (window > (1L << ZstdCodec.MaxWindowLog))
            {
                throw Bad(
                    "single-segment window " + window + " exceeds 2^" + ZstdCodec.MaxWindowLog);
            }
        }

        int blocks = 0;
        bool lastBlock;
        do
        {
            // Block headers are 3 bytes, little-endian: bit 0 marks the last block, bits 1-2 the
            // type, and the remaining 21 bits the size.
            if (pos + 3 > b.Length)
            {
                throw Bad("truncated block header");
            }
            int bh = b[pos] | b[pos + 1] << 8 | b[pos + 2] << 16;
            pos += 3;
            lastBlock = (bh & 1) == 1;
            int type = bh >> 1 & 3;
            long size = bh >> 3;
            long consumed;
            switch (type)
            {
                case 0:
                    consumed = size;
                    break; // raw
                case 1:
                    // An RLE block repeats one stored byte size times, so it uses one input byte
                    // whatever its size.
                    consumed = 1;
                    break; // RLE
                case 2:
                    consumed = size;
                    break; // compressed
                default:
                    throw Bad("reserved block type");
            }
            if (pos + consumed > b.Length)
            {
                throw Bad("truncated block");
            }
            pos += (int)consumed;
            blocks++;
        } while (!lastBlock);

        // The checksum was required above, so exactly four bytes must follow the last block.
        pos += 4; // content checksum
        if (pos > b.Length)
        {
            throw Bad("missing checksum");
        }
        // Any trailing bytes, including a second frame, are refused, so an object is always
        // exactly one frame.
        if (pos != b.Length)
        {
            throw Bad((b.Length - pos) + " bytes after the frame (only one frame allowed)");
        }

        return new Info
        {
            ContentSize = (long)contentSize,
            WindowSize = window,
            SingleSegment = singleSegment,
            HasChecksum = contentChecksum,
            FrameLength = pos,
            Blocks = blocks,
        };
    }

    private static InvalidDataException Bad(string why)
    {
        return new InvalidDataException("zstd object rejected: " + why);
    }
}
