using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Interop;

namespace ZalvaDex.Desktop.Services;

// Desktop implementation of IDriverScanner: enumerates loaded kernel drivers,
// hashes and verifies the signature of every driver file, and flags known
// vulnerable drivers and known-bad driver hashes.
//
//  - Enumeration uses psapi EnumDeviceDrivers: a size query first, then a
//    second call with an exact-size buffer.
//  - Kernel paths (\??\ and \SystemRoot\) are resolved to filesystem paths
//    before any file access.
//  - Only drivers whose file exists can count as UNSIGNED.
//  - When enumeration fails or yields no drivers, Win32_SystemDriver is
//    queried through WMI as a fallback and the cause is recorded in
//    ScanStatus / ScanError.
//  - Elevation is captured once per scan into Elevated.
[SupportedOSPlatform("windows")]
public class DriverScannerService : IDriverScanner
{
    // psapi.dll P/Invoke.
    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EnumDeviceDrivers(
        [Out] nint[] lpImageBase,
        uint cb,
        out uint lpcbNeeded);

    [DllImport("psapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetDeviceDriverBaseNameW(
        nint ImageBase,
        System.Text.StringBuilder lpBaseName,
        uint nSize);

    [DllImport("psapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetDeviceDriverFileNameW(
        nint ImageBase,
        System.Text.StringBuilder lpFilename,
        uint nSize);

    public DriverScanResult Scan()
    {
        // Elevation is read before enumeration so every exit path, including the WMI fallback,
        // reports the same value.
        var result = new DriverScanResult { ScanTime = DateTime.UtcNow, Elevated = IsProcessElevated() };

        try
        {
            // Two-call sizing — probe call sizes only, exact-count second call.
            if (!EnumDeviceDrivers(Array.Empty<nint>(), 0, out var bytesNeeded))
            {
                result.ScanStatus = "enum_failed";
                // LastWin32Error must be read right after the P/Invoke, before any other call can
                // overwrite it.
                result.ScanError = $"EnumDeviceDrivers (size query) returned false; LastError={Marshal.GetLastWin32Error()}";
                // enum_failed with no drivers collected always takes the WMI fallback.
                return FinishWithFallbackIfBlind(result);
            }

            // bytesNeeded is in bytes, one pointer per driver: for example, 1600 bytes on a 64-bit
            // process gives 200 base addresses.
            var count = (int)(bytesNeeded / (uint)IntPtr.Size);
            var drivers = new nint[count];
            // The buffer size passed is exactly the probed size, so a driver loaded between the
            // two calls is not listed in this scan.
            if (!EnumDeviceDrivers(drivers, (uint)(count * IntPtr.Size), out _))
            {
                result.ScanStatus = "enum_failed";
                result.ScanError = $"EnumDeviceDrivers (full enum) returned false; LastError={Marshal.GetLastWin32Error()}";
                return FinishWithFallbackIfBlind(result);
            }

            var nameBuf = new System.Text.StringBuilder(1024);
            var pathBuf = new System.Text.StringBuilder(1024);

            foreach (var baseAddress in drivers)
            {
                // A zero base address has no module to query, so it is skipped rather than
                // producing an empty entry.
                if (baseAddress == IntPtr.Zero)
                    continue;

                // The buffers are reused across drivers, so they are cleared so that a failed name
                // query cannot carry over the previous driver's name.
                nameBuf.Clear();
                pathBuf.Clear();

                GetDeviceDriverBaseNameW(baseAddress, nameBuf, 1024);
                GetDeviceDriverFileNameW(baseAddress, pathBuf, 1024);

                var name = nameBuf.ToString();
                var rawPath = pathBuf.ToString();

                // A driver whose base name cannot be read is left out of LoadedDrivers entirely,
                // even if its path resolved.
                if (string.IsNullOrEmpty(name))
                    continue;

                // Resolve \??\ and \SystemRoot\ kernel device paths to a
                // real filesystem path BEFORE any I/O.
                var driverPath = ResolveDriverPath(rawPath);

                var info = new DriverInfo { Name = name, Path = driverPath };

                // Hash and signature check for EVERY driver whose file exists,
                // independent of the vulnerable list.
                if (File.Exists(driverPath))
                {
                    // A hashing failure stores the ACCESS_DENIED marker in place of a hash and
                    // does not stop the signature check or the rest of the scan.
                    try
                    {
                        // Streaming hash — avoids loading the entire file into memory.
                        using var fs = File.OpenRead(driverPath);
                        info.Sha256 = Convert.ToHexStringLower(SHA256.HashData(fs));
                    }
                    catch
                    {
                        info.Sha256 = "ACCESS_DENIED";
                    }

                    info.SignatureState = SignatureVerifier.VerifySignature(driverPath);
                    info.IsSigned = info.SignatureState == Core.Models.SignatureState.Signed;
                }

                // A name hit on the vulnerable list takes precedence, so the same driver is never
                // added twice to SuspiciousDrivers.
                if (VulnerableDrivers.Contains(name))
                {
                    result.SuspiciousDrivers.Add(name);
                }
                else if (Core.Services.CheatSignatureDatabase.IsKnownBadDriverHash(info.Sha256))
                {
                    result.SuspiciousDrivers.Add($"{name} (hash match)");
                }

                // A missing file is not counted as outside the driver store, because no location
                // can be checked.
                info.OutsideSystemDriverStore = File.Exists(driverPath) && !IsInSystemDriverStore(driverPath);

                // Collect every driver whose verdict is UNSIGNED; drivers
                // without a resolved, existing path are not counted.
                if (info.SignatureState == Core.Models.SignatureState.Unsigned
                    && !string.IsNullOrEmpty(info.Path)
                    && File.Exists(driverPath))
                {
                    result.UnsignedDrivers.Add(name);
                }
                else if (info.SignatureState == Core.Models.SignatureState.SigningError
                         && !string.IsNullOrEmpty(info.Path))
                {
                    // Signing errors are counted rather than listed, so they do not inflate
                    // UnsignedDrivers.
                    result.SignatureCheckFailures++;
                }

                result.LoadedDrivers.Add(info);
            }
        }
        catch (Exception ex)
        {
            // The exception status is not blind in FinishWithFallbackIfBlind, so a mid-loop
            // exception keeps the drivers gathered so far and skips the WMI fallback.
            result.ScanStatus = "exception";
            result.ScanError = $"{ex.GetType().Name}: {ex.Message}";
        }

        // An enumeration that yielded zero drivers goes through the same
        // blind-scan fallback as enum_failed.
        return FinishWithFallbackIfBlind(result);
    }

    // When the kernel enumeration is blind, try Win32_SystemDriver WMI
    // enumeration and stamp the real cause into ScanError / a distinct
    // ScanStatus.
    private DriverScanResult FinishWithFallbackIfBlind(DriverScanResult result)
    {
        // Only success and enum_failed with zero drivers count as blind; exception results are
        // returned as they are.
        var blind = result.LoadedDrivers.Count == 0
                    && result.ScanStatus is "success" or "enum_failed";
        if (!blind)
            return result;

        // The fallback adds to the same result, so LoadedDrivers is non-empty after it whenever
        // wmiCount is above zero.
        var wmiCount = TryWmiDriverFallback(result);
        if (wmiCount > 0)
        {
            result.ScanStatus = "wmi_fallback";
            // The earlier ScanError is kept inside the new message so the original cause stays
            // visible.
            result.ScanError = $"EnumDeviceDrivers blind ({result.ScanError ?? "0 drivers"}); recovered {wmiCount} loaded drivers via Win32_SystemDriver";
        }
        else if (result.ScanStatus == "success")
        {
            // enum_failed with an empty fallback keeps its own status and error text.
            result.ScanStatus = "enum_empty";
            result.ScanError = "EnumDeviceDrivers succeeded but yielded zero drivers — scan had no coverage (WMI fallback also empty)";
        }

        return result;
    }

    private int TryWmiDriverFallback(DriverScanResult result)
    {
        var found = 0;
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, PathName, State FROM Win32_SystemDriver WHERE State = 'Running'");
            using var drivers = searcher.Get();
            foreach (var mo in drivers)
            {
                try
                {
                    // PathName may be null, so it is mapped to an empty string and that entry is
                    // skipped.
                    var pathName = mo["PathName"]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(pathName))
                        continue;

                    var driverPath = ResolveDriverPath(pathName);
                    // The name comes from the file name in the path, so it lines up with the base
                    // names used in the VulnerableDrivers lookup.
                    var name = Path.GetFileName(driverPath);
                    if (string.IsNullOrEmpty(name))
                        continue;

                    var info = new DriverInfo { Name = name, Path = driverPath };

                    if (File.Exists(driverPath))
                    {
                        try
                        {
                            using var fs = File.OpenRead(driverPath);
                            info.Sha256 = Convert.ToHexStringLower(SHA256.HashData(fs));
                        }
                        catch
                        {
                            info.Sha256 = "ACCESS_DENIED";
                        }

                        info.SignatureState = SignatureVerifier.VerifySignature(driverPath);
                        info.IsSigned = info.SignatureState == Core.Models.SignatureState.Signed;
                        info.OutsideSystemDriverStore = !IsInSystemDriverStore(driverPath);
                    }

                    if (VulnerableDrivers.Contains(name))
                    {
                        result.SuspiciousDrivers.Add(name);
                    }
                    else if (Core.Services.CheatSignatureDatabase.IsKnownBadDriverHash(info.Sha256))
                    {
                        result.SuspiciousDrivers.Add($"{name} (hash match)");
                    }

                    if (info.SignatureState == Core.Models.SignatureState.Unsigned
                        && !string.IsNullOrEmpty(info.Path)
                        && File.Exists(driverPath))
                    {
                        result.UnsignedDrivers.Add(name);
                    }

                    result.LoadedDrivers.Add(info);
                    found++;
                }
                finally
                {
                    // Each ManagementObject is disposed even when the entry is skipped by a
                    // continue.
                    mo.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            // Never mask the original enumeration failure.
            result.ScanError = $"{result.ScanError} | wmi fallback failed: {ex.GetType().Name}: {ex.Message}";
        }

        return found;
    }

    // Captured once per scan. Never throws: a failed token query reads as
    // non-elevated.
    private static bool IsProcessElevated()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // A failed token query reads as non-elevated instead of failing the scan.
            return false;
        }
    }

