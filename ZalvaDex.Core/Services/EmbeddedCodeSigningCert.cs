using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace ZalvaDex.Core.Services;

/// <summary>Public code-signing cert (DER .cer) compiled into this assembly.</summary>
public static class EmbeddedCodeSigningCert
{
    /// <summary>Cached after the first read.</summary>
    public static byte[] TryLoadBytes()
    {
        // Null when the resource is absent or fails the DER check, despite the non-nullable return
        // type.
        return _cachedBytes.Value;
    }

    /// <summary>A new certificate instance each call; null when the cert is absent or unreadable.</summary>
    public static X509Certificate2? TryLoad()
    {
        var bytes = TryLoadBytes();
        if (bytes == null) return null;
        try
        {
            // Parses fresh bytes each call, so the caller owns and should dispose the returned
            // certificate.
            return X509CertificateLoader.LoadCertificate(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The next public signing cert ("ellerel-codesign-next.cer"), if shipped, for a cert
    /// rotation. A placeholder .cer yields null (same DER check as the active cert).</summary>
    public static X509Certificate2? TryLoadNext()
    {
        var bytes = _cachedNextBytes.Value;
        if (bytes == null) return null;
        try
        {
            return X509CertificateLoader.LoadCertificate(bytes);
        }
        catch
        {
            return null;
        }
    }

    private static byte[]? ReadBytesFromAssembly()
    {
        var asm = typeof(EmbeddedCodeSigningCert).Assembly;
        // Matches by suffix because resource names carry a namespace prefix; the first match wins.
        // A name ending "-next.cer" does not end in "codesign.cer", so it is not picked up here.
        var name = asm.GetManifestResourceNames().FirstOrDefault(
            n => n.EndsWith("ellerel-codesign.cer", StringComparison.OrdinalIgnoreCase));
        if (name == null) return null;
        using var s = asm.GetManifestResourceStream(name);
        if (s == null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        var bytes = ms.ToArray();

        // Placeholder .cer from a local checkout: not a real X.509. ASN.1 DER always starts
        // 0x30 (SEQUENCE); string markers at the file head are not.
        if (bytes.Length == 0 || bytes[0] != 0x30) return null;
        return bytes;
    }

    private static readonly Lazy<byte[]?> _cachedBytes = new(ReadBytesFromAssembly);

    /// <summary>The next cert, cached.</summary>
    private static readonly Lazy<byte[]?> _cachedNextBytes = new(() => ReadNamed("ellerel-codesign-next.cer"));
    /// <summary>
    /// Same read and DER check as ReadBytesFromAssembly, but for any resource suffix.
    /// </summary>
    private static byte[]? ReadNamed(string suffix)
    {
        var asm = typeof(EmbeddedCodeSigningCert).Assembly;
        var name = asm.GetManifestResourceNames().FirstOrDefault(
            n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (name == null) return null;
        using var s = asm.GetManifestResourceStream(name);
        if (s == null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        var bytes = ms.ToArray();
        if (bytes.Length == 0 || bytes[0] != 0x30) return null;
        return bytes;
    }
}
