/*
 * Lists four WheelDuck observability levels, numbered from NotBound at zero to Measured at three.
 */
namespace ZalvaDex.Core.Services;

public enum WheelDuckObservability
{
    NotBound = 0,
    NoWheelStream = 1,
    DirectionUnrecorded = 2,
    Measured = 3,
}
