/*
 * Three outcomes, each given a fixed explicit numeric value from 0 to 2.
 */
namespace ZalvaDex.Desktop.Services;

public enum FrozenFrameAction
{
    Keep = 0,
    DropAndRecreate = 1,
    DropNoRecreate = 2,
}
