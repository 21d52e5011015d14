namespace ZalvaDex.Core.Services;

/// <summary>Result of <see cref="AuthenticodeVerifier.Verify"/>.</summary>
public enum AuthenticodeStatus
{
    NotConfigured,
    Verified,
    Failed,
    /// <summary>The swap check's name for <see cref="Failed"/>.</summary>
    Invalid = Failed,
}
