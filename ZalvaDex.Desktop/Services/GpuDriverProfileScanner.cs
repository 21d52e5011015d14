using System.Runtime.Versioning;
using ZalvaDex.Core.Models;
using ZalvaDex.Desktop.Interop;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Reads the NVIDIA driver profile that applies to hl.exe through NvAPI. Observational only:
/// nothing is written back to the driver.
/// </summary>
public static class GpuDriverProfileScanner
{
    private const string GameExecutable = "hl.exe";

    /// <summary>
    /// The setting IDs read from the profile, each with a decoder for its current value.
    /// </summary>
    private static readonly KnownSetting[] Settings =
    {
        new(0x19BB68, "Texture filtering - Negative LOD bias",
            v => v switch { 0 => "Allow", 1 => "Clamp", _ => Hex(v) }),

        new(0x738E8F, "Texture filtering - LOD Bias", LodBias),

        new(0x638E8F, "Texture filtering - Driver Controlled LOD Bias", OnOff),   // 0 off, 1 on

        // Quality, Performance, High performance, High quality; anything else as hex.
        new(0xCE2691, "Texture filtering - Quality", Quality),

        new(0x84CD70, "Texture filtering - Anisotropic filter optimization", OnOff),
        new(0xE73211, "Texture filtering - Anisotropic sample optimization", OnOff),
        new(0x2ECAF2, "Texture filtering - Trilinear optimization", OnOff),

        new(0x101E61A9, "Anisotropic filtering setting", Hex),
        new(0x10D2BB16, "Anisotropic filtering mode", AnisoMode),

        // Same decoder as texture filtering quality.
        new(0x20797D6C, "OpenGL rendering quality", Quality),

        // The ID of this setting is not confirmed.
        new(0x20403F79, "Texture filtering - LOD Bias (OpenGL, unverified ID)", LodBiasOgl),
    };

    /// <summary>
    /// The IDs passed to the native read, in the same order as Settings.
    /// </summary>
    private static readonly uint[] SettingIds = Array.ConvertAll(Settings, s => s.Id);

    public static GpuDriverProfileScan Scan()
    {
        var result = new GpuDriverProfileScan
        {
            Vendor = "nvidia",
            ApplicationName = GameExecutable,
            ScanTime = DateTime.UtcNow,
        };

        if (!OperatingSystem.IsWindows())
        {
            result.ScanStatus = "unsupported_platform";
            return result;
        }

        return ScanWindows(result);
    }

    [SupportedOSPlatform("windows")]
    private static GpuDriverProfileScan ScanWindows(GpuDriverProfileScan result)
    {
        try
        {
            var read = NvapiDriverProfile.Read(GameExecutable, SettingIds);

            result.NativeStatus = read.NativeStatus;
            result.DriverVersion = read.DriverVersion;
            result.ProfileName = read.ProfileName;
            result.FromBaseProfile = read.FromBaseProfile;
            result.SettingsEnumerated = read.SettingsInProfile;

            // Only Ok falls through to reading settings; every other outcome returns early with
            // the native message as the error.
            switch (read.Outcome)
            {
                case NvapiDriverProfile.ReadOutcome.Ok:
                    break;

                case NvapiDriverProfile.ReadOutcome.LibraryUnavailable:
                    result.ScanStatus = "nvapi_unavailable";
                    result.ScanError = read.NativeMessage;
                    return result;

                case NvapiDriverProfile.ReadOutcome.NoNvidiaGpu:
                    result.ScanStatus = "no_nvidia_gpu";
                    result.ScanError = read.NativeMessage;
                    return result;

                case NvapiDriverProfile.ReadOutcome.InitFailed:
                    result.ScanStatus = "nvapi_init_failed";
                    result.ScanError = read.NativeMessage;
                    return result;

                case NvapiDriverProfile.ReadOutcome.SessionFailed:
                    result.ScanStatus = "session_failed";
                    result.ScanError = read.NativeMessage;
                    return result;

                case NvapiDriverProfile.ReadOutcome.ProfileAmbiguous:
                    result.ScanStatus = "profile_ambiguous";
                    result.ScanError = read.NativeMessage;
                    return result;

                // Any outcome not listed above, including ones added later, is reported as
                // "profile_not_found".
                default:
                    result.ScanStatus = "profile_not_found";
                    result.ScanError = read.NativeMessage;
                    return result;
            }

            foreach (var s in read.Settings)
            {
                // Only settings away from the driver's own predefined default are reported.
                if (!IsNonDefault(s))
                    continue;

                // An ID not in Settings gives null, which leaves Name and CurrentLabel null while
                // the raw values are still reported.
                var known = Array.Find(Settings, k => k.Id == s.SettingId);

                result.NonDefaultSettings.Add(new GpuDriverProfileSetting
                {
                    SettingId = s.SettingId,
                    Name = known?.Name,
                    CurrentValue = s.CurrentValue,
                    PredefinedValue = s.PredefinedValue,
                    CurrentLabel = known?.Decode(s.CurrentValue),

                    // Every setting read here relates to texture filtering.
                    TextureFilteringRelated = true,
                });
            }

            result.ScanStatus = "success";
            return result;
        }
        catch (Exception ex)
        {
            result.ScanStatus = "exception";
            result.ScanError = $"{ex.GetType().Name}: {ex.Message}";
            return result;
        }
    }

    /// <summary>
    /// A setting the driver is serving at something other than its own predefined default.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool IsNonDefault(NvapiDriverProfile.SettingRead s)
    {
        // A current value that does not come from the predefined source counts as non-default even
        // if the numbers happen to match.
        if (!s.IsCurrentPredefined)
            return true;

        // Without a valid predefined value there is nothing to compare against, so the setting is
        // treated as default.
        return s.PredefinedValid && s.CurrentValue != s.PredefinedValue;
    }

    private static string OnOff(uint v) => v switch { 0 => "Off", 1 => "On", _ => Hex(v) };

    /// <summary>
    /// Invariant culture keeps the hex text identical on every locale.
    /// </summary>
    private static string Hex(uint v) => "0x" + v.ToString("X", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The cast to signed makes -10 match: the dword 0xFFFFFFF6 decodes as "High quality".
    /// </summary>
    private static string Quality(uint v) => unchecked((int)v) switch
    {
        0 => "Quality",
        10 => "Performance",
        20 => "High performance",
        -10 => "High quality",

        // The driver's own four values; anything else stays visible as hex rather than a guess.
        _ => Hex(v),
    };

    /// <summary>Driver LOD-bias dword: (int32)dword / 8.</summary>
    private static string LodBias(uint v)
    {
        // Signed eighths: 0xFFFFFFF8 is -8, which gives "-1.000", and 12 gives "+1.500". Zero
        // prints without a sign.
        var bias = (int)v / 8.0;
        return bias.ToString("+0.000;-0.000;0.000", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>OpenGL LOD-bias dword: (int32)dword / 16.</summary>
    private static string LodBiasOgl(uint v)
    {
        // Signed sixteenths: 0xFFFFFFF0 is -16, which gives "-1.000", and 24 gives "+1.500".
        var bias = (int)v / 16.0;
        return bias.ToString("+0.000;-0.000;0.000", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string AnisoMode(uint v) => v switch
    {
        0 => "Application-controlled",
        1 => "User-defined",
        2 => "Conditional",
        _ => Hex(v),
    };

    /// <summary>Setting ID plus its name and decoder, kept together so an ID and its decoding cannot disagree.</summary>
    private sealed record KnownSetting(uint Id, string Name, Func<uint, string> Decode);
}
