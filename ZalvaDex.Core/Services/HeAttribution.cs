global using HeAttributionState = ZalvaDex.Core.Services.HeAttribution;

namespace ZalvaDex.Core.Services;

/// <summary>
/// How an HE/RT keyboard was attributed. Ordered by strength: every level from
/// <see cref="Consistent"/> upward counts as attributed.
/// </summary>
public enum HeAttribution
{
    Unattributed,
    UsbCurated,
    ConfigCorroborated,
    OperatorAttested,
    /// <summary>The lowest attributed level.</summary>
    Consistent = UsbCurated,
}
