/*
 * Declares the kernel32 and advapi32 entry points and constants used to open files and folders by
 * handle, resolve their final paths, read security descriptors, run an access check against the
 * process token, look up short names and create a delete-on-close probe file. Imports marked
 * SetLastError = true let callers read the failure code through Marshal.GetLastWin32Error right
 * after a failed call. CharSet.Unicode pairs with the W-suffixed functions, so strings marshal as
 * UTF-16.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RalveLin.GameDetection.Windows
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Sequential layout matches the native structure: four 32-bit masks in this order.
        /// AccessCheck takes it by ref to map generic rights onto object-specific ones.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct GENERIC_MAPPING
        {
            public uint GenericRead;
            public uint GenericWrite;
            public uint GenericExecute;
            public uint GenericAll;
        }

        // CreateFile / GetFinalPathNameByHandle
        internal const uint FILE_READ_ATTRIBUTES = 0x0080;
        /// <summary>
        /// Sharing read, write and delete lets the handle open even while other processes hold the
        /// file or folder.
        /// </summary>
        internal const uint FILE_SHARE_ALL = 0x7; // read | write | delete
        internal const uint OPEN_EXISTING = 3;
        internal const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000; // required to open directories

        // GetFileSecurity SECURITY_INFORMATION
        internal const uint OWNER_SECURITY_INFORMATION = 0x1;
        internal const uint GROUP_SECURITY_INFORMATION = 0x2;
        internal const uint DACL_SECURITY_INFORMATION = 0x4;
        /// <summary>
        /// Asking for the label means the descriptor handed to AccessCheck also carries the
        /// mandatory integrity label, not only the DACL.
        /// </summary>
        internal const uint LABEL_SECURITY_INFORMATION = 0x10;

        // tokens
        internal const uint TOKEN_DUPLICATE = 0x0002;
        internal const uint TOKEN_QUERY = 0x0008;
        /// <summary>
        /// AccessCheck needs an impersonation token, so the primary process token is duplicated at
        /// this level instead of being passed directly.
        /// </summary>
        internal const int SecurityImpersonation = 2;
        /// <summary>
        /// These are the two rights the write check tests: adding a file and adding a subfolder to
        /// a directory.
        /// </summary>
        internal const uint FILE_ADD_FILE = 0x2;
        internal const uint FILE_ADD_SUBDIRECTORY = 0x4;

        // probe + process query
        internal const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint DELETE = 0x00010000;
        internal const uint CREATE_NEW = 1;
        internal const uint FILE_ATTRIBUTE_HIDDEN = 0x2;
        internal const uint FILE_ATTRIBUTE_TEMPORARY = 0x100;
        /// <summary>
        /// With this flag, the probe file is removed when its last handle closes.
        /// </summary>
        internal const uint FILE_FLAG_DELETE_ON_CLOSE = 0x04000000;

        internal const int ERROR_ACCESS_DENIED = 5;
        internal const int ERROR_WRITE_PROTECT = 19;
        internal const int ERROR_FILE_EXISTS = 80;

        /// <summary>
        /// CreateFileW signals failure with this value, not with a zero handle.
        /// </summary>
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint GetFinalPathNameByHandleW(IntPtr hFile, StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

        /// <summary>The 8.3 short name for a path, or 0 when the volume has none (short-name generation disabled) or the path is not resolvable.</summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint GetShortPathNameW(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns a pseudo-handle that does not need CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool QueryFullProcessImageNameW(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool GetFileSecurityW(string lpFileName, uint requestedInformation, byte[] pSecurityDescriptor, uint nLength, out uint lpnLengthNeeded);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DuplicateToken(IntPtr existingTokenHandle, int impersonationLevel, out IntPtr duplicateTokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool AccessCheck(byte[] pSecurityDescriptor, IntPtr clientToken, uint desiredAccess, ref GENERIC_MAPPING genericMapping, byte[] privilegeSet, ref uint privilegeSetLength, out uint grantedAccess, out bool accessStatus);
    }
}
