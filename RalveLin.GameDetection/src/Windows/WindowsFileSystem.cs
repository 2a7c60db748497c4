/*
 * Implements the file-system interface over real Windows I/O. Each path goes through
 * PathUtil.ToExtended before it reaches System.IO or CreateFileW, so long paths work, and paths
 * read back are normalized to drop the extended prefix again. Existence and enumeration calls
 * swallow exceptions and answer false or an empty list, while the read calls let exceptions
 * through. Write access is judged in two ways: CheckWriteAccess evaluates permissions without
 * writing, and ProbeWriteWithTempFile really creates a throwaway file. Both return null when no
 * answer could be reached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using RalveLin.GameDetection.Abstractions;

namespace RalveLin.GameDetection.Windows
{
    /// <summary>The <see cref="IFileSystem"/> over real I/O, plus the Windows-only access and path-resolution checks.</summary>
    public sealed class WindowsFileSystem : IFileSystem
    {
        public bool FileExists(string path)
        {
            // A null path or any exception is reported as "does not exist" rather than thrown.
            try { return path != null && File.Exists(PathUtil.ToExtended(path)); }
            catch { return false; }
        }

        public bool DirectoryExists(string path)
        {
            try { return path != null && Directory.Exists(PathUtil.ToExtended(path)); }
            catch { return false; }
        }

        public IEnumerable<string> EnumerateDirectories(string path)
        {
            try
            {
                // ToList runs the lazy enumeration inside the try, so errors raised while
                // iterating are caught here and not at the caller. Normalize removes the \\?\ that
                // each result inherits from the extended input.
                return Directory.EnumerateDirectories(PathUtil.ToExtended(path)).Select(PathUtil.Normalize).ToList();
            }
            catch { return Array.Empty<string>(); }
        }

        public IEnumerable<string> EnumerateFiles(string path, string searchPattern)
        {
            try
            {
                return Directory.EnumerateFiles(PathUtil.ToExtended(path), searchPattern ?? "*").Select(PathUtil.Normalize).ToList();
            }
            catch { return Array.Empty<string>(); }
        }

        public string ReadAllText(string path)
        {
            // Unlike the existence checks, a read failure reaches the caller as an exception.
            return File.ReadAllText(PathUtil.ToExtended(path));
        }

        public byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(PathUtil.ToExtended(path));
        }

        /// <summary>
        /// Opens the path with attribute-read rights only and asks Windows for the final path
        /// behind the handle, which resolves links and the stored spelling. If the open or the
        /// query fails, the normalized input comes back instead of null.
        /// </summary>
        public string GetCanonicalPath(string path)
        {
            string normal = PathUtil.Normalize(path);
            if (normal == null) { return null; }
            IntPtr h = NativeMethods.CreateFileW(PathUtil.ToExtended(normal),
                NativeMethods.FILE_READ_ATTRIBUTES,
                NativeMethods.FILE_SHARE_ALL,
                IntPtr.Zero,
                NativeMethods.OPEN_EXISTING,
                NativeMethods.FILE_FLAG_BACKUP_SEMANTICS, // without this, opening a directory fails
                IntPtr.Zero);
            if (h == NativeMethods.INVALID_HANDLE_VALUE) { return normal; } // cannot resolve: keep the normalized string
            try
            {
                var sb = new StringBuilder(1024);
                // When the buffer is too small, the return value is the size needed including the
                // terminator; on success it is the length written without the terminator. Example:
                // a 1500-character path first returns 1501, so a 1502-character buffer is made and
                // the call repeated.
                uint needed = NativeMethods.GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
                if (needed > sb.Capacity)
                {
                    sb = new StringBuilder((int)needed + 1);
                    needed = NativeMethods.GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
                }
                if (needed == 0) { return normal; }
                return PathUtil.Normalize(sb.ToString(0, (int)needed)); // strips any \\?\ the OS returned
            }
            finally { NativeMethods.CloseHandle(h); }
        }

        /// <summary>
        /// Returns the result of a real Windows access evaluation. It returns null, with the reason
        /// in detail, when the descriptor or token cannot be read or the check itself fails.
        /// </summary>
        public bool? CheckWriteAccess(string directory, out string detail)
        {
            string ext = PathUtil.ToExtended(directory);
            // first call reports the required buffer size
            NativeMethods.GetFileSecurityW(ext, NativeMethods.OWNER_SECURITY_INFORMATION
                                                | NativeMethods.GROUP_SECURITY_INFORMATION
                                                | NativeMethods.DACL_SECURITY_INFORMATION
                                                | NativeMethods.LABEL_SECURITY_INFORMATION, null, 0, out uint needed);
            // The sizing call passes no buffer, so it fails by design. A needed size of zero means
            // it failed for some other reason.
            if (needed == 0) { detail = "Could not read the folder permissions: " + new Win32Exception(Marshal.GetLastWin32Error()).Message; return null; }
            byte[] sd = new byte[needed];
            if (!NativeMethods.GetFileSecurityW(ext, NativeMethods.OWNER_SECURITY_INFORMATION
                                                     | NativeMethods.GROUP_SECURITY_INFORMATION
                                                     | NativeMethods.DACL_SECURITY_INFORMATION
                                                     | NativeMethods.LABEL_SECURITY_INFORMATION, sd, needed, out needed))
            {
                detail = "Could not read the folder permissions: " + new Win32Exception(Marshal.GetLastWin32Error()).Message; return null;
            }
            IntPtr token = IntPtr.Zero, dup = IntPtr.Zero;
            try
            {
                // Because of the short-circuit, DuplicateToken runs only after the token was
                // opened, and the last error belongs to whichever call failed.
                if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(), NativeMethods.TOKEN_DUPLICATE | NativeMethods.TOKEN_QUERY, out token)
                    || !NativeMethods.DuplicateToken(token, NativeMethods.SecurityImpersonation, out dup))
                {
                    detail = "Could not read the user token: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return null;
                }
                // AccessCheck requires a generic mapping even though only specific rights are
                // requested here.
                var map = new NativeMethods.GENERIC_MAPPING
                {
                    GenericRead = 0x00120089,
                    GenericWrite = 0x00120116,
                    GenericExecute = 0x001200A0,
                    GenericAll = 0x001F01FF,
                };
                // privLen passes the buffer size in, and AccessCheck writes the size it used back
                // into it.
                byte[] privSet = new byte[256];
                uint privLen = (uint)privSet.Length;
                // A false return means the check could not run. That differs from allowed being
                // false, which means access was denied.
                if (!NativeMethods.AccessCheck(sd, dup, NativeMethods.FILE_ADD_FILE | NativeMethods.FILE_ADD_SUBDIRECTORY,
                        ref map, privSet, ref privLen, out _, out bool allowed))
                {
                    detail = "Windows could not evaluate the folder permissions: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return null;
                }
                detail = allowed
                    ? "Windows AccessCheck: the current user may create files and folders here (nothing was written)."
                    : "Windows AccessCheck: the current user may NOT create files here without administrator rights (nothing was written).";
                return allowed;
            }
            finally
            {
                // Either handle may still be zero when an earlier step failed, so each is closed
                // only if it was opened.
                if (dup != IntPtr.Zero) { NativeMethods.CloseHandle(dup); }
                if (token != IntPtr.Zero) { NativeMethods.CloseHandle(token); }
            }
        }

        /// <summary>
        /// Returns true when a file could be created here. It returns false for access-denied or
        /// write-protected, and null for a missing folder, any other error, or three name clashes
        /// in a row.
        /// </summary>
        public bool? ProbeWriteWithTempFile(string directory, out string detail)
        {
            // Fallback probe: creates a hidden, delete-on-close file with a random name and closes it at once.
            // A name clash is retried a few times.
            if (!DirectoryExists(directory)) { detail = "The folder does not exist."; return null; }
            for (int attempt = 0; attempt < 3; attempt++)
            {
                string name = ".ralvelin-write-probe-" + Guid.NewGuid().ToString("N") + ".tmp";
                string full = PathUtil.Combine(directory, name);
                // CREATE_NEW fails with ERROR_FILE_EXISTS instead of opening an existing file, and
                // that error drives the retry loop.
                IntPtr h = NativeMethods.CreateFileW(PathUtil.ToExtended(full),
                    NativeMethods.GENERIC_WRITE | NativeMethods.DELETE,
                    0, // exclusive: nobody else can open the probe file
                    IntPtr.Zero,
                    NativeMethods.CREATE_NEW,
                    NativeMethods.FILE_ATTRIBUTE_HIDDEN | NativeMethods.FILE_ATTRIBUTE_TEMPORARY | NativeMethods.FILE_FLAG_DELETE_ON_CLOSE,
                    IntPtr.Zero);
                if (h == NativeMethods.INVALID_HANDLE_VALUE)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err == NativeMethods.ERROR_FILE_EXISTS) { continue; } // unlucky GUID, try again
                    if (err == NativeMethods.ERROR_ACCESS_DENIED || err == NativeMethods.ERROR_WRITE_PROTECT)
                    {
                        detail = "Temp-file probe: Windows refused to create a file here (" + new Win32Exception(err).Message.Trim()
                                 + "). The updater never asks for administrator rights. Nothing was left behind.";
                        return false;
                    }
                    detail = "Temp-file probe failed: " + new Win32Exception(err).Message.Trim();
                    return null;
                }
                // Closing this handle is what triggers the delete-on-close removal.
                NativeMethods.CloseHandle(h);
                // The file is delete-on-close, so the close above should have removed it. A file that is still there
                // is deleted here, and a failed cleanup is reported.
                if (FileExists(full))
                {
                    try { File.Delete(PathUtil.ToExtended(full)); } catch { /* reported below */ }
                    detail = FileExists(full)
                        ? "Temp-file probe: a 0-byte file was created but could not be removed: " + full
                        : "Temp-file probe: the current user can create files here (probe file removed).";
                }
                else
                {
                    detail = "Temp-file probe: the current user can create files here (a 0-byte delete-on-close file was created and is already gone).";
                }
                // The result reports only that creation succeeded; whether cleanup worked shows up
                // in detail alone.
                return true;
            }
            detail = "Temp-file probe: could not pick a free file name.";
            return null;
        }

        /// <summary>
        /// Collects the normalized roots of drives that are fixed and ready. A drive that throws
        /// while being queried is skipped on its own. If listing the drives fails, whatever was
        /// gathered so far is returned, possibly an empty list.
        /// </summary>
        public IReadOnlyList<string> GetFixedDriveRoots()
        {
            var roots = new List<string>();
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (d.DriveType == DriveType.Fixed && d.IsReady)
                        {
                            roots.Add(PathUtil.Normalize(d.RootDirectory.FullName));
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return roots;
        }
    }
}
