/*
 * Checks a file's Authenticode signature with the Windows trust engine and turns the result into
 * an AuthenticodeInfo. Inspect calls Verify, which copies the request structures into unmanaged
 * memory, asks WinVerifyTrust to verify, then asks it again to close the state it opened, and
 * returns the raw status. Inspect sorts that status into unsigned, valid or failed. It then reads
 * the embedded signer certificate to fill Subject and Thumbprint.
 */
namespace RalveLin.Releases.Signing;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

/// <summary>
///   Authenticode PE verification through the in-box Windows trust engine
///   (wintrust WinVerifyTrust, WINTRUST_ACTION_GENERIC_VERIFY_V2) - with its
///   OS trust store and chain building. Verification only, by P/Invoke, no
///   dependency. The signer identity is the BEST-EFFORT subject string of the
///   file's embedded certificate: a changed cert shows up as a changed
///   subject. Online revocation checks are off; only cached revocation data
///   is consulted.
/// </summary>
public static class Authenticode
{
    private const uint TrustENoSignature = 0x800B0100;
    private const uint TrustESubjectFormUnknown = 0x800B0003;
    private const uint TrustEProviderUnknown = 0x800B0001;

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, IntPtr pgActionID, IntPtr pWVTData);

    public static AuthenticodeInfo Inspect(string path)
    {
        // A missing file throws instead of going to the trust engine. Otherwise its error code
        // would be reported as a signed file whose check failed.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("file not found", path);
        }
        uint result;
        try
        {
            result = Verify(Path.GetFullPath(path));
        }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
        {
            // A system without wintrust is "cannot say", which the trust
            // warnings render distinctly from a confirmed bad one.
            return AuthenticodeInfo.Unsigned("Authenticode cannot be checked on this system");
        }
        // These three codes become "not signed", so a file with no recognisable signature is never
        // reported as an invalid one. Every other nonzero code counts as signed but failed.
        if (result == TrustENoSignature
            || result == TrustESubjectFormUnknown
            || result == TrustEProviderUnknown)
        {
            return AuthenticodeInfo.Unsigned("not signed");
        }
        // A failure code is printed as eight uppercase hex digits with leading zeros.
        var info = new AuthenticodeInfo
        {
            Signed = true,
            Valid = result == 0,
            Status = result == 0
                ? "valid signature" : "signature check failed (0x" + result.ToString("X8") + ")",
        };
        // If the certificate cannot be read, the file is downgraded to invalid even when the
        // engine accepted it. CheckSameSigner then refuses it as an invalid signature and never
        // compares a missing Subject.
        try
        {
            using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
            {
                info.Subject = cert.Subject;
                info.Thumbprint = cert.Thumbprint;
            }
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException
            || e is PlatformNotSupportedException)
        {
            info.Valid = false;
            info.Status = "signer certificate unreadable (" + e.Message + ")";
        }
        return info;
    }

    /// <summary>
    /// WinVerifyTrust takes the action as a pointer, so Verify copies this GUID into unmanaged
    /// memory.
    /// </summary>
    private static readonly Guid GenericVerifyV2 =
        new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Sequential layout with the fields in this order is what the native call reads; each cbStruct
    /// is set from Marshal.SizeOf of its own struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// The native int status is reinterpreted as uint so failure codes compare equal to the uint
    /// constants above.
    /// </summary>
    private static uint Verify(string path)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
            pcwszFilePath = path,
        };
        IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
        IntPtr actionPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
        IntPtr dataPtr = IntPtr.Zero;
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            Marshal.StructureToPtr(GenericVerifyV2, actionPtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE: see class note
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = fileInfoPtr,
                dwStateAction = 1, // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x1080, // REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT | CACHE_ONLY_URL_RETRIEVAL
            };
            dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
            Marshal.StructureToPtr(data, dataPtr, false);
            // The handle value -1 together with dwUIChoice none keeps the engine from showing any
            // UI.
            int status = WinVerifyTrust(new IntPtr(-1), actionPtr, dataPtr);
            // Release the state the engine allocated for the verify.
            data = (WINTRUST_DATA)Marshal.PtrToStructure(dataPtr, typeof(WINTRUST_DATA));
            data.dwStateAction = 2; // WTD_STATEACTION_CLOSE
            Marshal.StructureToPtr(data, dataPtr, true);
            // The close call's own status is ignored; only the verify status is returned.
            WinVerifyTrust(new IntPtr(-1), actionPtr, dataPtr);
            return (uint)status;
        }
        finally
        {
            // dataPtr is still zero if an exception came before its allocation.
            if (dataPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(dataPtr);
            }
            Marshal.FreeHGlobal(actionPtr);
            // DestroyStructure frees the unmanaged path string that StructureToPtr made for the
            // LPWStr field. It has to run before the block holding that pointer is freed.
            Marshal.DestroyStructure(fileInfoPtr, typeof(WINTRUST_FILE_INFO));
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }
}
