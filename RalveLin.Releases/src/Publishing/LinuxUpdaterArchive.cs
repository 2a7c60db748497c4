using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalveLin.Releases.Publishing
{
    /// <summary>
    /// The Linux variant of the standalone updater: one .tar.gz holding
    /// the program inside a version-named folder. It is published under
    /// linux/ with a version-named file name.
    /// </summary>
    public static class LinuxUpdaterArchive
    {
        /// <summary>The folder under updater/ Linux users browse.</summary>
        public const string Folder = "linux";

        /// <summary>The one program in the archive.</summary>
        public const string ProgramName = "ralvelin-updater";

        /// <summary>The public address, before the file name.</summary>
        public const string UrlFolder = "/files/updater/" + Folder + "/";

        /// <summary>The largest .tar.gz read into memory.</summary>
        public const long MaxArchiveBytes = 256L * 1024 * 1024;

        /// <summary>The most the archive may unpack to, counted while
        /// reading.</summary>
        public const long MaxUnpackedBytes = 512L * 1024 * 1024;

        /// <summary>What a version here is.</summary>
        private const string VersionRegex = @"\d+\.\d+\.\d+";

        /// <summary>
        /// Anchored at both ends so "1.2.3-beta" or " 1.2.3" are refused; three dot-separated digit
        /// runs only, e.g. "10.0.12".
        /// </summary>
        private static readonly Regex VersionPattern = new Regex("^" + VersionRegex + "$", RegexOptions.CultureInvariant);

        /// <summary>ralvelin-updater-1.2.3-linux-x64.tar.gz</summary>
        private static readonly Regex NamePattern = new Regex(
            "^" + ProgramName + @"-(?<v>" + VersionRegex + @")-linux-x64\.tar\.gz$", RegexOptions.CultureInvariant);

        /// <summary>A host name with an optional port.</summary>
        private static readonly Regex HostPattern = new Regex(
            @"^[a-z0-9]([a-z0-9.\-]{0,251}[a-z0-9])?(:\d{1,5})?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// No check here: callers pass a version already accepted by IsVersion, or the name would
        /// not match NamePattern.
        /// </summary>
        public static string FileName(string version)
        {
            return ProgramName + "-" + version + "-linux-x64.tar.gz";
        }

        /// <summary>The folder the .tar.gz unpacks into.</summary>
        public static string TopFolder(string version)
        {
            return ProgramName + "-" + version;
        }

        /// <summary>
        /// For "1.2.3": /files/updater/linux/ralvelin-updater-1.2.3-linux-x64.tar.gz.
        /// </summary>
        public static string UrlPath(string version)
        {
            return UrlFolder + FileName(version);
        }

        public static bool IsVersion(string version)
        {
            return version != null && VersionPattern.IsMatch(version);
        }

        /// <summary>The version a file is named for (null when it is not
        /// one of ours).</summary>
        public static string VersionOfFileName(string fileName)
        {
            // A null name is matched as empty, so it yields null rather than throwing.
            Match m = NamePattern.Match(fileName ?? string.Empty);
            return m.Success ? m.Groups["v"].Value : null;
        }

        /// <summary>
        /// An address that is certainly this archive's: the path under
        /// updater/linux/, alone or behind https://host.
        /// </summary>
        public static bool IsOwnUrl(string url, string version)
        {
            if (url == null || !IsVersion(version))
            {
                return false;
            }
            // The path must end the URL exactly, so a query or fragment after it is refused.
            string inLinux = UrlPath(version);
            if (url == inLinux)
            {
                return true;
            }
            const string scheme = "https://";
            if (!url.StartsWith(scheme, StringComparison.Ordinal)
                || !url.EndsWith(inLinux, StringComparison.Ordinal))
            {
                return false;
            }
            string host = url.Substring(
                scheme.Length, url.Length - scheme.Length - inLinux.Length);
            return HostPattern.IsMatch(host);
        }

        /// <summary>
        /// Reads the .tar.gz without unpacking it: the entry names, the
        /// size and execute bit of the program, the ELF header
        /// (linux-x64), and that every path is inside the version's
        /// folder - which tar allows to be absolute or '..', and an
        /// extract would then write outside it.
        /// </summary>
        public static LinuxArchiveInfo Inspect(byte[] archive, string version)
        {
            if (!IsVersion(version))
            {
                throw new ArgumentException("version '" + version + "' is not like 1.2.3");
            }
            // 18 bytes is the smallest gzip member (10-byte header plus 8-byte trailer); 1F 8B are
            // the gzip magic bytes.
            if (archive == null || archive.Length < 18
                || archive[0] != 0x1F || archive[1] != 0x8B)
            {
                throw new InvalidDataException("not a .tar.gz file (no gzip header)");
            }
            // Checked before decompressing, so a huge input is refused without any work.
            if (archive.Length > MaxArchiveBytes)
            {
                throw new InvalidDataException(
                    "the archive is larger than " + (MaxArchiveBytes / 1048576) + " MB: not the Linux updater");
            }
            string top = TopFolder(version);
            string program = top + "/" + ProgramName;
            var info = new LinuxArchiveInfo();
            try
            {
                using (var gzip = new System.IO.Compression.GZipStream(
                    new MemoryStream(archive, false), System.IO.Compression.CompressionMode.Decompress))
                {
                    var header = new byte[512];
                    // Sum of declared entry sizes, counted before any data is read, so a gzip bomb
                    // is stopped by its headers alone.
                    long unpacked = 0;
                    // A path from a pax 'x' header waits here and replaces the name of the next
                    // real entry only.
                    string longName = null;
                    bool finished = false;
                    while (!finished)
                    {
                        if (ReadFull(gzip, header) != 512)
                        {
                            throw new InvalidDataException("the tar archive is truncated (no end-of-archive marker)");
                        }
                        // One zero block ends the archive; a second zero block and trailing
                        // padding are never read.
                        if (Array.TrueForAll(header, b => b == 0))
                        {
                            finished = true;
                            break;
                        }
                        CheckHeaderSum(header);
                        char type = (char)header[156];
                        long size = Octal(header, 124, 12, "size");
                        long mode = Octal(header, 100, 8, "mode");
                        // Added before the check so a negative or huge size from a damaged field
                        // is caught on this entry.
                        unpacked += size;
                        if (size < 0 || unpacked > MaxUnpackedBytes)
                        {
                            throw new InvalidDataException(
                                "the archive unpacks to more than " + (MaxUnpackedBytes / 1048576)
                                + " MB: not the Linux updater");
                        }
                        // Pax extended header: its data is read for the path and applies to the
                        // next header.
                        if (type == 'x')
                        {
                            longName = PaxPath(ReadData(gzip, size), longName);
                            continue;
                        }
                        // Pax global header: ignored, its data is skipped in whole blocks.
                        if (type == 'g')
                        {
                            Skip(gzip, Padded(size));
                            continue;
                        }
                        // Cleared right away so a pax path never carries over to a later entry.
                        string name = longName ?? HeaderName(header);
                        longName = null;
                        // '\0' is the old-style plain file; links, devices, FIFOs and GNU
                        // long-name types are all refused.
                        if (type != '0' && type != '\0' && type != '5')
                        {
                            throw new InvalidDataException("the archive holds '" + name + "' of tar type '"
                                + Printable(type) + "' (only plain files and folders are allowed)");
                        }
                        bool dir = type == '5';
                        string safe = CheckName(name, top, dir);
                        // Recorded before the size and program checks, so duplicates across files
                        // and folders are caught at the end.
                        info.Entries.Add(safe + (dir ? "/" : string.Empty));
                        if (dir)
                        {
                            if (size != 0)
                            {
                                throw new InvalidDataException("folder '" + name + "' has a size in the archive");
                            }
                            continue;
                        }
                        if (safe == program)
                        {
                            // A second copy is refused here, so a later entry cannot replace the
                            // checked program on extraction.
                            if (info.ProgramSize > 0)
                            {
                                throw new InvalidDataException(program + " is twice in the archive");
                            }
                            // 64 is octal 0100, the owner execute bit.
                            if ((mode & 64) == 0)
                            {
                                throw new InvalidDataException(program + " is not executable in the archive (mode "
                                    + Convert.ToString(mode, 8) + ")");
                            }
                            // Only the first 64 bytes are kept for the ELF check; the rest of the
                            // program is read and dropped.
                            CheckElf(ReadData(gzip, size, 64), program);
                            info.ProgramSize = size;
                            info.ProgramMode = mode;
                            continue;
                        }
                        Skip(gzip, Padded(size));
                    }
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception e) when (e is IOException || e is EndOfStreamException)
            {
                throw new InvalidDataException("the archive cannot be read: " + e.Message);
            }
            if (info.ProgramSize <= 0)
            {
                throw new InvalidDataException(
                    "the archive has no " + program + " (expected the folder " + top + "/ with the program inside)");
            }
            // Ordinal: "a" and "A" count as distinct paths.
            if (info.Entries.Distinct(StringComparer.Ordinal).Count() != info.Entries.Count)
            {
                throw new InvalidDataException("the archive lists the same path twice");
            }
            return info;
        }

        /// <summary>
        /// Needs at least 20 bytes: the ELF magic, class, data encoding and the 2-byte e_machine at
        /// 18.
        /// </summary>
        private static void CheckElf(byte[] head, string program)
        {
            if (head.Length < 20 || head[0] != 0x7F || head[1] != (byte)'E'
                || head[2] != (byte)'L' || head[3] != (byte)'F')
            {
                throw new InvalidDataException(program + " is not a Linux program (no ELF header)");
            }
            // Byte 4 = 2 is 64-bit, byte 5 = 1 little-endian; e_machine 0x3E 0x00 read
            // little-endian is x86-64.
            if (head[4] != 2 || head[5] != 1
                || head[18] != 0x3E || head[19] != 0) // EM_X86_64: linux-x64
            {
                throw new InvalidDataException(
                    program + " is not a 64-bit x86-64 Linux program (linux-x64 expected)");
            }
        }

        /// <summary>
        /// One name inside top: forward slashes, no leading "/", no
        /// backslash or ":" (a Windows path), no empty, "." or ".."
        /// element, and exactly top (a folder) or under top/ (a file) -
        /// tar allows all of those, an extraction then writes outside the
        /// version's folder.
        /// </summary>
        private static string CheckName(string name, string top, bool dir)
        {
            // Folders may be stored with a trailing "/", e.g. "ralvelin-updater-1.2.3/"; files
            // keep their name exactly.
            string rest = dir ? name.TrimEnd('/') : name;
            // One leading "./" is dropped, as many tar tools write; "././x" still fails on the "."
            // element.
            if (rest.StartsWith("./", StringComparison.Ordinal))
            {
                rest = rest.Substring(2);
            }
            if (rest.Length == 0 || rest.StartsWith("/", StringComparison.Ordinal) || rest.IndexOf('\\') >= 0
                || rest.IndexOf(':') >= 0 || rest.IndexOf('\0') >= 0
                || rest.Split('/').Any(s => s.Length == 0 || s == "." || s == ".."))
            {
                throw new InvalidDataException("the archive holds an unsafe path '" + name + "'");
            }
            // Comparing with top + "/" stops "ralvelin-updater-1.2.30" passing as inside
            // "ralvelin-updater-1.2.3".
            if (rest != top && !rest.StartsWith(top + "/", StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "'" + name + "' is outside the folder " + top + "/ (wrong version, or not the Linux updater)");
            }
            if (rest == top && !dir)
            {
                throw new InvalidDataException(top + " is a file in the archive, not a folder");
            }
            return rest;
        }

        /// <summary>
        /// The file name as tar meant it: name, and for UStar archives the
        /// prefix field in front of it.
        /// </summary>
        private static string HeaderName(byte[] h)
        {
            string name = Field(h, 0, 100);
            // Bytes 257-261 read "ustar" only in UStar and GNU headers; older headers have no
            // prefix field.
            bool ustar = h[257] == 'u' && h[258] == 's' && h[259] == 't' && h[260] == 'a' && h[261] == 'r';
            if (ustar)
            {
                string prefix = Field(h, 345, 155);
                if (prefix.Length > 0)
                {
                    name = prefix + "/" + name;
                }
            }
            return name;
        }

        /// <summary>
        /// Reads the path record out of a pax (type 'x') header: records
        /// of "length path=value", written in front of the real entry.
        /// </summary>
        private static string PaxPath(byte[] data, string current)
        {
            string path = current;
            int at = 0;
            while (at < data.Length)
            {
                // Each record is "<len> <key>=<value>\n", with len counting the whole record
                // including itself.
                int sep = Array.IndexOf(data, (byte)' ', at);
                int len;
                if (sep < 0 || !int.TryParse(System.Text.Encoding.ASCII.GetString(data, at, sep - at),
                        NumberStyles.None, CultureInfo.InvariantCulture, out len)
                    || len <= sep - at + 1 || at + len > data.Length || data[at + len - 1] != '\n')
                {
                    throw new InvalidDataException("the archive has a damaged pax header");
                }
                // Record text without the length, the space and the final newline; values are
                // UTF-8.
                string record = System.Text.Encoding.UTF8.GetString(data, sep + 1, at + len - sep - 2);
                int eq = record.IndexOf('=');
                if (eq <= 0)
                {
                    throw new InvalidDataException("the archive has a damaged pax header");
                }
                string key = record.Substring(0, eq);
                if (key == "path")
                {
                    // A later path record overrides an earlier one.
                    path = record.Substring(eq + 1);
                }
                else if (key == "linkpath")
                {
                    throw new InvalidDataException("the archive holds a link (pax linkpath)");
                }
                at += len;
            }
            return path;
        }

        private static void CheckHeaderSum(byte[] h)
        {
            long stored = Octal(h, 148, 8, "checksum");
            long sum = 0;
            for (int i = 0; i < 512; i++)
            {
                // The checksum field itself counts as eight spaces, as it was when the sum was
                // taken.
                sum += (i >= 148 && i < 156) ? (byte)' ' : h[i];
            }
            if (sum != stored)
            {
                throw new InvalidDataException("the tar archive is damaged (header checksum)");
            }
        }

        /// <summary>An octal number field: digits, maybe before and after
        /// spaces and NULs.</summary>
        private static long Octal(byte[] h, int at, int length, string what)
        {
            long value = 0;
            bool any = false;
            for (int i = at; i < at + length; i++)
            {
                byte b = h[i];
                // Leading spaces are skipped; a NUL, or a space after digits, ends the number; an
                // all-blank field reads as 0.
                if (b == 0 || (b == ' ' && any))
                {
                    break;
                }
                if (b != ' ')
                {
                    if (b < '0' || b > '7')
                    {
                        throw new InvalidDataException("the tar archive is damaged (" + what + " field)");
                    }
                    value = value * 8 + (b - '0');
                    any = true;
                }
            }
            return value;
        }

        /// <summary>A string field, up to the first NUL.</summary>
        private static string Field(byte[] h, int at, int length)
        {
            int nul = Array.IndexOf<byte>(h, 0, at, length);
            return System.Text.Encoding.UTF8.GetString(h, at, (nul < 0 ? at + length : nul) - at);
        }

        private static string Printable(char c)
        {
            return c >= ' ' && c < 127 ? c.ToString() : "\\x" + ((int)c).ToString("x2", CultureInfo.InvariantCulture);
        }

        /// <summary>A size rounded up to whole 512-byte blocks.</summary>
        private static long Padded(long size)
        {
            // For 1000: (1000 + 511) / 512 * 512 = 1024, two blocks.
            return (size + 511) / 512 * 512;
        }

        /// <summary>Counts are well below 2 GB: int is enough in it all.</summary>
        private static int ReadFull(Stream s, byte[] buf)
        {
            return ReadFull(s, buf, buf.Length);
        }

        private static int ReadFull(Stream s, byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                // Stream.Read may return fewer bytes than asked, as GZipStream often does; a short
                // total means end of stream.
                int n = s.Read(buf, got, count - got);
                if (n <= 0)
                {
                    break;
                }
                got += n;
            }
            return got;
        }

        /// <summary>
        /// Reads the data of the entry (up to keep bytes of it, without a
        /// pax header - those are small) and the padding after it.
        /// </summary>
        private static byte[] ReadData(Stream s, long size, int keep = int.MaxValue)
        {
            // Without keep this reads a pax header whole; the 1 MB cap keeps its buffer small.
            if (size > 1024 * 1024 && keep == int.MaxValue)
            {
                throw new InvalidDataException("the archive has an oversized pax header");
            }
            var data = new byte[(int)Math.Min(size, keep)];
            if (ReadFull(s, data) != data.Length)
            {
                throw new InvalidDataException("the tar archive is truncated");
            }
            // Discards what was not kept plus the block padding, leaving the stream at the next
            // header.
            Skip(s, Padded(size) - data.Length);
            return data;
        }

        private static void Skip(Stream s, long count)
        {
            var buf = new byte[80 * 1024];
            while (count > 0)
            {
                // An early end of stream would otherwise loop forever with count above zero.
                int n = ReadFull(s, buf, (int)Math.Min(buf.Length, count));
                if (n == 0)
                {
                    throw new InvalidDataException("the tar archive is truncated");
                }
                count -= n;
            }
        }
    }

    /// <summary>
    /// What is in a .tar.gz: the entry names, and the size and mode of the
    /// program.
    /// </summary>
    public sealed class LinuxArchiveInfo
    {
        /// <summary>Every archived path inside the version's folder
        /// (folders end in /).</summary>
        public System.Collections.Generic.List<string> Entries { get; private set; }

        /// <summary>The size of the program in the archive.</summary>
        public long ProgramSize { get; set; }

        /// <summary>Its mode (the execute bit is checked: a program that
        /// cannot start would be a broken update).</summary>
        public long ProgramMode { get; set; }

        public LinuxArchiveInfo()
        {
            Entries = new System.Collections.Generic.List<string>();
        }
    }
}
