/*
 * Describes a file as an ordered list of content-defined chunks, and cuts files into those chunks.
 * FastCdc finds cut points with a rolling gear fingerprint. Split feeds it a sliding window that
 * holds at least Max bytes until the stream is nearly done, so a boundary depends on content and
 * not on how reads happened to split. ChunkIndex records the resulting rows with the file's hash
 * and size and serializes them canonically. Parse rebuilds an index and validates it, including
 * that the chunk sizes add up to the file size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalveLin.Releases.Hashing;
using RalveLin.Releases.Json;
using RalveLin.Releases.Model;

namespace RalveLin.Releases.Chunking
{
    /// <summary>
    /// The ordered chunks one file is made of. A download task that already holds several
    /// of a file's chunks fetches exactly the missing ones, so a changed file downloads
    /// only its changed bytes.
    /// </summary>
    public sealed class ChunkIndex
    {
        public const int CurrentSchema = 1;

        /// <summary>
        /// Identifies how the file was cut — algorithm AND its parameters — so a client
        /// never mistakes its own local boundaries for the publisher's.
        /// </summary>
        public static readonly string ContractChunker =
            "fastcdc2020;avg=" + FastCdc.ContractAverage + ";min=" + FastCdc.ContractMin + ";max=" + FastCdc.ContractMax + ";nc=" + FastCdc.NormalizationLevel;

        /// <summary>
        /// Defaults to the contract description; Parse keeps whatever string the index states and
        /// does not compare it with ContractChunker.
        /// </summary>
        public string Chunker { get; set; } = ContractChunker;
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public List<ChunkRef> Chunks { get; set; } = new List<ChunkRef>();

        /// <summary>
        /// Counts each distinct chunk's stored object once: chunks A, B, A with object sizes 10,
        /// 20, 10 give 30, not 40.
        /// </summary>
        public long DistinctObjectBytes => Distinct().Sum(c => c.ObjectSize);

        /// <summary>
        /// Yields chunks in file order and keeps only the first occurrence of each hash, compared
        /// ordinally.
        /// </summary>
        public IEnumerable<ChunkRef> Distinct()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in Chunks) if (seen.Add(c.Sha256)) yield return c;
        }

        /// <summary>
        /// Each chunk becomes a positional array [sha256, size, objectSize, ext] in file order;
        /// Parse reads the same positions, so the two must change together.
        /// </summary>
        public byte[] ToCanonicalBytes()
        {
            var chunks = new JsonArray();
            foreach (var c in Chunks)
                chunks.Add(new JsonArray { c.Sha256, c.Size, c.ObjectSize, c.Ext });
            var obj = new JsonObject
            {
                ["schema"] = CurrentSchema,
                ["chunker"] = Chunker,
                ["sha256"] = Sha256,
                ["size"] = Size,
                ["chunks"] = chunks
            };
            return obj.ToCanonicalBytes();
        }

        public static ChunkIndex Parse(byte[] utf8)
        {
            var root = JsonParser.Parse(utf8) as JsonObject ?? throw new ManifestFormatException("chunk index: not an object");
            // A missing schema yields null, which never equals CurrentSchema, so it is rejected
            // like a wrong number.
            if (root["schema"]?.AsLong() != CurrentSchema) throw new ManifestFormatException("chunk index: unsupported schema");
            var index = new ChunkIndex
            {
                Chunker = root["chunker"]?.AsString() ?? throw new ManifestFormatException("chunk index: chunker missing"),
                Sha256 = root["sha256"]?.AsString() ?? throw new ManifestFormatException("chunk index: sha256 missing"),
                Size = root["size"]?.AsLong() ?? throw new ManifestFormatException("chunk index: size missing")
            };
            var chunks = root["chunks"] as JsonArray ?? throw new ManifestFormatException("chunk index: chunks missing");
            long total = 0;
            foreach (var node in chunks)
            {
                // No defaults: a row that does not state size/objectSize is malformed, not "empty chunk".
                if (!(node is JsonArray row) || row.Count != 4)
                    throw new ManifestFormatException("chunk index: a row is not [sha256,size,objectSize,ext]");
                // A non-numeric size or object size becomes -1, so the check below rejects it;
                // size must be positive, but an object size of zero passes.
                var chunk = new ChunkRef
                {
                    Sha256 = row[0].AsString(),
                    Size = row[1].AsLong() ?? -1,
                    ObjectSize = row[2].AsLong() ?? -1,
                    Ext = row[3].AsString()
                };
                if (chunk.Sha256 == null || !ManifestValidator.Sha256Pattern.IsMatch(chunk.Sha256)
                    || chunk.Size <= 0 || chunk.ObjectSize < 0 || chunk.Ext == null)
                    throw new ManifestFormatException("chunk index: invalid row " + row.ToCanonicalString());
                total += chunk.Size;
                index.Chunks.Add(chunk);
            }
            // Rows of 100 and 200 bytes pass only for a file size of 300; an empty chunk list
            // passes only for a file whose size is 0.
            if (total != index.Size) throw new ManifestFormatException($"chunk index: chunk sizes add up to {total}, file size is {index.Size}");
            return index;
        }
    }

    public sealed class ChunkRef
    {
        public string Sha256 { get; set; }   // of the plaintext chunk
        public long Size { get; set; }       // plaintext length
        public long ObjectSize { get; set; }
        public string Ext { get; set; }
        /// <summary>
        /// Derived from the hash and Ext; DownloadPlanner queues missing chunks under this name.
        /// </summary>
        public string Object => ObjectNames.Make(Sha256, Ext);
    }

    /// <summary>
    /// FastCDC 2020-style content-defined chunker with normalized chunking, scanning two
    /// bytes per loop iteration.
    ///
    /// Contract parameters:
    ///   Average 262144, Min 65536, Max 1048576, normalization level 1; files of at least
    ///   FastCdc.ChunkThreshold (16 MiB) are chunked.
    /// </summary>
    public sealed class FastCdc
    {
        /// <summary>
        /// Average, Min, Max and NormalizationLevel are written into ContractChunker; changing
        /// Average, Min or Max also moves cut points.
        /// </summary>
        public const int ContractAverage = 256 * 1024;
        public const int ContractMin = 64 * 1024;
        public const int ContractMax = 1024 * 1024;
        public const int NormalizationLevel = 1;
        public const long ChunkThreshold = 16 * 1024 * 1024;

        public static readonly FastCdc Contract = new FastCdc(ContractAverage, ContractMin, ContractMax);

        /// <summary>
        /// The masks and copies shifted left by one; the shifted copies test the fingerprint
        /// halfway through a two-byte step.
        /// </summary>
        private readonly ulong maskS, maskL, maskSLs, maskLLs;
        private static readonly ulong[] GearLs = BuildGearLs();

        public FastCdc(int avg, int min, int max)
        {
            if (min > avg || avg > max || min < 64 || max > 16 * 1024 * 1024)
                throw new ArgumentOutOfRangeException("avg", "need 64 <= min <= avg <= max <= 16 MiB");
            Average = avg; Min = min; Max = max;
            // Masks come from log2 of the average, rounded to the nearest integer: 262144 gives
            // 18, so table entries 19 and 17 are used.
            int bits = Log2(avg);
            maskS = FastCdcTables.Masks[bits + 1];
            maskL = FastCdcTables.Masks[bits - 1];
            maskSLs = maskS << 1;
            maskLLs = maskL << 1;
        }

        public int Average { get; }
        public int Min { get; }
        public int Max { get; }

        /// <summary>
        /// Length of the next chunk at buf[offset..], with available bytes left in the
        /// buffer. Cut points depend on the table values, the two-byte-per-iteration
        /// scanning order and the boundary handling.
        /// </summary>
        public int Cut(byte[] buf, int offset, int available)
        {
            int size = available;
            // Data no longer than Min is one final chunk: 50000 available bytes return 50000.
            if (size <= Min) return size;
            int norm = Average;
            // Caps the scan at Max; when fewer than Average bytes remain, the whole remainder is
            // scanned with the first mask.
            if (size > Max) { size = Max; }
            else if (size < norm) { norm = size; }

            var gear = FastCdcTables.Gear;
            ulong fp = 0;
            // Scanning starts at Min, and all three limits are rounded down to even because each
            // iteration consumes two bytes; with an odd size the last byte is never tested and the
            // chunk ends at size.
            int i = Min / 2 * 2;
            int normStop = norm / 2 * 2;
            int sizeStop = size / 2 * 2;
            for (; i < normStop; i += 2)
            {
                // (fp << 2) + (g << 1) equals ((fp << 1) + g) << 1, the one-byte fingerprint
                // shifted left, so testing it against the shifted mask checks that fingerprint
                // against maskS without an extra shift.
                fp = (fp << 2) + GearLs[buf[offset + i]];
                if ((fp & maskSLs) == 0) return i;
                // Adding the next gear value gives the ordinary fingerprint after the second byte,
                // tested against the unshifted mask.
                fp += gear[buf[offset + i + 1]];
                if ((fp & maskS) == 0) return i + 1;
            }
            for (; i < sizeStop; i += 2)
            {
                fp = (fp << 2) + GearLs[buf[offset + i]];
                if ((fp & maskLLs) == 0) return i;
                fp += gear[buf[offset + i + 1]];
                if ((fp & maskL) == 0) return i + 1;
            }
            // No match found: a forced cut at the capped size, either Max or the end of the
            // remaining data.
            return size;
        }

        /// <summary>Splits a stream into chunks, materializing one max-size window at a time.</summary>
        public void Split(Stream input, Action<ArraySegment<byte>, long> onChunk)
        {
            // Holds one Max window plus room to read ahead; with the contract parameters that is 2
            // MiB.
            var buffer = new byte[Max + Math.Max(8192, Max)];
            int start = 0, end = 0;
            bool eof = false;
            long fileOffset = 0;

            while (true)
            {
                // Refills whenever fewer than Max unconsumed bytes remain, so Cut sees a full
                // window except near the end of the stream.
                if (!eof && end - start < Max)
                {
                    if (start > 0)
                    {
                        // Moving unconsumed bytes to the front overwrites earlier chunks, so a
                        // segment passed to onChunk is valid only until the callback returns.
                        Buffer.BlockCopy(buffer, start, buffer, 0, end - start);
                        end -= start; start = 0;
                    }
                    // Reads until the buffer is full or Read returns 0, since one Read may return
                    // fewer bytes than requested.
                    while (end < buffer.Length)
                    {
                        int read = input.Read(buffer, end, buffer.Length - end);
                        if (read == 0) { eof = true; break; }
                        end += read;
                    }
                }
                int avail = end - start;
                if (avail == 0) break;
                int cut = Cut(buffer, start, avail);
                if (cut == 0) cut = avail;
                // fileOffset is the sum of all earlier cuts, which is this chunk's position in the
                // stream; empty input produces no callbacks.
                onChunk(new ArraySegment<byte>(buffer, start, cut), fileOffset);
                start += cut;
                fileOffset += cut;
            }
        }

        private static ulong[] BuildGearLs()
        {
            var gls = new ulong[256];
            for (int k = 0; k < 256; k++) gls[k] = FastCdcTables.Gear[k] << 1;
            return gls;
        }
        private static int Log2(int v)
        {
            return (int)Math.Round(Math.Log(v, 2));
        }
    }
}
