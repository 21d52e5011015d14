/*
 * Collects hardware identifiers on Windows from WMI, network adapters, the registry and the volume
 * API, and turns them into a fingerprint record. Each collector returns a value and reports a
 * status of "ok", "absent", "denied" or "error", plus an optional detail, through out parameters;
 * collectors catch their own exceptions and fall back to an empty string or list. Note files each
 * status under a component key and keeps denied or error entries as readable problems. Collect
 * then builds a composite and a narrow SHA-256 hash, derives the overall scan status, and calls
 * HashComponentsInPlace last.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

[SupportedOSPlatform("windows")]
public class HardwareFingerprintService : IHardwareFingerprinter
{
    /// <summary>
    /// Win32 error 5; GetVolumeSerial reports this code as "denied" and every other failure code as
    /// "error".
    /// </summary>
    private const int ERROR_ACCESS_DENIED = 5;

    public HardwareFingerprint Collect()
    {
        var fp = new HardwareFingerprint();
        var statuses = new Dictionary<string, string>();
        // Holds only the denied or error entries, later joined with "; " into ScanError.
        var problems = new List<string>();

        // WMI queries
        fp.CpuId = GetWmiValue("Win32_Processor", "ProcessorId", out var cpuStatus, out var cpuDetail);
        Note(statuses, problems, "cpu_id", cpuStatus, cpuDetail);

        fp.MotherboardSerial = GetWmiValue("Win32_BaseBoard", "SerialNumber", out var mbStatus, out var mbDetail);
        Note(statuses, problems, "motherboard_serial", mbStatus, mbDetail);

        fp.DiskSerial = GetWmiValue("Win32_DiskDrive", "SerialNumber", out var diskStatus, out var diskDetail);
        Note(statuses, problems, "disk_serial", diskStatus, diskDetail);

        // Network adapter
        fp.MacAddresses = GetPhysicalMacAddresses(out var macStatus, out var macDetail);
        Note(statuses, problems, "mac_addresses", macStatus, macDetail);

        // Windows MachineGuid from registry
        fp.MachineGuid = GetMachineGuid(out var guidStatus, out var guidDetail);
        Note(statuses, problems, "machine_guid", guidStatus, guidDetail);

        // Volume serial number (OS volume)
        fp.VolumeSerial = GetVolumeSerial(out var volStatus, out var volDetail);
        Note(statuses, problems, "volume_serial", volStatus, volDetail);

        // Composite HWID: SHA256 of all components.
        var raw = $"{fp.CpuId}|{fp.MotherboardSerial}|{fp.DiskSerial}|{fp.MachineGuid}";
        // A failed read leaves a component as an empty string, so a hash is still produced: a CPU
        // ID of "ABC" with the other three empty hashes the text "ABC|||". MAC addresses and the
        // volume serial are not part of either hash.
        fp.CompositeHwid = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));

        // Narrow HWID: SHA256 of the CPU, motherboard and disk components, deliberately WITHOUT MachineGuid,
        // which changes on reinstall. Computed only when every component is usable.
        if (IsUsableComponent(fp.CpuId) && IsUsableComponent(fp.MotherboardSerial) && IsUsableComponent(fp.DiskSerial))
        {
            // The component order here differs from the composite one, and reordering would change
            // every narrow hash produced.
            var rawNarrow = $"{fp.MotherboardSerial}|{fp.CpuId}|{fp.DiskSerial}";
            fp.NarrowHwid = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(rawNarrow)));
            fp.NarrowHwidComputable = true;
        }

        fp.ComponentStatus = statuses;
        fp.ScanStatus = DeriveScanStatus(statuses);
        if (problems.Count > 0)
            fp.ScanError = string.Join("; ", problems);

        // Runs after both hashes, so they are computed from the component values exactly as
        // collected.
        fp.HashComponentsInPlace();

        return fp;
    }

    private static void Note(Dictionary<string, string> statuses, List<string> problems,
        string component, string status, string? detail)
    {
        // "absent" is recorded but not treated as a problem; a denied read adds something like
        // "disk_serial: denied (UnauthorizedAccessException: ...)".
        statuses[component] = status;
        if (status is "denied" or "error")
            problems.Add(component + ": " + status + (detail != null ? " (" + detail + ")" : ""));
    }

    internal static string DeriveScanStatus(IReadOnlyDictionary<string, string> componentStatus)
    {
        // Denied takes precedence over error, so {cpu_id: error, mac_addresses: denied} gives
        // "partial_denied"; components that are only absent still yield "success".
        if (componentStatus.Values.Contains("denied"))
            return "partial_denied";
        if (componentStatus.Values.Contains("error"))
            return "partial_error";
        return "success";
    }

    internal static string Describe(Exception ex) => ex.GetType().Name + ": " + ex.Message;

    /// <summary>
    /// Rule for the narrow hardware ID: every component must be non-null, non-empty, not a
    /// manufacturer placeholder, and made of more than one distinct character.
    /// </summary>
    internal static bool IsUsableComponent(string? value)
    {
        // Trimming happens before both checks, so " 0 " matches the placeholder "0".
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return false;
        if (PlaceholderComponents.Contains(trimmed))
            return false;
        // Rejects a single repeated character: "FFFFFFFF" fails, while "AB" passes.
        return trimmed.Distinct().Count() > 1;
    }

    /// <summary>
    /// Matched ignoring case, against the value after trimming.
    /// </summary>
    private static readonly HashSet<string> PlaceholderComponents = new(StringComparer.OrdinalIgnoreCase)
    {
        "Default string", "To be filled by O.E.M.", "To Be Filled By O.E.M.", "System Serial Number",
        "Serial Number", "None", "N/A", "NA", "0", "00000000", "Not Applicable", "Not Specified",
        "Unknown", "Default", "INVALID", "Filled By OEM",
    };

    private static string GetWmiValue(string wmiClass, string property, out string status, out string? detail)
    {
        try
        {
            // Selects just the one property across every instance of the class; the first instance
            // with a non-empty trimmed value wins, e.g. the first disk that reports a serial.
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            using var results = searcher.Get();
            foreach (ManagementBaseObject obj in results)
            {
                // Each object is disposed as it is visited, including the one whose value is
                // returned early.
                using (obj)
                {
                    var value = obj[property]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(value))
                    {
                        status = "ok";
                        detail = null;
                        return value;
                    }
                }
            }
            // Reached when there were no instances, or every instance had a null or blank value.
            status = "absent";
            detail = null;
        }
        catch (ManagementException mex) when (mex.ErrorCode == ManagementStatus.AccessDenied)
        {
            status = "denied";
            detail = Describe(mex);
        }
        catch (System.UnauthorizedAccessException uae)
        {
            status = "denied";
            detail = Describe(uae);
        }
        catch (System.Security.SecurityException sex)
        {
            status = "denied";
            detail = Describe(sex);
        }
        catch (Exception ex)
        {
            status = "error";
            detail = Describe(ex);
        }
        // Every failure path returns an empty string rather than null.
        return "";
    }

    private static List<string> GetPhysicalMacAddresses(out string status, out string? detail)
    {
        var macs = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Skips loopback and tunnel adapters and any whose description contains "Virtual",
                // "VPN" or "Hyper-V", ignoring case; the filter relies on the description text,
                // not on hardware details.
                if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                    !nic.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) &&
                    !nic.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase) &&
                    !nic.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase))
                {
                    var mac = nic.GetPhysicalAddress().ToString();
                    // PhysicalAddress.ToString gives hex digits with no separators; empty and
                    // all-zero addresses are dropped, and repeats are kept once in first-seen
                    // order.
                    if (!string.IsNullOrEmpty(mac) && mac != "000000000000" && !macs.Contains(mac))
                        macs.Add(mac);
                }
            }
        }
        catch (Exception ex)
        {
            status = "error";
            detail = Describe(ex);
            // Addresses found before the exception are still returned alongside the "error"
            // status.
            return macs;
        }
        status = macs.Count > 0 ? "ok" : "absent";
        detail = null;
        return macs;
    }

    private static string GetMachineGuid(out string status, out string? detail)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key yields null here and is reported as "absent", not as an error.
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (string.IsNullOrEmpty(value))
            {
                status = "absent";
                detail = null;
                return "";
            }
            status = "ok";
            detail = null;
            return value;
        }
        catch (System.Security.SecurityException sex)
        {
            status = "denied";
            detail = Describe(sex);
        }
        catch (UnauthorizedAccessException uae)
        {
            status = "denied";
            detail = Describe(uae);
        }
        catch (Exception ex)
        {
            status = "error";
            detail = Describe(ex);
        }
        return "";
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string? lpRootPathName,
        StringBuilder? lpVolumeNameBuffer, uint nVolumeNameSize,
        out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength,
        out uint lpFileSystemFlags, StringBuilder? lpFileSystemNameBuffer,
        uint nFileSystemNameSize);

    private static string GetVolumeSerial(out string status, out string? detail)
    {
        try
        {
            // Asks only for the serial of the C:\ root, passing no name buffers; the serial is
            // formatted as eight uppercase hex digits, so 0x1A2B3C becomes "001A2B3C".
            if (GetVolumeInformationW(@"C:\", null, 0, out uint serial, out _, out _, null, 0))
            {
                status = "ok";
                detail = null;
                return serial.ToString("X8");
            }
            // SetLastError = true on the import keeps the failing call's error code available
            // here.
            int win32 = Marshal.GetLastWin32Error();
            status = win32 == ERROR_ACCESS_DENIED ? "denied" : "error";
            detail = $"GetVolumeInformationW failed, Win32 error {win32}";
        }
        catch (Exception ex)
        {
            status = "error";
            detail = Describe(ex);
        }
        return "";
    }
}
