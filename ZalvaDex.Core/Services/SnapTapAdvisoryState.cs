/*
 * Lists SnapTap advisory states; an unset value defaults to Undetermined at zero.
 */
namespace ZalvaDex.Core.Services;

public enum SnapTapAdvisoryState
{
    Undetermined = 0,
    Capable = 1,
}
