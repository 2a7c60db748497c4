using System;
using System.Text;
using RalveLin.GameDetection.Abstractions;

namespace RalveLin.GameDetection.Parsing
{
    /// <summary>
    /// Reads the pieces of a Windows shell link (.lnk) that launcher shortcuts use:
    /// LinkInfo local base path + common path suffix, or network share + suffix ("C:\Steam\steam.exe")
    /// EnvironmentVariableDataBlock ("%ProgramFiles%\Epic Games\Launcher\Portal\Binaries\Win64\EpicGamesLauncher.exe")
    /// StringData after the link info: NAME / RELATIVE_PATH / WORKING_DIR / ARGUMENTS / ICON_LOCATION
    ///
    /// Specification:
    ///  * [MS-SHLLINK] Shell Link (.lnk) Binary File Format
    ///    https://learn.microsoft.com/en-us/openspecs/windows_protocols/ms-shllink/16cb4ca1-9339-4d0c-a68d-bf1d6cc0f943
    ///
    /// Only the fields needed for discovery are decoded; malformed input yields a result with
    /// Error set, never an exception.
    /// </summary>
    public sealed class LnkShortcutResolver : IShortcutResolver
    {
        // LinkFlags (MS-SHLLINK 2.1.1)
        private const uint HasLinkTargetIdList = 0x00000001;
        private const uint HasLinkInfo = 0x00000002;
        private const uint HasName = 0x00000004;
        private const uint HasRelativePath = 0x00000008;
        private const uint HasWorkingDir = 0x00000010;
        private const uint HasArguments = 0x00000020;
        private const uint HasIconLocation = 0x00000040;
        private const uint IsUnicode = 0x00000080;

        // ExtraData block signature (EnvironmentVariableDataBlock = 0xA0000001)
        private const uint EnvironmentBlockSignature = 0xA0000001;

        private readonly IFileSystem _fs;
        private readonly ISystemEnvironment _env;

        public LnkShortcutResolver(IFileSystem fs, ISystemEnvironment env)
        {
            _fs = fs;
            _env = env;
        }

        public ShortcutTarget Resolve(string shortcutPath)
        {
            byte[] data;
            try { data = _fs.ReadAllBytes(shortcutPath); }
            catch (Exception ex) { return new ShortcutTarget { Error = "cannot read shortcut: " + ex.Message }; }

            try
            {
                var target = Parse(data);
                if (target.Error != null) return target;

                // Expansion applies to targets from any source, including the environment block
                // form "%ProgramFiles%\...". It is skipped when no environment is given.
                if (target.TargetPath != null && target.TargetPath.IndexOf('%') >= 0 && _env != null)
                    target.TargetPath = _env.ExpandEnvironmentVariables(target.TargetPath);

                // RelativePath is resolved against the shortcut's own folder and is used only when
                // no other target was found.
                if (target.TargetPath == null && !string.IsNullOrEmpty(target.RelativePath))
                    target.TargetPath = PathUtil.Combine(PathUtil.GetParent(shortcutPath), target.RelativePath);

                // U32 and U16 throw FormatException on truncated data, and GetString throws when
                // out of range. The catch below turns all of these into Error.
                if (target.TargetPath == null)
                    target.Error = "shortcut has no file system target (ID list only)";
                else
                    target.TargetPath = PathUtil.Normalize(target.TargetPath);
                return target;
            }
            catch (Exception ex)
            {
                return new ShortcutTarget { Error = "invalid shortcut file: " + ex.Message };
            }
        }

