using System.IO;
using ZalvaDex.Core.Models;
using Microsoft.Data.Sqlite;

namespace ZalvaDex.Desktop.Services.PeripheralParsers;

// G HUB's Software\...\G HUB DB is a SQLite store (`data` table: `_id` INTEGER
// PRIMARY KEY, `file` BLOB). Newer G HUB installs persist the same settings JSON
// that legacy installs wrote to G HUB Settings\settings.json, encoded as UTF-8
// BLOBs in the `file` column. The parser reads the most recent row and hands its
// contents to the JSON parser.
internal sealed class LogitechGHubDbParser : IPeripheralParser
{
    public string VendorName => "Logitech G HUB";

    /// <summary>
    /// Must stay disjoint from the JSON parser's claim: that one rejects names ending in " DB",
    /// this one requires them.
    /// </summary>
    public bool HandlesSoftware(string software) =>
        software.EndsWith(" DB", StringComparison.OrdinalIgnoreCase) &&
        software.StartsWith("Logitech GHUB", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Guards the memo tuple; TryParse and DetectHallEffectKeyboard may run on different threads
    /// against one instance.
    /// </summary>
    private readonly object _memoLock = new();

    // Per-instance memo keyed on path+mtime+size. TryParse and
    // DetectHallEffectKeyboard are called back-to-back per DB path; without the
    // memo that would double all file I/O, SQL and UTF-8 decoding.
    private (string Key, DbScan Value)? _memo;

    public MouseConfig? TryParse(string path) => ScanAll(path).Mouse;

    public string? DetectHallEffectKeyboard(string path)
    {
        var analog = ScanAll(path).AnalogKeyboard;
        return analog is not null ? $"{VendorName}: {analog}" : null;
    }

    // One SQLite read per distinct file state; TryParse + DetectHallEffectKeyboard
    // are called back-to-back with the same path.
    private DbScan ScanAll(string path)
    {
        string key;
        try
        {
            var fi = new FileInfo(path);
            // Key changes whenever the file is rewritten or resized, so a stale memo is never
            // returned after G HUB saves new settings.
            key = $"{path}:{fi.LastWriteTimeUtc.Ticks}:{fi.Length}";
        }
        catch
        {
            key = path;   // unreadable; the WithReadOnlySqliteCopy below reports null too
        }
        // Only the last scanned path is remembered; alternating paths miss every time.
        lock (_memoLock) { if (_memo is var m && m.HasValue && m.Value.Key == key) return m.Value.Value; }

        // SafeFileIngest.WithReadOnlySqliteCopy runs the body against a connection
        // to a private copy of the database (copy size capped at 256 MiB). Blobs
        // that are empty or larger than 16 MiB are rejected.
        var settingsJson = SafeFileIngest.WithReadOnlySqliteCopy(path, conn =>
        {
            using var cmd = conn.CreateCommand();
            // Highest _id is taken as the newest settings snapshot; older rows are ignored.
            cmd.CommandText = "SELECT file FROM data ORDER BY _id DESC LIMIT 1";
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            // A NULL blob yields no data rather than an invalid cast on the next line.
            if (r.IsDBNull(0)) return null;
            var bytes = (byte[])r["file"];
            // Same 16 MiB ceiling as the JSON parser's file read, so both sources accept the same
            // document sizes.
            if (bytes.Length == 0 || bytes.Length > SafeFileIngest.MaxConfigBytes) return null;
            return System.Text.Encoding.UTF8.GetString(bytes);
        }, SafeFileIngest.MaxSqliteBytes);

        MouseConfig? parsed = null;
        if (settingsJson is not null)
        {
            try
            {
                // The DB path is passed as SourceFile so the record points at the store, not at a
                // settings.json.
                parsed = LogitechGHubJsonParser.ParseSettingsJson(settingsJson, path);
            }
            catch
            {
                // Malformed JSON in the blob: no mouse config from this store.
            }
        }

        // Analog detail is computed from the raw text independently, so a blob that fails mouse
        // parsing can still report a keyboard.
        var result = new DbScan(parsed, settingsJson is null ? null : LogitechGHubJsonParser.AnalogKeyboardDetail(settingsJson));
        // Failed and empty scans are memoized too, so an unchanged unreadable file isn't reread.
        lock (_memoLock) _memo = (key, result);
        return result;
    }

    private sealed record DbScan(MouseConfig? Mouse, string? AnalogKeyboard);
}
