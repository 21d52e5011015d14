namespace ZalvaDex.Core.Services;

public enum SocdToggleExposure
{
    /// <summary>
    /// Zero is the enum default, so an unset value reads as NoReadableStore.
    /// </summary>
    NoReadableStore = 0,
    NoToggleKey = 1,
    Exposed = 2,
}
