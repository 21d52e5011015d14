namespace ZalvaDex.Core.Services;

/// <summary>
/// The rule governing when an evidence bundle may leave disk.
///
/// A bundle whose token is missing, expired or has no valid signature cannot reach the
/// retry queue — the server would refuse it for ever — so holding onto it guarantees
/// nothing and just keeps `total_file_size_mb` climbing. One fate per bundle, decided by
/// one rule: goodbye now, or the long wait.
/// </summary>
public static class BundleRetentionPolicy
{
    /// <summary>
    /// A bundle is kept for at most this long while waiting for a retry. 21 days = 504 hours.
    /// </summary>
    public static readonly TimeSpan RetryWindow = TimeSpan.FromDays(21);
}
