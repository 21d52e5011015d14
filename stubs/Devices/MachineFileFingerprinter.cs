// Stand-in for the hardware fingerprint: this machine (neither Windows nor macOS) has no WMI and no
// ioreg. It fills only what the machine gives: the CPU model from /proc/cpuinfo, /etc/machine-id as
// the MachineGuid and the physical MAC addresses, and builds the composite as the macOS
// fingerprinter does.
using System.Security.Cryptography;
using System.Text;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

public sealed class MachineFileFingerprinter : IHardwareFingerprinter
{
    public HardwareFingerprint Collect()
    {
        var fingerprint = new HardwareFingerprint
        {
            CpuId = ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim() ?? "",
            MachineGuid = ReadLines("/etc/machine-id").FirstOrDefault()?.Trim() ?? "",
            MacAddresses = MacHardwareFingerprintService.GetPhysicalMacAddresses(),
        };
        var composite = $"{fingerprint.CpuId}|{fingerprint.MotherboardSerial}|{fingerprint.DiskSerial}|{fingerprint.MachineGuid}";
        fingerprint.CompositeHwid = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(composite)));
        fingerprint.HashComponentsInPlace();
        return fingerprint;
    }

    private static string[] ReadLines(string path) => File.Exists(path) ? File.ReadAllLines(path) : [];
}
