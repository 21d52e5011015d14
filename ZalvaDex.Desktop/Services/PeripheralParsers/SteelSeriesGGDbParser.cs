/*
 * Reads SteelSeries GG/Engine SQLite `database.db` files found under a folder and derives three
 * results from one pass: the active mouse DPI and polling rate, a hall-effect keyboard line, and a
 * per-device summary of the stored settings JSON. ScanAll walks the candidate files, putting those
 * under an `engine` folder first, and opens each through a read-only copy. It keeps the first
 * mouse config and the first hall-effect line it finds, and certifies the binding store from the
 * first file whose device rows read cleanly. The result is memoized against a path/timestamp/size
 * signature, so TryParse, DetectHallEffectKeyboard and ExtractBindings on unchanged files reuse
 * one scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZalvaDex.Core.Models;
using Microsoft.Data.Sqlite;

namespace ZalvaDex.Desktop.Services.PeripheralParsers;

/// <summary>
/// Parser for the SteelSeries GG / Engine database.db.
/// Reads the live mouse config (DPI, polling rate) from the <c>configurations</c> table joined to <c>devices</c>.
///
/// JSON keys read from the settings column:
///   raw_cpi: {"level1": 800}
///   batch_resolution: {"resolution_1": 70, "num_cpi_levels": 1, "active_level_index": 0}
///   polling_rate: {"hz": 1000}
/// </summary>
internal sealed class SteelSeriesGGDbParser : IPeripheralParser
{
    /// <summary>
    /// Caps the device entries ReadDeviceRows collects per database; rows skipped for empty or
    /// oversized settings do not count toward it.
    /// </summary>
    private const int MaxDevices = 32;
    /// <summary>
    /// Caps the top-level setting keys PopulateShape records per device; later keys, their sizes
    /// and SOCD readings are dropped.
    /// </summary>
    private const int MaxKeysPerDevice = 64;

    public string VendorName => "SteelSeries GG";

    /// <summary>
    /// Case-insensitive prefix match, so both the GG and the older Engine software names route
    /// here.
    /// </summary>
    public bool HandlesSoftware(string software) =>
        software.StartsWith("SteelSeries GG", StringComparison.OrdinalIgnoreCase) ||
        software.StartsWith("SteelSeries Engine", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Top-level keys of a hall-effect <c>settings</c> blob. Any one present marks the profile real.
    /// </summary>
    private static readonly string[] HallEffectSettingsKeys =
        ["hall_thresholds", "rapid_trigger_sensitivity", "second_actuation_thresholds"];

    /// <summary>
    /// Settings-blob marker for a configured SteelSeries hall-effect profile. Returns the 'a+b' label of the
    /// present keys in probed order, or null.
    /// </summary>
    internal static string? HallEffectMarker(string? settingsJson)
    {
        // Null or empty input returns null before any parse is attempted.
        if (string.IsNullOrEmpty(settingsJson))
        {
            return null;
        }

        try
        {
            // Any parse failure falls to the catch and yields null rather than propagating,
            // because this is called once per row while scanning.
            using var doc = JsonDocument.Parse(settingsJson, SafeFileIngest.JsonOptions);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) { return null; }

            // Keys are tested in array order, not file order, so
            // {"second_actuation_thresholds":1,"hall_thresholds":2} yields
            // "hall_thresholds+second_actuation_thresholds".
            var present = HallEffectSettingsKeys.Where(k => doc.RootElement.TryGetProperty(k, out _)).ToList();
            return present.Count > 0 ? string.Join("+", present) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shares the memoized scan with TryParse and ExtractBindings, so calling all three for one
    /// path reads the databases once.
    /// </summary>
    public string? DetectHallEffectKeyboard(string path) => ScanAll(path).HeDetail;

    /// <summary>
    /// Combined result of one ScanAll: the first mouse config, the first hall-effect line and the
    /// binding store with its status.
    /// </summary>
    private sealed record GgScan(MouseConfig? Mouse, string? HeDetail, VendorBindingStore Store);

    /// <summary>
    /// Result of reading a single database copy, before ScanAll merges it into the running totals.
    /// </summary>
    private sealed record GgOne(MouseConfig? Mouse, string? HeDetail, GgRows Rows);

    /// <summary>
    /// TablesPresent false means the schema lacks either table; a non-null ReadError means the row
    /// query threw, and Devices is then empty.
    /// </summary>
    private sealed record GgRows(bool TablesPresent, List<VendorDeviceSettings> Devices, string? ReadError);

    /// <summary>
    /// Last scan, keyed by the path/timestamp/size signature of the database files it read.
    /// Only files named <c>database.db</c> are recognised; those under an <c>engine</c> folder come first.
    /// </summary>
    private (string Sig, GgScan Scan)? _memo;
    private readonly object _memoLock = new();

    private GgScan ScanAll(string path)
    {
        // OrderByDescending on a bool puts `engine` paths first, and its stable sort keeps
        // discovery order within each group; slashes are normalised so both separator styles
        // match.
        var dbs = SafeFileIngest.EnumerateFilesSafe(path, "database.db")
            .OrderByDescending(d => d.Replace('/', '\\')
                .Contains("\\engine\\", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var sig = string.Join("|", dbs.Select(d =>
        {
            // If the file cannot be stat'ed, the bare path stands in for its entry, so such a file
            // still affects the signature only by name.
            try { var cfi = new FileInfo(d); return $"{d}:{cfi.LastWriteTimeUtc.Ticks}:{cfi.Length}"; }
            catch { return d; }
        }));

        lock (_memoLock)
        {
            // A cache hit needs the same files in the same order with the same write times and
            // lengths; any change triggers a full rescan.
            if (_memo is { } m && m.Sig == sig) { return m.Scan; }
        }

        MouseConfig? mouse = null;
        string? he = null;
        var store = new VendorBindingStore
        {
            Vendor = VendorName,
            ScannedAt = DateTime.UtcNow
        };
        var certified = false;
        // Every loop path that does not certify overwrites this, so store_absent survives only
        // when no database.db was found at all, and otherwise the status names the last failing
        // candidate.
        var failure = "store_absent";              // presence-scan contract: absence names the cause
        string? failureDetail = dbs.Count == 0
            ? "no database.db under " + path
            : null;
        foreach (var candidate in dbs)
        {
            // Once the store is certified and both the mouse and hall-effect results are found,
            // later databases could add nothing, so the loop stops early.
            if (mouse != null && he != null && certified)
            {
                break;            // everything the artifact carries is in hand; more files change nothing
            }

            long size;
            try { size = new FileInfo(candidate).Length; }
            catch (Exception e)
            {
                failure = "store_unreadable";
                failureDetail = Path.GetFileName(candidate) + ": " + PeripheralScannerService.Describe(e);
                continue;
            }

            // Oversized files are skipped before any copy is made, and the same cap is passed to
            // the copy helper below.
            if (size > SafeFileIngest.MaxSqliteBytes)
            {
                failure = "store_oversize";
                failureDetail = $"{candidate} is {size} bytes, over the {SafeFileIngest.MaxSqliteBytes} cap";
                continue;
            }

            var one = SafeFileIngest.WithReadOnlySqliteCopy(candidate, conn =>
            {
                if (!TablesPresent(conn))
                {
                    // Without both tables, none of the three queries can run, so the file
                    // contributes nothing but the tables_missing status.
                    return new GgOne(null, null, new GgRows(false, [], null));
                }

                var rows = TryReadDeviceRows(conn);
                return new GgOne(ExtractMouseConfig(conn), ScanForHallEffectKeyboard(conn), rows);
            }, SafeFileIngest.MaxSqliteBytes);
            // A null result from the copy helper is treated as a failed copy or open of this
            // candidate.
            if (one == null)
            {
                failure = "store_unreadable";
                failureDetail = candidate + ": copy or open failed";
                continue;
            }

            if (mouse == null && one.Mouse != null)
            {
                // The mouse config is stamped with the file it came from, and only the first file
                // yielding one is kept.
                one.Mouse.SourceFile = candidate;
                mouse = one.Mouse;
            }

            if (he == null && !string.IsNullOrEmpty(one.HeDetail))
            {
                he = one.HeDetail;
            }

            // After certification, later files are read only to fill in a missing mouse or
            // hall-effect result; their row problems no longer change the status.
            if (certified) { continue; }

            if (!one.Rows.TablesPresent)
            {
                failure = "tables_missing";
                failureDetail = candidate + ": no configurations/devices tables";
                continue;
            }

            if (one.Rows.ReadError != null)
            {
                failure = "rows_unreadable";
                failureDetail = candidate + ": " + one.Rows.ReadError;
                continue;
            }

            if (one.Rows.Devices.Count == 0)
            {
                failure = "no_connected_devices";
                failureDetail = candidate + ": tables present, no device rows";
                continue;
            }

            // The first file with readable, non-empty device rows certifies the store; Status,
            // SourceFile, size and Devices all come from that one file.
            store.Status = "ok";
            store.SourceFile = candidate;
            store.SourceSizeBytes = size;
            store.Devices = one.Rows.Devices;
            certified = true;
        }

        if (!certified)
        {
            store.Status = failure;
            store.StatusDetail = failureDetail;
        }

        var scan = new GgScan(mouse, he, store);
        // Memoized so TryParse, DetectHallEffectKeyboard and ExtractBindings on unchanged files
        // share one read of the database.
        lock (_memoLock) { _memo = (sig, scan); }
        return scan;
    }

    /// <summary>
    /// First connected device whose settings blob carries a hall-effect marker, as a display line.
    /// </summary>
    private string? ScanForHallEffectKeyboard(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Only connected devices are considered (non-null, non-zero connected_product_id), but,
        // unlike ExtractMouseConfig, configurations need not be active.
        cmd.CommandText = """
              SELECT d.full_name, c.settings
              FROM configurations c JOIN devices d ON d.id = c.device_id
              WHERE c.settings IS NOT NULL
                AND d.connected_product_id IS NOT NULL AND d.connected_product_id != 0
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var name = r.IsDBNull(0) ? null : r.GetString(0);
            var settings = r.IsDBNull(1) ? null : r.GetString(1);
            // Cells over 16 Mi characters are skipped unparsed, the same limit the other two
            // queries apply.
            if (string.IsNullOrEmpty(settings) || settings.Length > 16 * 1024 * 1024) { continue; }

            var marker = HallEffectMarker(settings);
            if (marker != null)
            {
                // Rows without a device name are labelled "keyboard"; the result reads like
                // "SteelSeries GG: Apex (hall_thresholds)".
                return $"{VendorName}: {name ?? "keyboard"} ({marker})";
            }
        }

        return null;
    }

    public MouseConfig? TryParse(string path) => ScanAll(path).Mouse;

    /// <summary>
    /// Every settings-bearing configuration row, with its device name, connection and active flags and the
    /// shape of its settings JSON.
    /// </summary>
    public VendorBindingStore ExtractBindings(string path) => ScanAll(path).Store;

    private static bool TablesPresent(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('configurations','devices')";
        // Table names are unique within the schema, so a count of 2 means both configurations and
        // devices exist.
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) >= 2;
    }

    private static GgRows TryReadDeviceRows(SqliteConnection conn)
    {
        // A query failure becomes a ReadError with TablesPresent true, which ScanAll reports as
        // rows_unreadable instead of aborting the scan.
        try { return ReadDeviceRows(conn); }
        catch (Exception e) { return new GgRows(true, [], PeripheralScannerService.Describe(e)); }
    }

    private static GgRows ReadDeviceRows(SqliteConnection conn)
    {
        var devices = new List<VendorDeviceSettings>();
        using var cmd = conn.CreateCommand();
        // Unlike the other two queries, this one keeps disconnected devices and inactive
        // configurations and records both facts as flags.
        cmd.CommandText = """
              SELECT d.full_name, d.connected_product_id, c.active, c.settings
              FROM configurations c JOIN devices d ON d.id = c.device_id
              WHERE c.settings IS NOT NULL
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read() && devices.Count < MaxDevices)
        {
            var settings = r.IsDBNull(3) ? null : r.GetString(3);
            if (string.IsNullOrEmpty(settings) || settings.Length > 16 * 1024 * 1024) { continue; }

            var entry = new VendorDeviceSettings
            {
                DeviceName = r.IsDBNull(0) ? null : r.GetString(0),
                Connected = !r.IsDBNull(1) && r.GetInt64(1) != 0,
                ConfigActive = !r.IsDBNull(2) && r.GetInt64(2) != 0,
                SettingsBytes = settings.Length
            };
            // Shape is filled before the entry is added, so even a corrupt settings cell still
            // contributes a device row with its name, flags and byte length.
            PopulateShape(entry, settings);
            devices.Add(entry);
        }

        return new GgRows(true, devices, null);
    }

    internal static void PopulateShape(VendorDeviceSettings entry, string settingsJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(settingsJson, SafeFileIngest.JsonOptions);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (entry.SettingKeys.Count >= MaxKeysPerDevice)
                {
                    break;
                }

                entry.SettingKeys.Add(prop.Name);
                // Arrays record their length and objects their property count; scalar values
                // record only the key name.
                if (prop.Value.ValueKind == JsonValueKind.Array)
                {
                    entry.CollectionSizes[prop.Name] = prop.Value.GetArrayLength();
                }
                else if (prop.Value.ValueKind == JsonValueKind.Object)
                {
                    entry.CollectionSizes[prop.Name] = prop.Value.EnumerateObject().Count();
                }

                // SOCD toggle keys also get a parsed reading, alongside the key name recorded
                // above.
                if (VendorSettingReading.IsSocdToggleKey(prop.Name))
                {
                    entry.SocdSettingReadings.Add(VendorSettingReading.Read(prop.Name, prop.Value));
                }
            }
        }
        catch
        {
            // One corrupt cell keeps the other devices' rows; keys read before the failure are kept.
        }
    }

    private MouseConfig? ExtractMouseConfig(SqliteConnection conn)
    {
        // JOIN against devices: only active configurations of connected devices (non-zero
        // connected_product_id) are considered.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
              SELECT d.full_name, c.settings
              FROM configurations c JOIN devices d ON d.id = c.device_id
              WHERE c.active = 1 AND c.settings IS NOT NULL
                AND d.connected_product_id IS NOT NULL AND d.connected_product_id != 0
            """;
        // The first row with a CPI wins; otherwise the first row that yielded any config is returned.
        using var r = cmd.ExecuteReader();
        MouseConfig? reportedOnly = null;
        while (r.Read())
        {
            var deviceName = r.IsDBNull(0) ? null : r.GetString(0);
            var settings = r.IsDBNull(1) ? null : r.GetString(1);
            if (string.IsNullOrEmpty(settings) || settings.Length > 16 * 1024 * 1024) { continue; }

            MouseConfig? parsed;
            // A malformed settings cell skips its row alone; the other rows are still read.
            try { parsed = ParseMouseSettings(settings, deviceName); }
            catch { continue; }
            if (parsed == null)
            {
                continue;
            }

            if (parsed.Cpi.HasValue)
            {
                // A row with a CPI returns at once, so later rows are never parsed.
                return parsed;
            }

            reportedOnly ??= parsed;
        }

        return reportedOnly;
    }

    private MouseConfig? ParseMouseSettings(string settingsJson, string? deviceName)
    {
        // This parse is not caught here; ExtractMouseConfig skips the row whose cell fails it.
        using var doc = JsonDocument.Parse(settingsJson, SafeFileIngest.JsonOptions);
        var root = doc.RootElement;
        // A non-object root returns null, and ExtractMouseConfig then moves on to the next row.
        if (root.ValueKind != JsonValueKind.Object) { return null; }

        var hasRawCpi = root.TryGetProperty("raw_cpi", out var rawCpi);
        var hasBatch = root.TryGetProperty("batch_resolution", out var batch);
        var hasPolling = root.TryGetProperty("polling_rate", out var polling);

        // Settings without any of the three mouse keys belong to another kind of device, so
        // returning null lets the row be skipped.
        if (!hasRawCpi && !hasBatch && !hasPolling) { return null; }

        var config = new MouseConfig
        {
            Vendor = VendorName,
            Model = deviceName,
            ParsedAt = DateTime.UtcNow
        };

        // The polling rate is taken only when hz is an integer from 100 to 10000; otherwise
        // PollingHz stays null.
        if (hasPolling && polling.ValueKind == JsonValueKind.Object &&
            polling.TryGetProperty("hz", out var hz) &&
            hz.ValueKind == JsonValueKind.Number && hz.TryGetInt32(out var hzValue) && hzValue is >= 100 and <= 10000)
        {
            config.PollingHz = hzValue;
        }

        // batch_resolution is consulted only when raw_cpi is absent or not an object; an object
        // raw_cpi without a usable value leaves Cpi null and is not backed up by batch.
        if (hasRawCpi && rawCpi.ValueKind == JsonValueKind.Object)
        {
            // raw_cpi.level1 is the active CPI directly; without level1 the first integer property
            // in file order is used.
            int? cpiStage = null;
            if (rawCpi.TryGetProperty("level1", out var l1) && l1.ValueKind == JsonValueKind.Number && l1.TryGetInt32(out var s))
            {
                cpiStage = s;
            }
            else
            {
                foreach (var prop in rawCpi.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var anyStage))
                    {
                        cpiStage = anyStage;
                        break;
                    }
                }
            }

            // Values outside 100 to 30000 are dropped, so {"level1": 50} leaves Cpi null.
            if (cpiStage is { } cpiValue && cpiValue is >= 100 and <= 30000)
            {
                config.Cpi = cpiValue;
            }
        }
        else if (hasBatch && batch.ValueKind == JsonValueKind.Object)
        {
            // resolution_N values are CPI in HUNDREDS for the active level.
            // Example: {"resolution_1": 70, "num_cpi_levels": 1, "active_level_index": 0} → active 7000 DPI.
            var activeIdx = batch.TryGetProperty("active_level_index", out var ai) && ai.ValueKind == JsonValueKind.Number && ai.TryGetInt32(out var idx) ? idx : 0;
            // With active_level_index 0 this builds "resolution_1"; a missing index defaults to 0.
            var activeLevel = $"resolution_{activeIdx + 1:D1}";
            var numLevels = batch.TryGetProperty("num_cpi_levels", out var nl) && nl.ValueKind == JsonValueKind.Number && nl.TryGetInt32(out var n) ? n : 0;
            var totalLevels = 0;
            foreach (var prop in batch.EnumerateObject())
            {
                if (prop.Name.StartsWith("resolution_", StringComparison.Ordinal) &&
                    prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var idNum))
                {
                    // This takes the largest resolution_* value, not the largest suffix: in the
                    // example above totalLevels becomes 70.
                    totalLevels = Math.Max(totalLevels, idNum);
                }
            }

            if (batch.TryGetProperty(activeLevel, out var res) && res.ValueKind == JsonValueKind.Number && res.TryGetInt32(out var resolution))
            {
                config.AdditionalProperties["cpi_stage_value"] = resolution.ToString();
                var cpi = resolution * 100;
                // Worked example: resolution_1 = 70, num_cpi_levels = 1, so 70 > 1 and cpi 7000
                // lies in range, giving Cpi 7000; when the check fails, cpi_stage_value is still
                // recorded.
                if (totalLevels > numLevels && cpi is >= 100 and <= 30000)
                {
                    config.Cpi = cpi;
                    config.AdditionalProperties["cpi_source"] = "batch_resolution (CPI in hundreds)";
                }
            }

            // TryAdd keeps the hundreds label when the CPI was set; otherwise the indeterminate
            // label is added, so a batch-bearing config is never empty here.
            config.AdditionalProperties.TryAdd("cpi_source", "batch_resolution (indeterminate; raw DPI unavailable)");
        }

        // Returns null only when nothing at all was gathered, for example an invalid polling rate
        // together with a raw_cpi that gave no CPI.
        if (config.Cpi == null && config.PollingHz == null && config.AdditionalProperties.Count == 0)
        {
            return null;
        }

        if (config.Cpi == null)
        {
            // The config is marked partial whenever the CPI is missing; a reason is given only
            // when batch_resolution was present.
            config.MarkPartial(hasBatch ? "batch_resolution indeterminate, no raw_cpi" : null);
        }

        return config;
    }
}
