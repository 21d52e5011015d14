using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Sends the bundle-failure events recorded in the local log up to the wire,
/// with a fixed delay between sends.
///
/// <para><b>Read-only over the canonical log.</b> The flush only READS
/// <c>bundle-failures.jsonl</c>; the client remains the sole appender. A watermark file
/// (<c>bundle-failures.jsonl.sent</c>) records how far the flush got so a record is never
/// double-reported by the flush itself — see <see cref="WatermarkPath"/>.</para>
///
/// <para>The report is built from existing <c>BundleFailureRecord</c> fields.</para>
/// </summary>
public static class BundleFailureReporter
{
    /// <summary>
    /// Inter-event gap (seconds) between consecutive sends of one flush.
    /// </summary>
    public static readonly TimeSpan SendInterval = TimeSpan.FromSeconds(7);

    /// <summary>Hard cap so a pathological log can never loop/stall the flush.</summary>
    public const int MaxReportsPerFlush = 10;

    /// <summary>
    /// Sibling watermark file: the greatest <c>LoggedAtUtc</c> plus how many records at that same
    /// timestamp have been durably reported. The writer appends raw jsonl (no ack offset), so
    /// the watermark is a (timestamp, sentCount) pair: a same-timestamp tie is resolved by count,
    /// never by timestamp alone and never by rewriting the shared log.
    /// </summary>
    public static string WatermarkPath(string logPath) =>
        string.IsNullOrEmpty(logPath) ? "" : logPath + ".sent";

    /// <summary>
    /// Send the not-yet-reported tail of <paramref name="logPath"/> to the wire via
    /// <paramref name="send"/>, pausing <see cref="SendInterval"/> between attempts. Stops at the
    /// first send that fails so the backlog is retried next time rather than lost; saves the
    /// watermark at the last durably-sent record. Returns the count reported. Best-effort —
    /// never throws into the caller.
    /// </summary>
    /// <param name="send">Returns true when the event was accepted.</param>
    /// <param name="delay">Injectable clock for the inter-event gap (tests pass a no-op); defaults to Task.Delay.</param>
    public static async Task<int> FlushAsync(
        string logPath,
        Func<BundleFailureReport, CancellationToken, Task<bool>> send,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(logPath))
        {
            return 0;
        }

        var watermarkPath = WatermarkPath(logPath);
        (DateTime sentAt, int sentCount) = ReadWatermark(watermarkPath);

        IReadOnlyList<BundleFailureRecord> pending;
        try
        {
            // Records exactly at the watermark timestamp are included here; the skip loop below
            // removes the ones already counted.
            pending = BundleFailureLog.ReadFrom(logPath, sentAt);
        }
        catch
        {
            return 0;
        }

        // Records AT the watermark timestamp already counted toward sentCount are not
        // resent.
        int skip = 0;
        // Skips at most sentCount records and only while they share the watermark timestamp; e.g.
        // watermark (t, 2) with three records at t skips two and sends the third.
        while (skip < pending.Count && skip < sentCount && pending[skip].LoggedAtUtc == sentAt)
        {
            skip++;
        }

        // Nothing new to send; returning before any send also leaves the watermark file untouched.
        if (skip >= pending.Count)
        {
            return 0;
        }

        delay ??= static (d, token) => Task.Delay(d, token);

