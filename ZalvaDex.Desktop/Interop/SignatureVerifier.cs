using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Interop;

/// <summary>
/// Authenticode check of any file through the OS trust store: the embedded signature first
/// (WinVerifyTrust, shared with <see cref="AuthenticodeVerifier"/>), then the system catalogs,
/// which is how most Windows binaries and inbox drivers are signed. Never throws.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SignatureVerifier
{
    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);

    /// <summary>
    /// Signed (= Verified) when the embedded signature or a catalog listing the file's hash
    /// verifies; Unsigned when neither exists; SigningError when a signature is present but fails
    /// (tampered, untrusted root, expired) or the check itself fails.
    /// </summary>
    public static SignatureState VerifySignature(string filePath)
    {
        try
        {
            var state = MapTrustResult(AuthenticodeVerifier.InvokeWinVerifyTrust(filePath));
            return state == SignatureState.Unsigned ? VerifyCatalogSignature(filePath) : state;
        }
        catch
        {
            return SignatureState.SigningError;
        }
    }

    public static bool IsAuthenticodeSigned(string filePath) =>
        VerifySignature(filePath) == SignatureState.Signed;

    /// <summary>
    /// Subject of the embedded signer certificate (e.g. "CN=Valve Corp., O=Valve Corp., ...");
    /// "" when the file has no embedded signature, which includes catalog-signed files.
    /// </summary>
    public static string GetSignerName(string filePath)
    {
        try
        {
            using var cert = X509Certificate.CreateFromSignedFile(filePath);
            return cert.Subject;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// WinVerifyTrust result to state: 0 is Signed; "no signature" and "no signature format for
    /// this file type" are Unsigned; every other HRESULT is SigningError.
    /// </summary>
    internal static SignatureState MapTrustResult(int hr) => hr switch
    {
        0 => SignatureState.Signed,
        TRUST_E_NOSIGNATURE or TRUST_E_SUBJECT_FORM_UNKNOWN => SignatureState.Unsigned,
        _ => SignatureState.SigningError,
    };

    /// <summary>
    /// Looks the file's hash up in the catalog database (SHA-256 catalogs, then SHA-1 ones) and
    /// verifies the file as a member of the first catalog that lists it. Unsigned when no catalog
    /// lists it.
    /// </summary>
    private static unsafe SignatureState VerifyCatalogSignature(string filePath)
    {
        foreach (var hashAlgorithm in new[] { "SHA256", null })
        {
            if (!CryptCATAdminAcquireContext2(out var catAdmin, 0, hashAlgorithm, 0, 0))
                continue;
            try
            {
                using var file = File.OpenHandle(filePath);
                uint hashSize = 0;
                CryptCATAdminCalcHashFromFileHandle2(catAdmin, file, ref hashSize, null, 0);
                var hash = new byte[hashSize];
                if (hashSize == 0 || !CryptCATAdminCalcHashFromFileHandle2(catAdmin, file, ref hashSize, hash, 0))
                    continue;

                var catInfo = CryptCATAdminEnumCatalogFromHash(catAdmin, hash, hashSize, 0, 0);
                if (catInfo == nint.Zero)
                    continue;
                try
                {
                    var catalog = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
                    if (!CryptCATCatalogInfoFromContext(catInfo, ref catalog, 0))
                        return SignatureState.SigningError;

                    // Catalog members are tagged with the hash in upper-case hex.
                    fixed (byte* pHash = hash)
                    fixed (char* pCatalog = catalog.wszCatalogFile, pTag = Convert.ToHexString(hash), pPath = filePath)
                    {
                        var member = new WINTRUST_CATALOG_INFO
                        {
                            cbStruct = (uint)sizeof(WINTRUST_CATALOG_INFO),
                            pcwszCatalogFilePath = (nint)pCatalog,
                            pcwszMemberTag = (nint)pTag,
                            pcwszMemberFilePath = (nint)pPath,
                            pbCalculatedFileHash = (nint)pHash,
                            cbCalculatedFileHash = hashSize,
                            hCatAdmin = catAdmin,
                        };
                        return MapTrustResult(AuthenticodeVerifier.InvokeWinVerifyTrust(2u, (nint)(&member))); // WTD_CHOICE_CATALOG
                    }
                }
                finally
                {
                    CryptCATAdminReleaseCatalogContext(catAdmin, catInfo, 0);
                }
            }
            finally
            {
                CryptCATAdminReleaseContext(catAdmin, 0);
            }
        }
        return SignatureState.Unsigned;
    }

    // --- Catalog interop (wintrust.dll) ---------------------------------------

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptCATAdminAcquireContext2(out nint phCatAdmin, nint pgSubsystem, string? pwszHashAlgorithm, nint pStrongHashPolicy, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(nint hCatAdmin, Microsoft.Win32.SafeHandles.SafeFileHandle hFile, ref uint pcbHash, [Out] byte[]? pbHash, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern nint CryptCATAdminEnumCatalogFromHash(nint hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, nint phPrevCatInfo);

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptCATCatalogInfoFromContext(nint hCatInfo, ref CATALOG_INFO psCatInfo, uint dwFlags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseCatalogContext(nint hCatAdmin, nint hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseContext(nint hCatAdmin, uint dwFlags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }

    /// <summary>
    /// Field order must match the native WINTRUST_CATALOG_INFO (strings as pinned wide-string
    /// pointers); hCatAdmin carries the context whose hash algorithm computed the member hash.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public nint pcwszCatalogFilePath;
        public nint pcwszMemberTag;
        public nint pcwszMemberFilePath;
        public nint hMemberFile;
        public nint pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public nint pcCatalogContext;
        public nint hCatAdmin;
    }
}
