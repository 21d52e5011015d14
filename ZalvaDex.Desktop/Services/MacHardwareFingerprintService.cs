/*
 * Collects a macOS hardware fingerprint from three sources: the CPU brand string via sysctl, the
 * platform UUID via ioreg, and the MAC addresses of adapters that look physical. MacShell runs
 * each tool with a timeout and returns its trimmed stdout. On a timeout or any exception it
 * returns an empty string, so missing data becomes an empty field rather than an error. The
 * composite hash covers only the CPU and the UUID, with empty serial slots between them.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// macOS hardware fingerprinter using sysctl and ioreg.
/// </summary>
public class MacHardwareFingerprintService : IHardwareFingerprinter
{
    public HardwareFingerprint Collect()
    {
        var fingerprint = new HardwareFingerprint();

        fingerprint.CpuId = MacShell.Sysctl("machdep.cpu.brand_string");
        fingerprint.MotherboardSerial = "";
        fingerprint.DiskSerial = "";
        fingerprint.MachineGuid = MacShell.IoregProperty("IOPlatformExpertDevice", "IOPlatformUUID");
        fingerprint.VolumeSerial = "";
        fingerprint.MacAddresses = GetPhysicalMacAddresses();

        // MAC addresses and VolumeSerial are left out, so adapter changes do not alter
        // CompositeHwid; with CPU "X" and UUID "Y" the hashed text is "X|||Y".
        var composite = $"{fingerprint.CpuId}|{fingerprint.MotherboardSerial}|{fingerprint.DiskSerial}|{fingerprint.MachineGuid}";
        fingerprint.CompositeHwid = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(composite)));

        // Runs after CompositeHwid is computed, so the composite is built from the field values
        // exactly as collected above.
        fingerprint.HashComponentsInPlace();
        return fingerprint;
    }

    internal static List<string> GetPhysicalMacAddresses()
    {
        var macs = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;
                var name = nic.Name.ToLowerInvariant();
                if (name.StartsWith("utun") || name.StartsWith("vmenet") || name.StartsWith("bridge") ||
                    nic.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                    continue;
                var mac = nic.GetPhysicalAddress().ToString();
                // Empty and all-zero addresses are dropped, and the Contains check keeps only the
                // first of any duplicates, so the list holds each address once, in enumeration
                // order.
                if (!string.IsNullOrEmpty(mac) && mac != "000000000000" && !macs.Contains(mac))
                    macs.Add(mac);
            }
        }
        catch { }
        return macs;
    }
}

internal static class MacShell
{
    public static string Run(string fileName, string arguments, int timeoutMs = 3000)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });

            if (process == null)
            {
                return string.Empty;
            }

            // Read pipes while the child runs: sequential read-then-wait
            // deadlocks if the child fills an undrained stderr pipe.
            var stdout = process.StandardOutput.ReadToEndAsync();
            // Reading t.Exception marks a faulted stderr read as observed, so it is not reported
            // as an unobserved task exception; the stderr text itself is discarded.
            _ = process.StandardError.ReadToEndAsync()
                .ContinueWith(t => { _ = t.Exception; }, TaskScheduler.Default);

            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(); } catch { }
                return string.Empty;
            }

            return stdout.GetAwaiter().GetResult().Trim();
        }
        catch { return string.Empty; }
    }

    public static string Sysctl(string key) => Run("/usr/sbin/sysctl", $"-n {key}");

    public static string IoregProperty(string device, string property)
    {
        var output = Run("/usr/sbin/ioreg", $"-rd1 -c {device}");
        if (string.IsNullOrEmpty(output)) return string.Empty;
        foreach (var line in output.Split('\n'))
        {
            if (line.Contains($"\"{property}\""))
            {
                // Value is the last quoted token on the line.
                var start = line.IndexOf('"', line.IndexOf('=') + 1);
                // When the line has no '=', IndexOf returns -1 and the search starts at column 0;
                // for a line shaped like "P" = "V", start is the quote before V and end is the
                // last quote, yielding V.
                if (start >= 0)
                {
                    var end = line.LastIndexOf('"');
                    if (end > start) return line[(start + 1)..end];
                }
            }
        }
        return string.Empty;
    }
}
