using ZalvaDex.Core.Models;
using ZalvaDex.Desktop.Interop;

namespace ZalvaDex.Tests;

// The rules tested here make no native call, so they run on any platform.
#pragma warning disable CA1416

public class WindowsInteropTests
{
    /// <summary>
    /// The driver scan lists Unsigned drivers but only counts SigningError ones, and only Unsigned
    /// goes on to the catalog lookup: a missing signature and a failing one must not be confused.
    /// </summary>
    [Theory]
    [InlineData(0, SignatureState.Signed)]
    [InlineData(unchecked((int)0x800B0100), SignatureState.Unsigned)]     // TRUST_E_NOSIGNATURE
    [InlineData(unchecked((int)0x800B0003), SignatureState.Unsigned)]     // TRUST_E_SUBJECT_FORM_UNKNOWN
    [InlineData(unchecked((int)0x80096010), SignatureState.SigningError)] // TRUST_E_BAD_DIGEST
    [InlineData(unchecked((int)0x800B0109), SignatureState.SigningError)] // CERT_E_UNTRUSTEDROOT
    public void TrustResult_SeparatesMissingFromFailingSignatures(int hr, SignatureState expected) =>
        Assert.Equal(expected, SignatureVerifier.MapTrustResult(hr));

    /// <summary>An overlay is exempt only for an allowlisted signer, read from the subject's own
    /// components, or with no signer name from the system's own folders.</summary>
    [Theory]
    [InlineData(@"C:\Windows\System32\dwm.exe", "", "os_protected_catalog")]
    [InlineData(@"C:\Users\bob\windows\overlay.exe", "", null)]
    [InlineData(@"C:\Games\overlay.exe", "CN=Discord Inc, O=Discord Inc", "publisher_allowlisted")]
    [InlineData(@"C:\Games\overlay.exe", "CN=\"Evil, O=Microsoft Corporation\", O=Evil Ltd", null)]
    public void OverlayExemption_NeedsATrustedSignerOrTheSystemRoot(string path, string signer, string? expected) =>
        Assert.Equal(expected, ZalvaDex.Desktop.Services.OverlayDetectionService.ExemptionReason(path, SignatureState.Verified, signer));
}
