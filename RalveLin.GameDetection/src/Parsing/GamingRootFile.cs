using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RalveLin.GameDetection.Parsing
{
    /// <summary>
    /// Microsoft Store ".GamingRoot" file: an "RGBX" header and a 4-byte count, followed by
    /// NUL-terminated UTF-16LE folder names.
    /// </summary>
    public static class GamingRootFile
    {
        public static IReadOnlyList<string> Parse(byte[] data)
        {
            var result = new List<string>();
            // Input needs at least the 4-byte magic and the 4-byte count; otherwise the result is
            // an empty list, not an exception.
            if (data == null || data.Length < 8 || data[0] != 'R' || data[1] != 'G' || data[2] != 'B' || data[3] != 'X')
                return result;

            // The count at bytes 4..7 is not used; names are read until the data ends. Empty names
            // are dropped, and a final name without NUL is kept.
            int off = 8;
            var sb = new StringBuilder();
            while (off + 1 < data.Length)
            {
                // Decodes a little-endian UTF-16 code unit.
                char c = (char)(data[off] | (data[off + 1] << 8));
                off += 2;
                if (c == '\0')
                {
                    if (sb.Length > 0) result.Add(sb.ToString());
                    sb.Clear();
                }
                else sb.Append(c);
            }
            if (sb.Length > 0) result.Add(sb.ToString());
            return result;
        }

        /// <summary>Builds a file in the layout that Parse reads.</summary>
        public static byte[] Build(params string[] folders)
        {
            using (var ms = new MemoryStream())
            {
                ms.Write(Encoding.ASCII.GetBytes("RGBX"), 0, 4);
                // The count is written in the machine's byte order.
                ms.Write(BitConverter.GetBytes((uint)folders.Length), 0, 4);
                foreach (var folder in folders)
                {
                    // Each name gets its own terminator. Build("A","B") gives 4 + 4 + 8 = 16
                    // bytes.
                    var b = Encoding.Unicode.GetBytes(folder + "\0");
                    ms.Write(b, 0, b.Length);
                }
                return ms.ToArray();
            }
        }
    }
}