        var sent = 0;
        DateTime highWater = sentAt;
        var sentAtHighWater = sentCount;
        // At most ten records per flush; with the 7 s gap a full flush waits about 63 s between
        // sends.
        foreach (var record in pending.Skip(skip).Take(MaxReportsPerFlush))
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            // No delay before the first send, only between consecutive ones.
            if (sent > 0)
            {
                try
                {
                    await delay(SendInterval, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            bool delivered;
            try
            {
                delivered = await send(Project(record), ct);
            }
            catch
            {
                delivered = false;
            }

            if (!delivered)
            {
                break; // retry the remainder next time
            }

            sent++;
            // Counts how many sent records share the latest timestamp, continuing from the stored
            // count when that timestamp equals the old watermark.
            if (record.LoggedAtUtc == highWater)
            {
                sentAtHighWater++;
            }
            else
            {
                highWater = record.LoggedAtUtc;
                sentAtHighWater = 1;
            }
        }

        // Written once after the loop, so a crash mid-flush resends the records of that flush on
        // the next run.
        if (sent > 0)
        {
            WriteWatermark(watermarkPath, highWater, sentAtHighWater);
        }

        return sent;
    }

    /// <summary>
    /// Project a forensic <see cref="BundleFailureRecord"/> onto the
    /// <see cref="BundleFailureReport"/> contract.
    /// </summary>
    public static BundleFailureReport Project(BundleFailureRecord record)
    {
        // Forces UTC kind so the round-trip "o" format carries a Z suffix whatever kind the
        // deserializer produced.
        var logged = DateTime.SpecifyKind(record.LoggedAtUtc, DateTimeKind.Utc);
        return new BundleFailureReport
        {
            Stage = StageWireName(record.Stage),
            LoggedAtUtc = logged.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            ExceptionType = TypeNameOf(record.ExceptionType),
            // Only whether a zip path was recorded is reported, never the path itself.
            ZipPathKnown = record.ZipPath is { Length: > 0 },
            MissingFileExtension = ExtensionOf(record.MissingFileName),
            MissingFileNameKnown = !string.IsNullOrWhiteSpace(record.MissingFileName),
            ExistedAtStop = record.ExistedAtStop,
            SizeAtStop = record.SizeAtStop,
            StagingDirExists = record.StagingDirExists,
        };
    }

    private static string StageWireName(BundleFailureStage stage) => stage switch
    {
        BundleFailureStage.Packaging => "packaging",
        BundleFailureStage.MissingAfterStop => "missing_after_stop",
        BundleFailureStage.CrashRecoveryRepackage => "crash_recovery_repackage",
        BundleFailureStage.SessionStopUnhandled => "session_stop_unhandled",
        BundleFailureStage.StagedBundleExpired => "staged_bundle_expired",
        _ => "unknown",
    };

    // Only the bare type name of a known exception; anything else is omitted, so a
    // path or free-text runtime message is never echoed.
    private static string? TypeNameOf(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var name = raw.Trim();
        // Over 63 chars or not ending in Exception or Error is omitted; the && binds tighter than
        // ||, so the length test applies alone.
        if (name.Length > 63 || !name.EndsWith("Exception", StringComparison.Ordinal)
            && !name.EndsWith("Error", StringComparison.Ordinal))
        {
            return null;
        }

        // Identifier-safe: an exception type name, never a path.
        if (!(char.IsAsciiLetter(name[0]) || name[0] == '_'))
        {
            return null;
        }

        foreach (var c in name)
        {
            // Backtick and plus allow generic and nested type names such as List`1 or
            // Outer+InnerException.
            if (!(char.IsAsciiLetterOrDigit(c) || c == '`' || c == '_' || c == '+'))
            {
                return null;
            }
        }

        return name;
    }

    // Only the bare lowercase extension; the directory / basename are never emitted.
    private static string? ExtensionOf(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        string ext;
        try
        {
            ext = System.IO.Path.GetExtension(fileName);
        }
        catch
        {
            return null;
        }

        // `.` + 1..8 alphanumeric. Everything else is omitted.
        if (string.IsNullOrEmpty(ext) || ext.Length < 2 || ext.Length > 9)
        {
            return null;
        }

        for (int i = 1; i < ext.Length; i++)
        {
            if (!char.IsAsciiLetterOrDigit(ext[i]))
            {
                return null;
            }
        }

        return ext.ToLowerInvariant();
    }

    // Watermark = timestamp + how many records at that timestamp are already reported.
    private static (DateTime SentAt, int SentCount) ReadWatermark(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                return (DateTime.MinValue, 0);
            }

            var raw = System.IO.File.ReadAllText(path).Trim();
            var bar = raw.IndexOf('|');
            if (!DateTime.TryParse(bar < 0 ? raw : raw.Substring(0, bar), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var at))
            {
                return (DateTime.MinValue, 0);
            }

            // A bare timestamp without a count is read as one record sent at that timestamp; a
            // non-positive or unparsable count also becomes 1.
            var count = 1;
            if (bar >= 0 && int.TryParse(raw.Substring(bar + 1), out var n) && n > 0)
            {
                count = n;
            }

            return (at, count);
        }
        catch
        {
            return (DateTime.MinValue, 0);
        }
    }

    private static void WriteWatermark(string path, DateTime at, int sent)
    {
        try
        {
            // Format is "timestamp|count" in invariant culture, the same shape ReadWatermark
            // parses.
            System.IO.File.WriteAllText(
                path,
                DateTime.SpecifyKind(at, DateTimeKind.Utc).ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                    + "|" + sent.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch
        {
            // Best-effort.
        }
    }
}