    // Resolve kernel paths (\SystemRoot\ and \??\) to filesystem paths before
    // any file I/O; other paths are returned unchanged.
    private static string ResolveDriverPath(string driverPath)
    {
        if (string.IsNullOrEmpty(driverPath))
            return "";

        if (driverPath.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
        {
            // \SystemRoot\ maps onto the Windows folder, for example
            // \SystemRoot\System32\drivers\x.sys becomes C:\Windows\System32\drivers\x.sys.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                driverPath.Substring(@"\SystemRoot\".Length));
        }

        // \??\ prefixes a DOS path, so stripping it leaves a usable path such as C:\...; this
        // comparison is case-sensitive.
        if (driverPath.StartsWith(@"\??\"))
            return driverPath.Substring(@"\??\".Length);

        return driverPath;
    }

    // Check if driver file has a valid Authenticode signature.
    // Delegates to shared SignatureVerifier.
    private static bool HasAuthenticodeSignature(string filePath)
    {
        return SignatureVerifier.IsAuthenticodeSigned(filePath);
    }

    // Check if driver path is inside the system driver directories
    // (System32\drivers or System32\DriverStore).
    private static bool IsInSystemDriverStore(string fullPath)
    {
        try
        {
            // The path is normalized first so that relative segments cannot pass the prefix
            // comparison.
            var normalizedPath = Path.GetFullPath(fullPath);
            var systemDrivers = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "drivers");
            // %WINDIR%\System32\DriverStore
            var winDriverStore = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32", "DriverStore");
            return normalizedPath.StartsWith(systemDrivers, StringComparison.OrdinalIgnoreCase)
                || normalizedPath.StartsWith(winDriverStore, StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; } // Can't determine — assume OK
    }

    /// <summary>
    /// The comparison ignores case because driver base names are returned in mixed case.
    /// </summary>
    private static readonly HashSet<string> VulnerableDrivers = new(StringComparer.OrdinalIgnoreCase)
    {
        // Commonly exploited vulnerable drivers
        "capcom.sys",
        "cpuz141.sys",
        "cpuz153.sys",
        "asio.sys",
        "aswarpot.sys",
        "dbutil_2_3.sys",
        "gdrv.sys",
        "iqvw64e.sys",
        "msio64.sys",
        "winio.sys",
        "winio64.sys",
        "phymemx64.sys",
        "superbmc.sys",
        "rtkio64.sys",
        "rtkiow8x64.sys",
        "bsmi.sys",
        "bsflash64.sys",
    };
}