        /// <summary>Pure byte parser, static so tests don't need a file system.</summary>
        public static ShortcutTarget Parse(byte[] d)
        {
            // The first field must be the header size, 0x4C. This also guarantees the flags at
            // 0x14 can be read.
            if (d.Length < 0x4C || U32(d, 0) != 0x0000004C)
                return new ShortcutTarget { Error = "not a shell link (bad header)" };

            uint flags = U32(d, 0x14);
            bool unicode = (flags & IsUnicode) != 0;
            int offset = 0x4C;
            string target = null;

            if ((flags & HasLinkTargetIdList) != 0)
                offset += 2 + U16(d, offset); // IDListSize + data (we don't need the PIDL contents)

            if ((flags & HasLinkInfo) != 0)
            {
                int li = offset;
                int linkInfoSize = (int)U32(d, li);
                uint linkInfoHeaderSize = U32(d, li + 4);
                var linkInfoFlags = U32(d, li + 8);
                int localBasePathOffset = (int)U32(d, li + 16);
                int commonNetworkRelativeLinkOffset = (int)U32(d, li + 20);
                int commonPathSuffixOffset = (int)U32(d, li + 24);

                // A header of at least 0x24 carries the Unicode offsets at +28 (base path) and +32
                // (suffix). When an offset is zero, the ANSI field is used instead.
                bool linkInfoHasUnicode = linkInfoHeaderSize >= 0x24;
                string pathSuffix = linkInfoHasUnicode && U32(d, li + 32) != 0
                    ? Utf16Z(d, li + (int)U32(d, li + 32))
                    : AnsiZ(d, li + commonPathSuffixOffset);

                // Bit 0x1 means a local base path is present; bit 0x2 means a network share is
                // present.
                if ((linkInfoFlags & 0x1) != 0)
                {
                    target = (linkInfoHasUnicode && U32(d, li + 28) != 0
                        ? Utf16Z(d, li + (int)U32(d, li + 28))
                        : AnsiZ(d, li + localBasePathOffset)) + pathSuffix;
                }
                else if ((linkInfoFlags & 0x2) != 0)
                {
                    int net = li + commonNetworkRelativeLinkOffset;
                    int netNameOffset = (int)U32(d, net + 8);
                    // A NetNameOffset above 0x14 means the Unicode name offset at +20 exists.
                    string share = netNameOffset > 0x14 && U32(d, net + 20) != 0
                        ? Utf16Z(d, net + (int)U32(d, net + 20))
                        : AnsiZ(d, net + netNameOffset);
                    // Joins with exactly one backslash, even when the share ends in one.
                    target = string.IsNullOrEmpty(pathSuffix) ? share : share.TrimEnd('\\') + "\\" + pathSuffix;
                }
                // Advancing by the declared size keeps StringData aligned, whatever parts were
                // decoded.
                offset = li + linkInfoSize;
            }

            string relativePath = null, workingDir = null, arguments = null;
            // StringData fields follow in this fixed order. NAME and ICON_LOCATION are read only
            // to advance the offset.
            if ((flags & HasName) != 0) ReadStringData(d, ref offset, unicode);
            if ((flags & HasRelativePath) != 0) relativePath = ReadStringData(d, ref offset, unicode);
            if ((flags & HasWorkingDir) != 0) workingDir = ReadStringData(d, ref offset, unicode);
            if ((flags & HasArguments) != 0) arguments = ReadStringData(d, ref offset, unicode);
            if ((flags & HasIconLocation) != 0) ReadStringData(d, ref offset, unicode);

            // ExtraData is consulted only when LinkInfo gave no target. A size below 8, as in the
            // 4-byte terminal block, ends the walk.
            while (target == null && offset + 8 <= d.Length)
            {
                int blockSize = (int)U32(d, offset);
                if (blockSize < 8 || offset + blockSize > d.Length) break;
                // 0x314 = 8 header bytes + 260 ANSI + 520 Unicode. The Unicode field starts at 8 +
                // 260 = 0x10C.
                if (U32(d, offset + 4) == EnvironmentBlockSignature && blockSize >= 0x314)
                {
                    string uni = Utf16Z(d, offset + 0x10C);
                    // ANSI target (260 bytes) at +0x08, Unicode target (520 bytes) at +0x10C
                    target = string.IsNullOrEmpty(uni) ? AnsiZ(d, offset + 0x08) : uni;
                }
                offset += blockSize;
            }

            return new ShortcutTarget
            {
                TargetPath = string.IsNullOrEmpty(target) ? null : target,
                Arguments = arguments,
                WorkingDirectory = workingDir,
                RelativePath = relativePath,
            };
        }

        /// <summary>StringData: a character count followed by the characters (UTF-16 in unicode links).</summary>
        private static string ReadStringData(byte[] d, ref int offset, bool unicode)
        {
            // The count is in characters: 10 Unicode characters take 20 bytes.
            int count = U16(d, offset); offset += 2;
            int bytes = unicode ? count * 2 : count;
            string s = unicode ? Encoding.Unicode.GetString(d, offset, bytes) : Encoding.Default.GetString(d, offset, bytes);
            offset += bytes;
            return s;
        }

        private static uint U32(byte[] d, int o)
        { if (o + 4 > d.Length) throw new FormatException("truncated"); return BitConverter.ToUInt32(d, o); }

        private static int U16(byte[] d, int o)
        { if (o + 2 > d.Length) throw new FormatException("truncated"); return BitConverter.ToUInt16(d, o); }

        private static string AnsiZ(byte[] d, int o)
        {
            int end = o;
            while (end < d.Length && d[end] != 0) end++;
            return Encoding.Default.GetString(d, o, end - o);
        }

        private static string Utf16Z(byte[] d, int o)
        {
            int end = o;
            while (end + 1 < d.Length && !(d[end] == 0 && d[end + 1] == 0)) end += 2;
            return Encoding.Unicode.GetString(d, o, end - o);
        }
    }
}
