using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// What a player is told after the client's diagnostics tell us a recorded session expired before it could be uploaded.
/// </summary>
public static class StagedBundleLossNotice
{
    /// <summary>Only failures logged within this period are counted.</summary>
    public static readonly TimeSpan Lookback = TimeSpan.FromDays(60);

    /// <summary>The current notice, or null when there is nothing new to say.</summary>
    public static Notice? Build() =>
        Build(BundleFailureLog.LogPath(), UserPreferences.GetAcknowledgedBundleLossUtc(), DateTime.UtcNow);

    internal static Notice? Build(
        string logPath,
        DateTime? acknowledgedUtc,
        DateTime nowUtc)
    {
        // An empty path means there is no log location, so there is nothing to report.
        if (string.IsNullOrEmpty(logPath))                                                            return null;

        // The later of the lookback start and the acknowledgement is used, so a player who
        // dismissed the notice is not shown the same failures again.
        var since = nowUtc - Lookback;
        if (acknowledgedUtc.HasValue && acknowledgedUtc.Value > since) since = acknowledgedUtc.Value;

        IReadOnlyList<BundleFailureRecord> records;
        try { records = BundleFailureLog.ReadFrom(logPath, since); }
        catch { return null; }   // means "nothing to say this launch", never a crash on the login screen

        var count = 0;
        var latest = DateTime.MinValue;
        foreach (var r in records)
        {
            // Only failures from the client diagnostics stage concern the player; other stages are
            // skipped.
            if (r.Stage != BundleFailureStage.ClientDiagnostics) continue;
            // Checked again per record because the read may return entries at exactly the since
            // boundary; an entry logged at the acknowledged instant counts as already seen.
            if (acknowledgedUtc.HasValue && r.LoggedAtUtc <= acknowledgedUtc.Value) continue;
            count++;
            if (r.LoggedAtUtc > latest) latest = r.LoggedAtUtc;
        }
        // With count 1, Text reads "1 recorded session expired before it could be uploaded"; with
        // 3 it switches to the plural forms.
        return count == 0 ? null : new Notice(count, latest);
    }

    public readonly record struct Notice(int Count, DateTime LatestUtc)
    {
        public string Text =>
            $"{Count} recorded session{(Count == 1 ? "" : "s")} expired before {(Count == 1 ? "it" : "they")} could be uploaded, and " +
            $"{(Count == 1 ? "that session is" : "those sessions are")} no longer covered. " +
            "Open ELLEREL Anti-Cheat and log in within a few days of playing so a session that could not upload at the time gets its retry.";
    }
}
