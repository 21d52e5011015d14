/*
 * Carries one device scan's result: the device list with per-device identity, firmware, service
 * and suspicion flag, mouse and keyboard counts, suspicious entries, and HID collections with
 * usage page and usage. The status defaults to "success", and separate optional errors exist for
 * the whole scan, the mouse part and the keyboard part. The ID lists, collections and
 * PnpRowsScanned may stay null, unlike Devices and SuspiciousDevices, which start empty.
 */
namespace ZalvaDex.Core.Models;

public class UsbDeviceScanResult
{
    public List<UsbDevice> Devices { get; set; } = new();
    public DateTime ScanTime { get; set; }
    public int MouseCount { get; set; }
    public int KeyboardCount { get; set; }
    public List<string> SuspiciousDevices { get; set; } = new();
    public string ScanStatus { get; set; } = "success";
    public string? ScanError { get; set; }
    public string? MouseScanError { get; set; }
    public string? KeyboardScanError { get; set; }
    public List<string>? KeyboardVidPids { get; set; }
    public List<string>? MouseVidPids { get; set; }
    public List<HidCollection>? HidCollections { get; set; }
    public bool HidScanTruncated { get; set; }
    public int? PnpRowsScanned { get; set; }
}

public class HidCollection
{
    public ushort VendorId { get; set; }
    public ushort ProductId { get; set; }
    public string UsagePage { get; set; } = "";
    public string Usage { get; set; } = "";
    public string? FirmwareRevision { get; set; }
}

public class UsbDevice
{
    public ushort VendorId { get; set; }
    public ushort ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string DevicePath { get; set; } = "";
    public string? BusReportedName { get; set; }
    public string? FirmwareRevision { get; set; }
    public string? Service { get; set; }
    public bool IsSuspicious { get; set; }
}
