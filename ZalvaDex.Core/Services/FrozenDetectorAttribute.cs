namespace ZalvaDex.Core.Services;

/// <summary>
/// Marks a detector that is not wired into the live verdict path. Carries no enforcement — the
/// reason and unfreeze condition are the whole of what the attribute records.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class FrozenDetectorAttribute : Attribute
{
    /// <summary>
    /// Arguments are ordered as reason, then unfreeze condition. Neither is validated.
    /// </summary>
    public FrozenDetectorAttribute(string reason, string unfreeze)
    {
        Reason = reason;
        Unfreeze = unfreeze;
    }

    public string Reason { get; }
    public string Unfreeze { get; }
}
