/*
 * Checks a file's embedded Windows Authenticode signature and then pins its signer certificate to
 * an expected thumbprint. TryVerify first calls VerifyEmbeddedSignature, which asks WinVerifyTrust
 * to validate the file, and reads the certificate only after that call returns zero. It then
 * compares the normalized thumbprint with the expected one. VerifyEmbeddedSignature copies a
 * file-info structure into unmanaged memory, points the trust data at it, and frees that memory
 * after the call. Each failure sets a rejection message and returns false.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SyriLio.UpdateHost;

internal static class AuthenticodeVerifier
{
    /// <summary>
    /// Action identifier handed to WinVerifyTrust, selecting the generic Authenticode verification
    /// policy.
    /// </summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 = new("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
    /// <summary>
    /// The flag constants below never allow UI, do no revocation checks, describe a file, and keep
    /// no state handle, so there is nothing to close after the call.
    /// </summary>
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionIgnore = 0;
    private const uint WtdUiContextExecute = 0;

    public static bool TryVerify(
        string filePath,
        string expectedThumbprint,
        out string signerSubject,
        out string actualThumbprint,
        out string rejection)
    {
        // Every out value is set up front, so each false return leaves defined strings.
        signerSubject = string.Empty;
        actualThumbprint = string.Empty;
        rejection = string.Empty;

        var trustResult = VerifyEmbeddedSignature(filePath);
        // Zero means the file is trusted; any other result is reported as eight uppercase hex
        // digits.
        if (trustResult != 0)
        {
            rejection = $"Windows Authenticode trust verification failed with 0x{trustResult:X8}.";
            return false;
        }

        try
        {
            // Reads the signer certificate from the file's Authenticode signature, then wraps it
            // to reach Subject and Thumbprint; both objects are disposed when the block ends.
            using var rawCertificate = X509Certificate.CreateFromSignedFile(filePath);
            using var certificate = new X509Certificate2(rawCertificate);
            signerSubject = certificate.Subject;
            // Normalization keeps only hex digits in upper case, so "ab:cd 12" becomes "ABCD12".
            actualThumbprint = ManifestTrust.NormalizeThumbprint(certificate.Thumbprint);
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            rejection = "Signed package certificate could not be read. " + exception.Message;
            return false;
        }

        // The expected value is normalized the same way, so its case and separators do not matter
        // before the exact ordinal compare.
        var expected = ManifestTrust.NormalizeThumbprint(expectedThumbprint);
        if (!string.Equals(actualThumbprint, expected, StringComparison.Ordinal))
        {
            rejection = $"Package signer thumbprint mismatch. Expected={expected}; Actual={actualThumbprint}.";
            return false;
        }

        return true;
    }

    internal static uint VerifyEmbeddedSignature(string filePath)
    {
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };
        // The block is sized from the marshaled structure and is released in the finally block
        // whether or not the call succeeds.
        var fileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // false because the new block holds no earlier structure that would need destroying.
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = fileInfoPointer,
                dwStateAction = WtdStateActionIgnore,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = null,
                dwProvFlags = 0,
                dwUIContext = WtdUiContextExecute
            };
            // The trust data stays on the stack and is passed by reference; pFile remains valid
            // because the unmanaged block is freed only afterwards.
            return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref data);
        }
        finally
        {
            // Destroying first releases the native copy of the path string that StructureToPtr
            // made, and freeing the block itself must come after that.
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
            Marshal.FreeCoTaskMem(fileInfoPointer);
        }
    }

    /// <summary>
    /// LPStruct passes the Guid by pointer, matching the native GUID* parameter.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
        ref WinTrustData pWVTData);

    /// <summary>
    /// Field order and sequential layout must match the native WINTRUST_DATA; cbStruct tells the
    /// API how many bytes it was given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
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
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }

    /// <summary>
    /// Mirrors the native WINTRUST_FILE_INFO; the path is marshaled as a wide string, and no open
    /// file handle or known subject is supplied.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}
