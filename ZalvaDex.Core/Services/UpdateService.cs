/*
 * Records update attempts in a JSON-lines file beside the running executable and queries the
 * update API. UpdateEventLog appends redacted, length-capped records, can show the newest recent
 * record, and drains the file by first moving it aside so that concurrent appends start a new
 * file. ReportUpdateEventsAsync drains that log, posts the batch and appends it back if the post
 * fails. The version and manifest calls each get a 15-second linked timeout and turn any failure
 * into a neutral result instead of throwing. ClassifyUpdateAvailability turns the installed,
 * minimum and latest versions into current, optional or forced.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

public static class UpdateEventLog
{
    public const int MaxDrainRecords = 50;

    public static string LogPath()
    {
        // No `?? Environment.ProcessPath` fallback, on purpose.
        var mainModuleExe = Process.GetCurrentProcess().MainModule?.FileName;
        // An empty result makes every log operation here do nothing, because each of them checks
        // for an empty path before touching the disk.
        return string.IsNullOrEmpty(mainModuleExe) ? "" : mainModuleExe + ".update-events.jsonl";
    }

    public static void Append(UpdateOutcome outcome, string clientVersion, string? targetVersion, string detail) =>
        AppendTo(LogPath(), outcome, clientVersion, targetVersion, detail);

    /// <summary>
    /// Every exception is swallowed, so a failed write loses the record but never reaches the
    /// update flow.
    /// </summary>
    public static void AppendTo(string path, UpdateOutcome outcome, string clientVersion, string? targetVersion, string detail)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) return;
            // Each record is one JSON object plus a newline, which is the one-record-per-line
            // format that PeekLatest and DrainAndTruncateFrom read back.
            var json = JsonSerializer.Serialize(new UpdateAttemptRecord
            {
                AttemptedAtUtc = DateTime.UtcNow,
                ClientVersion = clientVersion,
                TargetVersion = targetVersion,
                Outcome = outcome,
                Detail = TruncateDetail(detail),
            }) + "\n";
            var bytes = Encoding.UTF8.GetBytes(json);
            // Up to five attempts, sleeping 20, 40, 60 and 80 ms between them; an IOException on
            // the fifth attempt fails the filter and falls through to the outer catch.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // FileShare.ReadWrite lets another process or thread that has the file open
                    // keep it open while this append runs.
                    using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    fs.Write(bytes);
                    return;
                }
                catch (IOException) when (attempt < 4)
                {
                    Thread.Sleep(20 * (attempt + 1));
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Non-destructive view of the most recent in-window event.
    /// </summary>
    public static UpdateAttemptRecord? PeekLatest(TimeSpan within)
    {
        try
        {
            var path = LogPath();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            UpdateAttemptRecord? latest = null;
            // Every line is scanned and the greatest timestamp wins, so records restored out of
            // order after newer ones are still judged by time, not by position; unreadable lines
            // are skipped.
            foreach (var raw in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                try
                {
                    var record = JsonSerializer.Deserialize<UpdateAttemptRecord>(raw);
                    if (record is not null && (latest is null || record.AttemptedAtUtc > latest.AttemptedAtUtc))
                        latest = record;
                }
                catch
                {
                }
            }
            return latest is not null && DateTime.UtcNow - latest.AttemptedAtUtc <= within ? latest : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Records are written back one per line with their original timestamps, so a later drain picks
    /// them up again.
    /// </summary>
    public static void Restore(IEnumerable<UpdateAttemptRecord> records)
    {
        try
        {
            var path = LogPath();
            if (string.IsNullOrEmpty(path)) return;
            var sb = new StringBuilder();
            foreach (var record in records) sb.Append(JsonSerializer.Serialize(record)).Append('\n');
            // An empty batch returns before any write, so no empty log file is created.
            if (sb.Length == 0) return;
            File.AppendAllText(path, sb.ToString());
        }
        catch
        {
        }
    }

    public static List<UpdateAttemptRecord> DrainAndTruncate() => DrainAndTruncateFrom(LogPath());

    public static List<UpdateAttemptRecord> DrainAndTruncateFrom(string path)
    {
        var records = new List<UpdateAttemptRecord>();
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return records;

        // Move first: records appended concurrently land in a fresh file instead of being lost by a truncate.
        var drainPath = path + ".draining-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            File.Move(path, drainPath);
        }
        catch
        {
            // A failed move, for example because the file vanished or is locked, returns an empty
            // list and leaves the log where it is.
            return records;
        }

        try
        {
            var lines = File.ReadAllLines(drainPath);
            // Only the last 50 lines are parsed; with 120 lines, i starts at 70. Blank or
            // malformed lines among those still use up part of the 50.
            for (int i = Math.Max(0, lines.Length - MaxDrainRecords); i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (string.IsNullOrEmpty(line)) continue;
                try
                {
                    var record = JsonSerializer.Deserialize<UpdateAttemptRecord>(line);
                    if (record is not null) records.Add(record);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        finally
        {
            // The moved-aside file is deleted whether parsing worked or not, so from here on the
            // returned list is the only copy and the caller must Restore it to keep it.
            try { File.Delete(drainPath); } catch { }
        }
        return records;
    }

    private static string? TruncateDetail(string? detail)
    {
        if (string.IsNullOrEmpty(detail)) return detail;
        // Redaction runs before the 255-character cut, so a path that would be split by the cut is
        // still matched whole.
        detail = Redact(detail);
        return detail.Length <= 255 ? detail : detail[..255];
    }

    private static string Redact(string detail)
    {
        // URLs go first so their host and path are not picked up by the path and IP patterns
        // below.
        detail = Regex.Replace(detail, @"https?://\S+", @"<url>", RegexOptions.IgnoreCase);

        // Quoted paths are replaced before unquoted ones because only the quoted forms may contain
        // spaces; 'C:\Program Files\x' becomes '<path>' instead of leaving " Files\x" behind.
        detail = Regex.Replace(detail, @"'((?:[A-Za-z]:|\\\\|/)[^'\r\n]*)'", @"'<path>'");
        detail = Regex.Replace(detail, @"""((?:[A-Za-z]:|\\\\|/)[^""\r\n]*)""", @"""<path>""");

        // Unquoted UNC, drive-letter and /Users or /home paths stop at whitespace or a quote;
        // "C:\Users\a\b.exe failed" becomes "<path> failed".
        detail = Regex.Replace(detail, @"\\\\[^\s""']+", @"<path>");
        detail = Regex.Replace(detail, @"[A-Za-z]:[\\/][^\s""']*", @"<path>");
        detail = Regex.Replace(detail, @"/(?:Users|home)/\S+", @"<path>", RegexOptions.IgnoreCase);

        // Any dotted group of four 1-3 digit numbers is treated as an IPv4 address, whether or not
        // each part is at most 255.
        detail = Regex.Replace(detail, @"\b\d{1,3}(?:\.\d{1,3}){3}\b", @"<ip>");
        return RedactIdentityTokens(detail);
    }

    /// <summary>
    /// Built once per process: the user name, the profile folder's name and the machine name, each
    /// only if it has at least 3 characters.
    /// </summary>
    private static readonly Lazy<List<(string Token, string Replacement)>> IdentityTokens = new(() =>
    {
        var tokens = new List<(string, string)>();
        try
        {
            Add(Environment.UserName, @"<user>");
            Add(Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/')), @"<user>");
            Add(Environment.MachineName, @"<machine>");
        }
        catch
        {
        }
        // Duplicates are removed case-insensitively and the longest token is replaced first, so a
        // shorter token that is part of a longer one cannot split it before it is matched.
        return tokens.DistinctBy(t => t.Item1, StringComparer.OrdinalIgnoreCase).OrderByDescending(t => t.Item1.Length).ToList();

        void Add(string? value, string replacement)
        {
            if (!string.IsNullOrWhiteSpace(value) && value.Length >= 3) tokens.Add((value, replacement));
        }
    });

    private static string RedactIdentityTokens(string detail)
    {
        foreach (var (token, replacement) in IdentityTokens.Value)
            detail = Regex.Replace(detail, Regex.Escape(token), replacement, RegexOptions.IgnoreCase);
        return detail;
    }
}

public sealed class OptionalUpdateInfo
{
    public UpdateAvailability Availability { get; init; }
    public string? LatestVersion { get; init; }

    /// <summary>
    /// Availability is Current and LatestVersion stays null.
    /// </summary>
    public static OptionalUpdateInfo NoUpdate() => new() { Availability = UpdateAvailability.Current };
}

public sealed class UpdateManifest
{
    /// <summary>
    /// Fields absent from the manifest response stay at their defaults: empty strings and zero
    /// size.
    /// </summary>
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
}

public sealed class UpdateDownloadResult
{
    public bool Success { get; set; }
    public string? StagedPath { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Version { get; set; }
}

public partial class UpdateService
{
    private static readonly TimeSpan ShortRpcTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);

    private readonly HttpClient _http;
    private readonly string _apiBaseUrl;

    public UpdateService(string apiBaseUrl)
    {
        // The trailing slash is trimmed because every request appends "/api/..." to this base.
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        _http = CoreHttp.Shared;
    }

    /// <summary>
    /// Any failure (network error, non-2xx, malformed JSON, client newer than API) reads as "no update
    /// available" and lets the caller proceed.
    /// </summary>
    public async Task<OptionalUpdateInfo> CheckForOptionalUpdateAsync(CancellationToken ct = default)
    {
        try
        {
            // The linked source cancels on either the caller's token or the 15-second limit, and
            // either kind of cancellation lands in the catch below.
            using var rpcCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            rpcCts.CancelAfter(ShortRpcTimeout);

            var response = await _http.GetAsync($"{_apiBaseUrl}/api/update/version", rpcCts.Token);
            if (!response.IsSuccessStatusCode) return OptionalUpdateInfo.NoUpdate();

            var el = await response.Content.ReadFromJsonAsync<JsonElement>(rpcCts.Token);
            var minimumVersion = TryGetString(el, "minimumVersion");
            var latestVersion = TryGetString(el, "latestVersion");

            return ClassifyUpdateAvailability(AuthenticationService.ClientVersion, minimumVersion, latestVersion);
        }
        catch
        {
            return OptionalUpdateInfo.NoUpdate();
        }
    }

    /// <summary>
    /// Order of checks is deliberate: "client newer than published" (or an unparseable side) is Current and wins over the forced
    /// check, which it subsumes anyway since such a client is >= MinimumVersion.
    /// </summary>
    public static OptionalUpdateInfo ClassifyUpdateAvailability(string installedVersion, string? minimumVersion, string? latestVersion)
    {
        // An unparseable installed or latest version gives no update.
        if (!Version.TryParse(installedVersion, out var installed)) return OptionalUpdateInfo.NoUpdate();
        if (!Version.TryParse(latestVersion ?? "", out var latest)) return OptionalUpdateInfo.NoUpdate();
        // A two-part latest version ("1.3") is taken as its three-part form, which ToString(3) needs.
        if (latest.Build < 0) latest = new Version(latest.Major, latest.Minor, 0);
        if (installed >= latest) return OptionalUpdateInfo.NoUpdate();

        // A missing or unparseable minimum never forces an update. Example: installed 1.2.0,
        // latest "1.3", minimum 1.2.5 gives ForcedUpdate with "1.3.0"; with minimum 1.1 it is
        // OptionalUpdate.
        if (Version.TryParse(minimumVersion ?? "", out var minimum) && installed < minimum)
            return new OptionalUpdateInfo { Availability = UpdateAvailability.ForcedUpdate, LatestVersion = latest.ToString(3) };

        return new OptionalUpdateInfo { Availability = UpdateAvailability.OptionalUpdate, LatestVersion = latest.ToString(3) };
    }

    public async Task ReportUpdateEventsAsync(string steamId, CancellationToken ct = default)
    {
        // A blank id returns before draining, so the log stays on disk for a later call.
        if (string.IsNullOrWhiteSpace(steamId)) return;
        var drained = UpdateEventLog.DrainAndTruncate();
        if (drained.Count == 0) return;

        try
        {
            // The events are serialized first and then placed in the body as a JSON string value,
            // not as a nested array.
            var events = JsonSerializer.Serialize(drained);
            var body = JsonSerializer.Serialize(new { steamId, events });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync($"{_apiBaseUrl}/api/update/events", content, ct);
            // A non-success status or any exception appends the drained records back to the live
            // log, after anything written since the drain.
            if (!response.IsSuccessStatusCode) UpdateEventLog.Restore(drained);
        }
        catch
        {
            UpdateEventLog.Restore(drained);
        }
    }

    /// <summary>
    /// Null on any failure - callers treat this as "verification unavailable", not "no update". Never throws.
    /// </summary>
    public async Task<UpdateManifest?> GetUpdateManifestAsync(CancellationToken ct = default)
    {
        try
        {
            using var rpcCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            rpcCts.CancelAfter(ShortRpcTimeout);

            var response = await _http.GetAsync($"{_apiBaseUrl}/api/update/manifest", rpcCts.Token);
            if (!response.IsSuccessStatusCode) return null;

            var el = await response.Content.ReadFromJsonAsync<JsonElement>(rpcCts.Token);
            return new UpdateManifest
            {
                Version = TryGetString(el, "version") ?? "",
                Sha256 = TryGetString(el, "sha256") ?? "",
                SizeBytes = el.TryGetProperty("sizeBytes", out var size) ? size.GetInt64() : 0,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Same allow-list the API applies to the `v` query param.</summary>
    private static string SanitizeVersionTag(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return "unknown";
        // Only letters, digits, dots and dashes are kept. Runs of dots then collapse to one and
        // outer dots and dashes are trimmed: "v1..2 beta!" becomes "v1.2beta". An empty result
        // becomes "unknown" and the cap is 32 characters.
        var cleaned = new string(version.Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
        cleaned = Regex.Replace(cleaned, @"\.{2,}", ".").Trim('.', '-');
        if (cleaned.Length == 0) return "unknown";
        return cleaned.Length <= 32 ? cleaned : cleaned[..32];
    }

    /// <summary>
    /// Deletes every "*.new.partial" file in the executable's folder whose name starts with the
    /// executable's file name and a dot, apart from keepPath. For "ZalvaDex.exe" it removes
    /// "ZalvaDex.exe.1.4.0.new.partial" but not "Other.exe.new.partial".
    /// </summary>
    private static void PurgeStalePartials(string currentExe, string keepPath)
    {
        try
        {
            var dir = Path.GetDirectoryName(currentExe);
            if (string.IsNullOrEmpty(dir)) return;
            var exeName = Path.GetFileName(currentExe) + ".";
            foreach (var partial in Directory.EnumerateFiles(dir, "*.new.partial"))
            {
                // Both name comparisons ignore case.
                if (string.Equals(partial, keepPath, StringComparison.OrdinalIgnoreCase)) continue;
                if (Path.GetFileName(partial).StartsWith(exeName, StringComparison.OrdinalIgnoreCase))
                    SafeDelete(partial);
            }
        }
        catch
        {
        }
    }

    private static void SafeDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// The message is logged with the current client version, and the detail is redacted and capped
    /// only in the log. The returned ErrorMessage keeps the full text.
    /// </summary>
    private static UpdateDownloadResult Fail(string message, UpdateOutcome outcome, string? version = null)
    {
        UpdateEventLog.Append(outcome, AuthenticationService.ClientVersion, version, message);
        return new UpdateDownloadResult { Success = false, ErrorMessage = message, Version = version };
    }

    /// <summary>
    /// JsonElement.GetString throws when the property holds neither a string nor null, and
    /// TryGetProperty throws on a non-object, so callers call this inside a try.
    /// </summary>
    private static string? TryGetString(JsonElement el, string property)
        => el.TryGetProperty(property, out var v) ? v.GetString() : null;
}
