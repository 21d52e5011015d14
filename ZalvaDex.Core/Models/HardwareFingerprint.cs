using System.Security.Cryptography;
using System.Text;

namespace ZalvaDex.Core.Models;

/// <summary>
/// Composite hardware fingerprint for HWID ban evasion detection.
/// Covers: CPU, motherboard, disks, MAC addresses, Windows machine GUID, volume serial.
/// </summary>
public class HardwareFingerprint
{
    /// <summary>
    /// The single HWID string sent to the server and used for ban matching.
    /// A re-image or motherboard change will change this.
    /// </summary>
    public string CompositeHwid { get; set; } = "";

    /// <summary>The narrow hardware fingerprint; null when not set.</summary>
    public string? NarrowHwid { get; set; }

    /// <summary>
    /// Whether the narrow fingerprint could be computed; false unless set.
    /// </summary>
    public bool NarrowHwidComputable { get; set; }

    /// <summary>
    /// Raw values until HashComponentsInPlace runs; afterwards each holds a 64-character lowercase
    /// hex digest, or "" if it was empty.
    /// </summary>
    public string CpuId { get; set; } = "";
    public string MotherboardSerial { get; set; } = "";
    public string DiskSerial { get; set; } = "";
    public List<string> MacAddresses { get; set; } = [];
    public string MachineGuid { get; set; } = "";
    public string VolumeSerial { get; set; } = "";

    public string ScanStatus { get; set; } = "success";

    // Why ScanStatus isn't "success"; null on success.
    public string? ScanError { get; set; }

    // Per-component resolution status; null when not collected.
    public Dictionary<string, string>? ComponentStatus { get; set; }

    /// <summary>
    /// Replaces each HWID component (cpu/mb/disk/machine_guid/volume/mac) with its SHA-256 hash, in place.
    /// </summary>
    public void HashComponentsInPlace()
    {
        CpuId = HashComponent(CpuId);
        MotherboardSerial = HashComponent(MotherboardSerial);
        DiskSerial = HashComponent(DiskSerial);
        MachineGuid = HashComponent(MachineGuid);
        VolumeSerial = HashComponent(VolumeSerial);

        // MacAddresses is a List<string>, so hash each element in place rather than rebinding the whole list.
        for (int i = 0; i < MacAddresses.Count; i++)
        {
            MacAddresses[i] = HashComponent(MacAddresses[i]);
        }
    }

    // Empty in → empty out, otherwise the UTF-8 SHA-256 → lowercase-hex digest.
    private static string HashComponent(string raw)
    {
        // Keeps a missing component as "" instead of hashing it, so every absent value does not
        // share one digest.
        if (string.IsNullOrEmpty(raw))
        {
            return "";
        }

        // Calling this twice hashes the digest again, so it must run only once per fingerprint.
        byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexStringLower(hashBytes);
    }
}
