using System.Runtime.Versioning;
using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Factory that selects the right OS-specific service implementation.
/// Windows is the primary supported platform; macOS has implementations for some
/// services; on other systems the devices come from the stand-ins in stubs/. Unsupported
/// combinations throw <see cref="PlatformNotSupportedException"/>.
/// </summary>
public static class PlatformServices
{
    /// <summary>
    /// True when running on Windows (the primary platform).
    /// </summary>
    [SupportedOSPlatformGuard("windows")]
    public static bool IsWindows => System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

    /// <summary>
    /// True when running on macOS.
    /// </summary>
    [SupportedOSPlatformGuard("macos")]
    public static bool IsMacOS => System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);

    /// <summary>
    /// Screen capture for Windows or macOS.
    /// </summary>
    public static IScreenCapture CreateScreenCapture(string tempDir)
    {
        // Windows is checked first, and each factory throws PlatformNotSupportedException on any
        // OS other than the ones it checks.
        if (IsWindows)
        {
            return new WindowsScreenshotService(tempDir);
        }
        if (IsMacOS)
        {
            return new MacScreenshotService(tempDir);
        }
        // Other systems such as Linux have no capture of their own: the stand-in in stubs/ writes
        // a blank frame per capture.
        return new BlankScreenCapture(tempDir);
    }

    /// <summary>
    /// Input monitoring for Windows or macOS.
    /// </summary>
    public static IInputMonitor CreateInputMonitor(DetectionSettings detection)
    {
        if (IsWindows)
        {
            return new WindowsInputMonitorService(detection);
        }
        if (IsMacOS)
        {
            return new MacInputMonitorService(detection);
        }
        // Other systems such as Linux: the stand-in in stubs/ replays recorded input, or yields none.
        return new ReplayInputMonitor(detection);
    }

    /// <summary>
    /// Process enumeration and details for Windows or macOS.
    /// </summary>
    public static IProcessScanner CreateProcessScanner()
    {
        if (IsWindows)
        {
            return new WindowsProcessScannerService();
        }
        // macOS and other systems such as Linux: this scanner calls only portable .NET APIs.
        return new MacProcessScannerService();
    }

    /// <summary>
    /// Peripheral config directory scanning.
    /// </summary>
    public static IPeripheralScanner CreatePeripheralScanner()
    {
        // On macOS this returns a separate scanner rather than PeripheralScannerService, whose
        // Windows paths would find nothing there.
        if (IsWindows)
        {
            return new WindowsPeripheralScannerService();
        }
        // macOS and other systems such as Linux: this scanner calls only portable .NET APIs.
        return new MacPeripheralScannerService();
    }

    /// <summary>
    /// Game-file integrity (cross-platform).
    /// </summary>
    public static IGameFileScanner CreateGameFileScanner() => new GameFileIntegrityService();

    /// <summary>
    /// Window-overlay detection (Windows-only).
    /// </summary>
    public static IOverlayDetector CreateOverlayDetector()
    {
        // On macOS this throws, so any caller that runs on both systems has to guard with
        // IsWindows or catch the exception.
        if (IsWindows)
        {
            return new OverlayDetectionService();
        }
        throw new PlatformNotSupportedException("Overlay detection is Windows-only.");
    }

    /// <summary>
    /// Hardware fingerprinting for Windows or macOS; other systems get the stand-in in stubs/.
    /// </summary>
    public static IHardwareFingerprinter CreateHardwareFingerprinter()
    {
        if (IsWindows)
        {
            return new HardwareFingerprintService();
        }
        if (IsMacOS)
        {
            return new MacHardwareFingerprintService();
        }
        return new MachineFileFingerprinter();
    }

    /// <summary>
    /// Network scanner — Windows-only.
    /// </summary>
    public static INetworkScanner CreateNetworkScanner()
    {
        // This is Windows-only; a caller on macOS gets PlatformNotSupportedException and must
        // treat the network scan as unavailable.
        if (IsWindows)
        {
            return new NetworkScannerService();
        }
        throw new PlatformNotSupportedException("Network scanning is Windows-only.");
    }

    /// <summary>
    /// Driver scanner — Windows-only.
    /// </summary>
    public static IDriverScanner CreateDriverScanner()
    {
        // This is Windows-only; callers on macOS must skip the driver scan or catch the exception.
        if (IsWindows)
        {
            return new DriverScannerService();
        }
        throw new PlatformNotSupportedException("Driver scanning is Windows-only.");
    }

    /// <summary>
    /// USB device scanner — Windows-only.
    /// </summary>
    public static IUsbDeviceScanner CreateUsbDeviceScanner()
    {
        // This is Windows-only; callers on macOS must skip the USB device scan or catch the
        // exception.
        if (IsWindows)
        {
            return new UsbDeviceScannerService();
        }
        throw new PlatformNotSupportedException("USB device scanning is Windows-only.");
    }

    /// <summary>
    /// System environment checker for Windows or macOS.
    /// </summary>
    public static ISystemEnvironmentChecker CreateSystemEnvironmentChecker()
    {
        if (IsWindows)
        {
            return new SystemEnvironmentService();
        }
        if (IsMacOS)
        {
            return new MacSystemEnvironmentService();
        }
        throw new PlatformNotSupportedException("System environment checks not implemented on this OS.");
    }
}
