/*
 * Ranks update status by number: Current (zero, the default), then OptionalUpdate, then
 * ForcedUpdate.
 */
namespace ZalvaDex.Core.Services;

public enum UpdateAvailability
{
    Current = 0,
    OptionalUpdate = 1,
    ForcedUpdate = 2,
}
