using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Authenticode check of a signed executable. We don't rely on Windows' OS trust store for the
/// decision; WinVerifyTrust must accept the signature, and then the file's signer cert is pinned
/// against the cert baked into THIS build (or the configured next cert during a rotation), so a
/// rebuilt/tampered update can't change what we trust without us shipping a new client.
/// </summary>
public static class AuthenticodeVerifier
{
    /// <summary>
    /// CERT_E_UNTRUSTEDROOT — the signature verifies but chains to a root outside the OS trust
    /// store; the pin against the embedded cert decides in that case.
    /// </summary>
    private const int CertEUntrustedRoot = unchecked((int)0x800B0109);

    /// <summary>
    /// Returns NotConfigured off Windows and when no cert is embedded, so callers must treat
    /// NotConfigured as distinct from Verified and Failed.
    /// </summary>
    public static AuthenticodeStatus Verify(string filePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return AuthenticodeStatus.NotConfigured; // the signature path is a Windows concept
        }
        return VerifyWindows(filePath);
    }

    [SupportedOSPlatform("windows")]
    private static AuthenticodeStatus VerifyWindows(string filePath)
    {
        // Disposed in the finally below on every path past the null check, including the early
        // Failed return.
        var cert = EmbeddedCodeSigningCert.TryLoad();
        if (cert is null)
        {
            return AuthenticodeStatus.NotConfigured; // dev build: no expected cert baked in
        }
        try
        {
            // 1) Does the embedded PE signature verify? WinVerifyTrust with the generic v2
            //    action, no UI and no revocation check.
            var verifyResult = InvokeWinVerifyTrust(filePath);
            // Any other nonzero result, including an expired, revoked-elsewhere or tampered
            // signature, is a hard failure before any cert is decoded.
            if (verifyResult != 0 && verifyResult != CertEUntrustedRoot)
            {
                return AuthenticodeStatus.Failed;
            }

            // 2) Extract the PE's actual signing cert — only after step 1 passes, so
            //    a malformed/forged blob can't reach the CryptoAPI decoder.
            //    NB: this decodes the leaf SIGNER cert.
            using var extractedCert = X509Certificate.CreateFromSignedFile(filePath);
            // Both sides are compared as SHA-256 thumbprints case-insensitively, so a hex-case
            // difference never causes a mismatch.
            var extractedHash = extractedCert.GetCertHashString(HashAlgorithmName.SHA256);
            if (string.Equals(extractedHash, cert.GetCertHashString(HashAlgorithmName.SHA256), StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticodeStatus.Verified;
            }

            // Rotation: the file may also be signed with the configured next cert.
            // Trust remains pinned to a build-embedded cert.
            using var nextCert = EmbeddedCodeSigningCert.TryLoadNext();
            // Only consulted when the current cert does not match; a missing next cert leaves the
            // file Failed.
            if (nextCert is not null
                && string.Equals(extractedHash, nextCert.GetCertHashString(HashAlgorithmName.SHA256),
                    StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticodeStatus.Verified;
            }
            return AuthenticodeStatus.Failed;
        }
        catch
        {
            // Any exception from decoding or hashing, such as an unsigned file, reports Failed
            // rather than escaping to the caller.
            return AuthenticodeStatus.Failed;
        }
        finally
        {
            cert.Dispose();
        }
    }

    // --- WinVerifyTrust interop ---------------------------------------------
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int WinVerifyTrust(
        nint hwnd,
        ref Guid pgActionID,
        ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// Passed by ref to the native call, so it is copied into a local first and the static field is
    /// never handed out.
    /// </summary>
    private static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    [SupportedOSPlatform("windows")]
    public static int InvokeWinVerifyTrust(string filePath)
    {
        // Heap-allocate the WINTRUST_FILE_INFO block — StructureToPtr is not stackalloc-friendly.
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero,
        };
        // Freed in the finally after WinVerifyTrust returns; the native call only reads this block
        // during the call.
        nint fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // The path string is marshalled into the block; with fDeleteOld false nothing
            // previously stored there is released first. Its copy is freed after the call.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);
            try { return InvokeWinVerifyTrust(1u, fileInfoPtr); } // WTD_CHOICE_FILE
            finally { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr); }
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>
    /// WinVerifyTrust over the union member at infoPtr: a WINTRUST_FILE_INFO for unionChoice 1
    /// (WTD_CHOICE_FILE) or a WINTRUST_CATALOG_INFO for 2 (WTD_CHOICE_CATALOG).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static int InvokeWinVerifyTrust(uint unionChoice, nint infoPtr)
    {
        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            pPolicyCallbackData = IntPtr.Zero,
            pSIPClientData = IntPtr.Zero,
            dwUIChoice = 2u,           // WTD_UI_NONE — no dialogs
            fdwRevocationChecks = 0u,  // WTD_REVOKE_NONE — OCSP timeout mustn't break headless checks
            dwUnionChoice = unionChoice,
            pFile = infoPtr,
            dwStateAction = 0u,        // one-shot, no state
            hWVTStateData = IntPtr.Zero,
            pwszURLReference = null,
            dwProvFlags = 0u,
            dwUIContext = 0u,
        };

        var actionId = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        // Returns 0 on success or an HRESULT; VerifyWindows accepts 0 and CERT_E_UNTRUSTEDROOT
        // only.
        return WinVerifyTrust(IntPtr.Zero, ref actionId, ref data);
    }

    /// <summary>
    /// Field order and widths must match the native WINTRUST_DATA layout; cbStruct tells the native
    /// side which size was passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;                // WINTRUST_FILE_INFO*
        public uint dwStateAction;
        public nint hWVTStateData;
        /// <summary>
        /// Marshalled as a wide string pointer because of CharSet.Unicode; null is passed as a null
        /// pointer.
        /// </summary>
        public string? pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }

    /// <summary>
    /// Field order must match the native WINTRUST_FILE_INFO layout, with the path marshalled as a
    /// wide string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string? pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }
}
