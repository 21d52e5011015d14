/*
 * Holds the evidence behind an HE/RT keyboard attribution and turns it into review text. Label
 * gives a short tag per state; DescribeDownweight and DescribeForReview give fuller prose. In the
 * fallback state, the wording depends on UsbScanUsable: with a usable scan it reports no
 * attribution path, and without one it reports attribution as unknown. ConfigLegClause adds a
 * caveat whenever the vendor-config scan could not run.
 */
namespace ZalvaDex.Core.Services;

/// <summary>
/// The evidence behind an HE/RT keyboard attribution: the attribution state, whether the USB scan and
/// the vendor-config scan were usable, how many devices were enumerated, and the detail each leg supplied.
/// </summary>
public sealed record HeAttributionResult(
    HeAttribution State,
    bool UsbScanUsable,
    bool ConfigScanUsable,
    int DevicesEnumerated,
    string? ConfigDetail,
    string? AttestedModel)
{
    /// <summary>
    /// Vendor config reports a Rapid-Trigger keyboard that no USB identity corroborates.
    /// </summary>
    public bool ConfigWithoutIdentity { get; init; }

    /// <summary>
    /// Label vocabulary for the attribution state.
    /// </summary>
    public string Label => State switch
    {
        HeAttribution.OperatorAttested => "operator-attested",
        HeAttribution.ConfigCorroborated => "config-corroborated",
        HeAttribution.UsbCurated => "usb-curated-unconfirmed",
        _ => UsbScanUsable ? "no-attribution-path" : "attribution-unknown",
    };

    /// <summary>
    /// Only OperatorAttested and ConfigCorroborated return text; every other state, UsbCurated
    /// included, throws InvalidOperationException, so callers must check State first. A null
    /// AttestedModel interpolates as empty parentheses.
    /// </summary>
    public string DescribeDownweight() => State switch
    {
        HeAttribution.OperatorAttested =>
            $"operator-attested HE/RT keyboard ({AttestedModel}) — held to review-tier",
        HeAttribution.ConfigCorroborated =>
            "Hall-effect keyboard detected from USB descriptor + vendor config (UNATTESTED — " +
            "attacker-controllable; held to medium-tier, attest the player to fully clear)",
        _ => throw new InvalidOperationException(
            $"{State} earns no downweight; DescribeDownweight is for the downweighted states only."),
    };

    /// <summary>
    /// Handles every state and never throws. In the fallback branch with a usable scan,
    /// DevicesEnumerated = 3 reads "enumerated 3 device(s)", and ConfigWithoutIdentity appends its
    /// clause only there. ConfigDetail falls back to "vendor config" only in the corroborated case.
    /// </summary>
    public string DescribeForReview() => State switch
    {
        HeAttribution.OperatorAttested =>
            $"operator-attested HE/RT keyboard ({AttestedModel}) — the attestation covers the board's identity, not " +
            "every timing band its firmware can reach",
        HeAttribution.ConfigCorroborated =>
            $"USB identity + vendor config confirm a Hall-effect/Rapid-Trigger keyboard ({ConfigDetail ?? "vendor config"}); " +
            ">1kHz RT firmware null-cancels land in this band — attest the player to fully clear",
        HeAttribution.UsbCurated =>
            "USB identity matches a curated HE/RT keyboard (unconfirmed — no vendor-config evidence); " +
            ">1kHz Rapid-Trigger firmware lands in this band — candidate for " +
            "per-player attestation" + ConfigLegClause(),
        _ => UsbScanUsable
            ? string.Concat(
                $"no HE/RT attribution path — the device scan enumerated {DevicesEnumerated} device(s) and " +
                "none matched a curated Hall-effect board",
                ConfigLegClause(),
                ConfigWithoutIdentity
                    ? $"; vendor config does report a Rapid-Trigger keyboard ({ConfigDetail}) with no USB identity to corroborate it"
                    : "")
            : "HE/RT attribution UNKNOWN — no usable USB device scan in this bundle, so no " +
              "keyboard could be identified; unknown, NOT a finding that the player has no " +
              "Hall-effect board" + ConfigLegClause(),
    };

    /// <summary>
    /// Returns empty when the config scan was usable. Otherwise it returns a clause starting with
    /// "; " so it can be appended straight onto a sentence, as the UsbCurated and fallback branches
    /// do.
    /// </summary>
    private string ConfigLegClause() =>
        ConfigScanUsable ? "" : "; the vendor-config leg could not run, so its silence is not evidence";
}
