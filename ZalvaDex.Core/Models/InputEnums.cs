namespace ZalvaDex.Core.Models;

/// <summary>How an SOCD transition was resolved: the keyboard's null-cancel, or an overlap of both keys.</summary>
public enum SocdSource
{
    NullCancel,
    Overlap,
}

/// <summary>Keyboard anomaly kinds raised by the input monitors.</summary>
public enum AnomalyType
{
    InhumanReaction,
    MacroTiming,
    InjectedInput,
}

/// <summary>Mouse anomaly kinds raised by the input monitors.</summary>
public enum MouseAnomalyType
{
    InjectedInput,
    MacroClickTiming,
}

public enum MouseEventType
{
    Move,
    LeftDown,
    LeftUp,
    RightDown,
    RightUp,
    MiddleDown,
    MiddleUp,
    Wheel,
    /// <summary>The same left-button press as <see cref="LeftDown"/>.</summary>
    LeftButtonDown = LeftDown,
}

public enum MouseMotionStatus
{
    Absent,
    Ok,
    Unreadable,
    Memberless,
}

public enum MouseTelemetryStatus
{
    Absent,
    Ok,
    Unreadable,
}

public enum SocdMeasurementState
{
    NeverRecorded,
    ViolationsRecorded,
    NotMeasured,
    MeasuredNoViolations,
}
