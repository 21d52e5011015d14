using System.Management;
using System.Text.RegularExpressions;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Windows USB device scanning via WMI Win32_PnPEntity, Win32_PointingDevice and Win32_Keyboard.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class UsbDeviceScannerService : IUsbDeviceScanner
{
    // ── Suspicious VID lookup ──────────────────────────────────────────────────

    private static readonly Dictionary<ushort, string> SuspiciousVendors = new()
    {
        { 0x2341, "Arduino" },
        { 0x16C0, "Teensy / VUSB" },
        { 0x1B4F, "SparkFun" },
        { 0x239A, "Adafruit" },
        { 0x1A86, "QinHeng (CH340, common Arduino clone chip)" },
        { 0x10C4, "Silicon Labs (CP2102, common Arduino clone chip)" },
        { 0x0403, "FTDI (common in DIY USB devices)" }
    };

    // ──────────────────────────────────────────────────────────────────────────

    // Bus-reported device name, queried via GetDeviceProperties
    // (DEVPKEY_Device_BusReportedDeviceDesc). This is tracked separately from the
    // driver-supplied Win32_PnPEntity.Name. The query can fail on some devices or
    // driver stacks; those stay null.
    private static string? TryGetBusReportedName(ManagementBaseObject obj)
    {
        try
        {
            if (obj is not ManagementObject managementObject)
            {
                return null;
            }

            using var inParams = managementObject.GetMethodParameters("GetDeviceProperties");
            inParams["devicePropertyKeys"] = new[] { "DEVPKEY_Device_BusReportedDeviceDesc" };
            using var output = managementObject.InvokeMethod("GetDeviceProperties", inParams, null);

            var properties = output?["deviceProperties"] as ManagementBaseObject[];
            if (properties == null || properties.Length == 0)
            {
                return null;
            }

            using var property = properties[0];
            var value = property["Data"] as string;
            // Whitespace-only data is treated the same as a missing name, so callers only ever see
            // null or a trimmed value.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch
        {
            return null;
        }
    }

    // HID collection rows are the PnP rows whose device id starts with "HID".
    internal static bool IsHidNode(string deviceId)
        => deviceId.StartsWith("HID", StringComparison.OrdinalIgnoreCase);

    // Cap on the number of HID rows enumerated per scan.
    internal const int MaxHidRows = 512;

    // "REV_0102" → "0102": the device revision reported in the hardware ids.
    internal static string? ParseFirmwareRevision(string[]? hardwareIds)
    {
        // A null hardware-id array and null entries inside it are both skipped, so the result is
        // null rather than an exception.
        foreach (var id in hardwareIds ?? Array.Empty<string>())
        {
            if (id is null)
            {
                continue;
            }

            var match = FirmwareRev.Match(id);
            if (match.Success)
            {
                // Upper-cased so "rev_01a2" and "REV_01A2" report the same revision string,
                // "01A2".
                return match.Groups[1].Value.ToUpperInvariant();
            }
        }

        return null;
    }

    private static readonly Regex HidUsageId =
        new(@"\bHID_DEVICE_UP:([0-9A-Fa-f]{4})_U:([0-9A-Fa-f]{4})\b");
    private static readonly Regex FirmwareRev =
        new(@"[&\\]REV_([0-9A-Fa-f]{4})\b");

    // The HID usage tuple (UsagePage/Usage) of one HID collection member —
    // e.g. UsagePage=0001/Usage=0002 (generic desktop mouse) vs a vendor-defined
    // page such as FF00 on the SAME physical device.
    internal static (string UsagePage, string Usage)? ParseHidUsage(string[]? hardwareIds)
    {
        // Only the first hardware id carrying a usage tuple counts; later ids are not checked.
        foreach (var id in hardwareIds ?? Array.Empty<string>())
        {
            if (id is null)
            {
                continue;
            }

            var match = HidUsageId.Match(id);
            if (match.Success)
            {
                return (match.Groups[1].Value.ToUpperInvariant(),
                        match.Groups[2].Value.ToUpperInvariant());
            }
        }

        return null;
    }

    // "Service" can come back empty or whitespace-only rather than null; normalize that to null.
    internal static string? NormalizeService(string? service)
        => string.IsNullOrWhiteSpace(service) ? null : service.Trim();

    public UsbDeviceScanResult Scan()
    {
        // ScanTime is stamped before any WMI call, so it records when the scan started even if the
        // query later fails.
        var result = new UsbDeviceScanResult { ScanTime = DateTime.UtcNow };

        try
        {
            // One query returns both the USB device rows and the HID collection rows; the loop
            // below splits them by DeviceID prefix.
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID, Name, Manufacturer, Service, HardwareID FROM Win32_PnPEntity " +
                "WHERE DeviceID LIKE 'USB%' OR DeviceID LIKE 'HID%'");

            using var collection = searcher.Get();

            // Initialized here so a list is only present once this device class was actually queried.
            result.HidCollections = new List<HidCollection>();
            // Ordinal comparison is enough because every key is built from upper-case hex strings.
            var seenHid = new HashSet<string>(StringComparer.Ordinal);
            var pnpRowCount = 0;
            var hidEnumerated = 0;
            foreach (var mgmtObj in collection)
            {
                try
                {
                    // Counted before any filtering, so ghost rows and capped HID rows still add to
                    // PnpRowsScanned.
                    pnpRowCount++;
                    var deviceId = mgmtObj["DeviceID"]?.ToString() ?? "";
                    var name = mgmtObj["Name"]?.ToString() ?? "";
                    var manufacturer = mgmtObj["Manufacturer"]?.ToString() ?? "";
                    var hardwareIds = mgmtObj["HardwareID"] as string[];

                    ushort vid = 0, pid = 0;

                    var vidMatch = Regex.Match(deviceId, @"VID_([0-9A-Fa-f]{4})");
                    var pidMatch = Regex.Match(deviceId, @"PID_([0-9A-Fa-f]{4})");

                    // Convert cannot overflow here because the regex admits at most four hex
                    // digits, i.e. at most 0xFFFF.
                    if (vidMatch.Success) vid = Convert.ToUInt16(vidMatch.Groups[1].Value, 16);
                    if (pidMatch.Success) pid = Convert.ToUInt16(pidMatch.Groups[1].Value, 16);

                    // VID 0000 = malformed ghost entry
                    if (vid == 0) continue;

                    if (IsHidNode(deviceId))
                    {
                        // Rows past the cap are skipped but the loop keeps going, so USB rows that
                        // come later are still collected.
                        if (hidEnumerated >= MaxHidRows)
                        {
                            result.HidScanTruncated = true;
                            continue;
                        }

                        // The cap counts HID rows seen, including ones later dropped for having no
                        // usage or being duplicates.
                        hidEnumerated++;
                        // One HID collection = one distinct usage tuple per VID/PID.
                        var usage = ParseHidUsage(hardwareIds);
                        // A HID row whose hardware ids carry no usage tuple adds no collection.
                        if (usage is not (var usagePage, var usageId))
                        {
                            continue;
                        }

                        // The key combines VID, PID and usage, e.g. "046D:C077/0001:0002", so a
                        // repeated collection of the same device is added only once.
                        if (!seenHid.Add($"{vid:X4}:{pid:X4}/{usagePage}:{usageId}"))
                        {
                            continue;
                        }

                        result.HidCollections.Add(new HidCollection
                        {
                            VendorId = vid,
                            ProductId = pid,
                            UsagePage = usagePage,
                            Usage = usageId,
                            FirmwareRevision = ParseFirmwareRevision(hardwareIds),
                        });
                        continue;
                    }

                    var device = new UsbDevice
                    {
                        VendorId = vid,
                        ProductId = pid,
                        ProductName = name,
                        Manufacturer = manufacturer,
                        DevicePath = deviceId,
                        // The bus-reported device name, queried on the USB row only.
                        BusReportedName = TryGetBusReportedName(mgmtObj),
                        FirmwareRevision = ParseFirmwareRevision(hardwareIds),
                        // Installed driver service name, whitespace-only normalized to null.
                        Service = NormalizeService(mgmtObj["Service"]?.ToString()),
                    };

                    // Vendor is matched on VID alone; any PID from a listed vendor marks the
                    // device.
                    if (SuspiciousVendors.TryGetValue(vid, out var vendorName))
                    {
                        device.IsSuspicious = true;
                        result.SuspiciousDevices.Add($"{vendorName}: {name} (VID={vid:X4} PID={pid:X4})");
                    }

                    result.Devices.Add(device);
                }
                finally
                {
                    // Dispose this row's WMI object.
                    mgmtObj.Dispose();
                }
            }
            // Set only once the whole enumeration completed: a mid-enumeration throw
            // leaves PnpRowsScanned unset, so "queried, returned nothing" (0) stays
            // distinguishable from a failed query.
            result.PnpRowsScanned = pnpRowCount;

            // Scan for pointing devices (mice)
            try
            {
                using var mouseSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PointingDevice");
                using var mouseCollection = mouseSearcher.Get();

                // Initialized here so a list is only present once this device class was actually queried.
                result.MouseVidPids = new List<string>();
                foreach (var mgmtObj in mouseCollection)
                {
                    try
                    {
                        // Every pointing device is counted, including ones without VID/PID, so
                        // MouseCount can be larger than the list.
                        result.MouseCount++;
                        var deviceId = mgmtObj["DeviceID"]?.ToString() ?? "";
                        var vidMatch = Regex.Match(deviceId, @"VID_([0-9A-Fa-f]{4})");
                        var pidMatch = Regex.Match(deviceId, @"PID_([0-9A-Fa-f]{4})");

                        if (vidMatch.Success && pidMatch.Success)
                        {
                            // Upper-cased so entries always read like "046D:C077", whatever case
                            // WMI returned.
                            result.MouseVidPids.Add($"{vidMatch.Groups[1].Value}:{pidMatch.Groups[1].Value}".ToUpperInvariant());
                        }
                    }
                    finally
                    {
                        mgmtObj.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // A WMI failure here must not look identical to "queried, found nothing":
                // leave this list null and record the failure reason on the scan result.
                result.MouseVidPids = null;
                // The type name is kept alongside the message so different failure kinds stay
                // distinguishable in the report.
                result.MouseScanError = ex.GetType().Name + ": " + ex.Message;
            }

            // Keyboards: only rows whose DeviceID carries VID_/PID_ are captured.
            try
            {
                using var keyboardSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Keyboard");
                using var keyboardCollection = keyboardSearcher.Get();

                // Initialized here so a list is only present once this device class was actually
                // queried — same pattern as the mouse scan above.
                result.KeyboardVidPids = new List<string>();
                foreach (var mgmtObj in keyboardCollection)
                {
                    try
                    {
                        // Counted before the VID/PID check, so KeyboardCount can be larger than
                        // KeyboardVidPids.
                        result.KeyboardCount++;
                        var deviceId = mgmtObj["DeviceID"]?.ToString() ?? "";
                        var vidMatch = Regex.Match(deviceId, @"VID_([0-9A-Fa-f]{4})");
                        var pidMatch = Regex.Match(deviceId, @"PID_([0-9A-Fa-f]{4})");

                        // Rows without a VID/PID pair are simply not added.
                        if (vidMatch.Success && pidMatch.Success)
                        {
                            result.KeyboardVidPids.Add($"{vidMatch.Groups[1].Value}:{pidMatch.Groups[1].Value}".ToUpperInvariant());
                        }
                    }
                    finally
                    {
                        mgmtObj.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Same reasoning as the mouse scan above: leave this list null and record
                // the failure reason on the scan result.
                result.KeyboardVidPids = null;
                result.KeyboardScanError = ex.GetType().Name + ": " + ex.Message;
            }
        }
        catch (Exception ex)
        {
            // The main USB/HID scan itself failed.
            result.ScanStatus = "exception";
            result.ScanError = ex.GetType().Name + ": " + ex.Message;
        }

        return result;
    }
}
