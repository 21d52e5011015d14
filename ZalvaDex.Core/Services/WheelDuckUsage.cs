namespace ZalvaDex.Core.Services;

/// <summary>
/// Whether the player actually ACTUATED the mouse-wheel duck binding ("ws-mode"), as distinct
/// from having it bound.
///
/// "bound-never-used" is a normal steady state — the binding is a wheel-only speedup most
/// players carry without ever using it — so the classification reports observed usage and
/// leaves the meaning to the reader.
/// </summary>
public readonly record struct WheelDuckUsage(
    WheelDuckObservability State,
    bool BoundDown,
    bool BoundUp,
    int Actuations,
    int MatchSpanActuations,
    bool MatchSpanUsable,
    double? FastestGapMs,
    double? MedianGapMs,
    int PeakPerSecond,
    int WheelMessagesSeen,
    int UndirectedMessages)
{
    /// <summary>
    /// Used and MeasuredUnused are both false unless usage was measured, so an unknown state is
    /// never read as unused.
    /// </summary>
    public bool Used => State == WheelDuckObservability.Measured && Actuations > 0;

    public bool MeasuredUnused => State == WheelDuckObservability.Measured && Actuations == 0;

    /// <summary>
    /// Any state not listed here, including a default-valued struct, falls through to "not-bound",
    /// matching Describe.
    /// </summary>
    public string Label => State switch
    {
        WheelDuckObservability.Measured => Actuations > 0 ? "used" : "bound-never-used",
        WheelDuckObservability.DirectionUnrecorded => "unknown-direction-unrecorded",
        WheelDuckObservability.NoWheelStream => "unknown-no-wheel-stream",
        _ => "not-bound",
    };

    public string Describe()
    {
        switch (State)
        {
            case WheelDuckObservability.Measured:
                // When undirected wheel messages exist, the count is a lower bound, since any of
                // them could also have been a duck.
                return Actuations > 0
                    ? (MatchSpanUsable
                        ? $"used {Actuations}x ({MatchSpanActuations} within observed live play)"
                        : $"used {Actuations}x (no live-play span to place them in)")
                      + (UndirectedMessages > 0
                          ? $" — at least: {UndirectedMessages} wheel message(s) carried no direction"
                          : "")
                    : "bound but never actuated this session";

            case WheelDuckObservability.DirectionUnrecorded:
                return "usage unknown — this bundle's wheel events carry no direction";

            case WheelDuckObservability.NoWheelStream:
                return "usage unknown — no wheel events in this bundle";

            default:
                return "no wheel key bound to +duck";
        }
    }
}
