/*
 * Computes SHA-256 digests as lowercase hex for byte ranges, files and streams, and converts hex
 * back to bytes. File hashing opens the file for large sequential reads and streams it through the
 * hash in 1 MiB blocks, reporting each block's length to an optional callback.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace RalveLin.Releases.Hashing
{
    public static class Sha256Util
    {
        public const int BufferSize = 1024 * 1024;
        public static string Hex(byte[] bytes)
        {
            var chars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int v = bytes[i];
                chars[i * 2] = HexDigit(v >> 4);
                chars[i * 2 + 1] = HexDigit(v & 0xF);
            }
            return new string(chars);
        }

        public static byte[] FromHex(string hex)
        {
            // Null or odd-length input throws here; a pair that is not hex throws from
            // Convert.ToByte.
            if (hex == null || hex.Length % 2 != 0) throw new FormatException("odd hex length");
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        /// <summary>
        /// Lowercase digits: 10 maps to 'a', 15 to 'f'.
        /// </summary>
        private static char HexDigit(int v) => (char)(v < 10 ? '0' + v : 'a' + v - 10);

        public static string Of(byte[] data) => Of(data, 0, data.Length);

        public static string Of(byte[] data, int offset, int count)
        {
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(data, offset, count));
        }

        public static string Of(ArraySegment<byte> data) => Of(data.Array, data.Offset, data.Count);

        public static string OfFile(string path, Action<long> onBytes = null)
        {
            using (var fs = OpenSequential(path))
                return OfStream(fs, onBytes);
        }

        public static string OfStream(Stream s, Action<long> onBytes = null)
        {
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[BufferSize];
                int n;
                // onBytes receives each block's length, not a running total, so callers add the
                // values themselves.
                while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, n, null, 0);
                    onBytes?.Invoke(n);
                }
                // Finalizes with an empty block after all data has gone through TransformBlock;
                // Hash is read only after this call.
                sha.TransformFinalBlock(buffer, 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>Large sequential read: on Windows this lets the cache manager read ahead.</summary>
        public static FileStream OpenSequential(string path)
            => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
    }
}
