namespace ZalvaDex.Core.Models;

// GPU driver profile scan result — advisory; a readable carrier, not a policy verdict.
public class GpuDriverProfileScan
{
    /// <summary>"ok" when the scan ran and read a profile; "not_run" when the
    /// scan was disabled or has not yet run. Every other status means the
    /// scan ran but produced a distinct result.</summary>
    public string ScanStatus { get; set; } = "not_run";

    /// <summary>"nvidia", "amd", or "".</summary>
    public string Vendor { get; set; } = "";

    /// <summary>Matched profile name.</summary>
    public string? ProfileName { get; set; }

    /// <summary>Executable recorded on the matched profile.</summary>
    public string? ApplicationName { get; set; }

    /// <summary>True when the result was read from the base profile.</summary>
    public bool FromBaseProfile { get; set; }

    /// <summary>Number of settings enumerated from the matched profile.</summary>
    public int SettingsEnumerated { get; set; }

    /// <summary>The settings whose value differs from the driver default.</summary>
    public List<GpuDriverProfileSetting> NonDefaultSettings { get; set; } = [];

    /// <summary>Driver version string; null when it could not be read.</summary>
    public string? DriverVersion { get; set; }

    /// <summary>UTC time this particular result was computed.</summary>
    public DateTime ScanTime { get; set; }

    /// <summary>Human-readable detail on a non-ok status.</summary>
    public string? ScanError { get; set; }

    /// <summary>Native status code of a failed driver call, when known.</summary>
    public int? NativeStatus { get; set; }
}

// One readable driver profile setting record; the raw values are kept
// alongside the readable label.
public class GpuDriverProfileSetting
{
    /// <summary>
    /// The driver's numeric setting identifier, kept raw.
    /// </summary>
    public uint SettingId { get; set; }

    /// <summary>The driver's own setting name, passed through unmodified.</summary>
    public string? Name { get; set; }

    /// <summary>Readable name of the driver's value for this setting.</summary>
    public string? CurrentLabel { get; set; }

    /// <summary>The raw DWORD the driver returned — kept verbatim next to
    /// the readable label, never replaced by it.</summary>
    public uint CurrentValue { get; set; }

    /// <summary>Driver's own predefined value for this setting.</summary>
    public uint PredefinedValue { get; set; }

    /// <summary>
    /// Set by the scanner to mark settings that relate to texture filtering.
    /// </summary>
    public bool TextureFilteringRelated { get; set; }
}
