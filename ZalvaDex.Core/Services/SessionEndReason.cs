namespace ZalvaDex.Core.Services;

/// <summary>
/// The closed set of values the loader may write to the bundle manifest's `sessionEndReason`
/// field when a session ends. The value crosses a trust boundary (the field itself is free text),
/// so this class is the single definition of the value set together with the acceptance rule.
/// </summary>
public static class SessionEndReason
{
    /// <summary>
    /// Teardown with no direct evidence of how play ended. This is the honest default for a local
    /// file writer.
    /// </summary>
    public const string Normal = "normal";
    /// <summary>Game client window close with an in-session match observed.</summary>
    public const string WindowClose = "window-close";
    /// <summary>Exit so the updater can swap versions.</summary>
    public const string UpdateRestart = "update-restart";
    /// <summary>Aborted before the bundle manifest could be written (config failure, etc.).</summary>
    public const string StartFailed = "start-failed";
    /// <summary>An entirely empty recording — the bundle is discarded, not uploaded.</summary>
    public const string EmptyDiscard = "empty-discard";
    /// <summary>The bundle folder was never written.</summary>
    public const string BundleMissing = "bundle-missing";
    /// <summary>Server-side synthesized record for a stale/empty session the sweep recovered.</summary>
    public const string RecoveredCrash = "recovered-crash";
    /// <summary>
    /// Sanitize rejects values longer than this after trimming; it does not truncate them.
    /// </summary>
    public const int MaxLength = 32;

    /// <summary>
    /// The acceptance rule for manifest end_reason values: lowercase, trim, ≤32 chars,
    /// chars [a-z0-9._-], else null. Callers persist null as "not provided".
    /// </summary>
    public static string? Sanitize(string? raw)
    {
        // Null, empty and whitespace-only input all become null.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Trimming happens before the length check, so padded input up to 32 significant
        // characters passes; for example "  Normal " becomes "normal".
        var v = raw.Trim().ToLowerInvariant();
        if (v.Length > MaxLength) return null;
        // Any character outside a-z, 0-9, '-', '_' or '.' rejects the whole value rather than
        // being stripped, so "window close" returns null.
        foreach (var c in v)
            if (!((c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c is '-' or '_' or '.'))
                return null;
        return v;
    }
}
