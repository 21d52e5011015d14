/*
 * Turns a session's GPU driver 3D-profile scan into informational verdict flags. Compute adds
 * gpu_profile_unreadable when the scan did not report success, using DescribeUnreadable to map the
 * status to an explanation. Otherwise it adds gpu_profile_override, but only when non-default
 * texture-filtering settings were found. Both flags carry Severity Clean and take their weight and
 * derivation from the catalog entry for their code.
 */
using System.Globalization;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

[FrozenDetector(
    reason:
      "Shadow mode with no labelled positive and, on non-NVIDIA hardware, no reader at all. " +
      "Calibrating against an unlabelled distribution is this project's standing route to a false accusation, and building the missing readers first would only widen a distribution nobody is reading.",
    unfreeze:
      "A confirmed driver-level texture-override case, or a fleet policy that makes a non-default profile a violation on its own.")]
public static class GpuDriverProfileAnalyzer
{
    /// <summary>
    /// Appends at most one flag; nothing is added when the session or its scan is null, or when a
    /// successful scan has no texture-related overrides.
    /// </summary>
    public static void Compute(SessionData session, System.Collections.Generic.List<VerdictFlag> flags)
    {
        if (session?.GpuDriverProfile == null) return;
        var scan = session.GpuDriverProfile;

        // The match is exact and ordinal, so a null status or any casing other than success counts
        // as unreadable.
        if (!string.Equals(scan.ScanStatus, "success", StringComparison.Ordinal))
        {
            flags.Add(new VerdictFlag
            {
                Code = "gpu_profile_unreadable",
                Label = "Driver 3D-profile could not be read for this session",
                Severity = VerdictSeverity.Clean,
                Count = 1,
                Weight = VerdictFlag.WeightFor("gpu_profile_unreadable"),
                Derivation = WeightDerivation.FromCatalog(VerdictFlag.WeightFor("gpu_profile_unreadable")),
                Detail = DescribeUnreadable(scan),
            });
            // The settings list is not examined for a scan that did not succeed.
            return;
        }

        // Only settings marked as texture-filtering related count; other non-default settings are
        // ignored here.
        var texture = new System.Collections.Generic.List<GpuDriverProfileSetting>();
        foreach (var s in scan.NonDefaultSettings)
            if (s.TextureFilteringRelated) texture.Add(s);

        if (texture.Count == 0) return;

        var inv = CultureInfo.InvariantCulture;
        var parts = new System.Collections.Generic.List<string>(texture.Count);
        foreach (var s in texture)
        {
            // Missing names and labels fall back to hex: SettingId 0x1A2B gives setting
            // 0x00001A2B, and a CurrentValue of 4 with no label prints 0x4.
            var name = string.IsNullOrEmpty(s.Name) ? string.Format(inv, "setting 0x{0:X8}", s.SettingId) : s.Name;
            var current = string.IsNullOrEmpty(s.CurrentLabel) ? string.Format(inv, "0x{0:X}", s.CurrentValue) : s.CurrentLabel;
            parts.Add(string.Format(inv, "{0} = {1} (driver default 0x{2:X})", name, current, s.PredefinedValue));
        }

        // A base-profile hit is worded as global because it applies to every application;
        // otherwise the profile name is quoted, or (unnamed) when the name is null.
        var which = scan.FromBaseProfile
            ? "the driver's GLOBAL base profile (applies to all applications)"
            : string.Format(inv, "driver profile \"{0}\"", scan.ProfileName ?? "(unnamed)");

        // Count reports how many texture settings differ from the driver default, and Detail joins
        // each one's description with semicolons.
        flags.Add(new VerdictFlag
        {
            Code = "gpu_profile_override",
            Label = "Non-default driver texture settings apply to the game",
            Severity = VerdictSeverity.Clean,
            Count = texture.Count,
            Weight = VerdictFlag.WeightFor("gpu_profile_override"),
            Derivation = WeightDerivation.FromCatalog(VerdictFlag.WeightFor("gpu_profile_override")),
            Detail = string.Format(inv, "{0} non-default texture setting(s) in {1}: {2}",
                texture.Count, which, string.Join("; ", parts)),
        });
    }

    private static string DescribeUnreadable(GpuDriverProfileScan scan)
    {
        // Known statuses get fixed explanations. Any other status, null included, falls to the
        // default, which echoes the status and, when present, the native code: status error with
        // native -3 gives (status=error, native=-3).
        return scan.ScanStatus switch
        {
            "no_nvidia_gpu" or "nvapi_unavailable" =>
                "No NVIDIA driver profile interface on this machine, so driver-level texture settings were not checked. " +
                "AMD/Intel equivalents are not yet implemented. This is a coverage limit, not a finding about the player.",
            "unsupported_platform" =>
                "Driver 3D-profile reads are implemented for Windows only; this session was sealed on another platform.",
            "profile_not_found" =>
                "The driver exposed no application profile for the game and no readable base profile, so its texture settings are unknown for this session.",
            _ => "The driver 3D-profile read did not complete (status=" + scan.ScanStatus +
                 (scan.NativeStatus.HasValue ? ", native=" + scan.NativeStatus.Value.ToString(CultureInfo.InvariantCulture) : "") +
                 "), so this session was not checked for driver-level texture overrides.",
        };
    }
}
