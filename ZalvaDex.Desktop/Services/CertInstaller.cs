using System.Security.Cryptography.X509Certificates;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Installs the embedded ELLEREL code-signing certificate into the user's Trusted
/// Publishers store via X509Store (no UI prompt). Windows only; no-ops elsewhere.
/// User-scope so no elevation is required.
/// </summary>
public static class CertInstaller
{
    public enum InstallStatus
    {
        /// <summary>Certificate installed.</summary>
        Installed,
        /// <summary>Certificate already present in the store.</summary>
        AlreadyInstalled,
        /// <summary>No certificate embedded in this build.</summary>
        NoCertEmbedded,
        /// <summary>Not applicable on non-Windows platforms.</summary>
        NotApplicable,
        /// <summary>Install failed (exception or security policy).</summary>
        Failed
    }

    /// <summary>
    /// Installs the embedded ELLEREL signing certificate into the Windows
    /// "Trusted Publishers" user store. On non-Windows platforms this is
    /// a no-op and returns <see cref="InstallStatus.NotApplicable"/>.
    /// </summary>
    public static InstallStatus Install()
    {
        // The check happens here so the Windows-only method is reached only on Windows, which the
        // platform analyzer requires.
        if (!OperatingSystem.IsWindows())
            return InstallStatus.NotApplicable;

        return InstallWindows();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static InstallStatus InstallWindows()
    {
        // A null result means this build carries no certificate; that is reported as its own
        // status rather than as a failure.
        var cert = ZalvaDex.Core.Services.EmbeddedCodeSigningCert.TryLoad();
        if (cert is null)
            return InstallStatus.NoCertEmbedded;

        try
        {
            using var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);

            // Already installed?
            var existing = store.Certificates.Find(
                X509FindType.FindByThumbprint, cert.Thumbprint, validOnly: false);
            if (existing.Count > 0)
                return InstallStatus.AlreadyInstalled;

            store.Add(cert);
            return InstallStatus.Installed;
        }
        catch
        {
            return InstallStatus.Failed;
        }
        finally
        {
            // The loaded certificate is disposed on every path, including the early
            // AlreadyInstalled return and failures.
            cert.Dispose();
        }
    }
}
