namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Lightweight user preference store. Uses a JSON file at %LocalAppData%\ZalvaDex\preferences.json.
/// Thread-safe via a simple lock.
/// </summary>
public static class UserPreferences
{
    private static readonly object Gate = new();

    /// <summary>
    /// Evaluated on every access, so a change to the environment variable takes effect on the next
    /// read or write.
    /// </summary>
    private static string PreferencesPath
    {
        get
        {
            // Environment override for the preference file location.
            var overridePath = Environment.GetEnvironmentVariable("ELLEREL_AC_PREFS_PATH");
            if (!string.IsNullOrEmpty(overridePath))
            {
                return overridePath;
            }
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalvaDex", "preferences.json");
        }
    }

    public static string? GetDismissedUpdateVersion()
        => Read(p => p?.DismissedUpdateVersion);

    public static void SetDismissedUpdateVersion(string? version)
        => Mutate(p => p.DismissedUpdateVersion = version);

    /// <summary>
    /// Whether cursor capture is disabled. Defaults to true (disabled): a player
    /// must actively opt back INTO cursor capture.
    /// </summary>
    public static bool GetDisableCursorCapture()
        => Read(p => p?.DisableCursorCapture ?? true);

    public static void SetDisableCursorCapture(bool disabled)
        => Mutate(p => p.DisableCursorCapture = disabled);

    public static DateTime? GetAcknowledgedBundleLossUtc()
        => Read(p => p?.AcknowledgedBundleLossUtc is { } utc
            ? (utc.Kind == DateTimeKind.Utc ? utc : utc.ToUniversalTime())
            : (DateTime?)null);

    public static void SetAcknowledgedBundleLossUtc(DateTime utc)
        => Mutate(p => p.AcknowledgedBundleLossUtc = utc);

    // SnapTapAdvisoryState / AcknowledgedSnapTapAdvisory are string-typed (not a closed enum) so an
    // unrecognized value written by a newer version does not fail deserialization of the whole file.

    public static string? GetSnapTapAdvisoryState()
        => Read(p => p?.SnapTapAdvisoryState);

    public static void SetSnapTapAdvisoryState(string? state)
        => Mutate(p => p.SnapTapAdvisoryState = state);

    public static string? GetAcknowledgedSnapTapAdvisory()
        => Read(p => p?.AcknowledgedSnapTapAdvisory);

    public static void SetAcknowledgedSnapTapAdvisory(string? token)
        => Mutate(p => p.AcknowledgedSnapTapAdvisory = token);

    // ----- Implementation -----

    private sealed class PreferencesData
    {
        public string? DismissedUpdateVersion { get; set; }
        public DateTime? AcknowledgedBundleLossUtc { get; set; }
        public string? SnapTapAdvisoryState { get; set; }
        public string? AcknowledgedSnapTapAdvisory { get; set; }

        // Default true (disabled) — a player must actively opt back INTO cursor
        // capture (see GetDisableCursorCapture above).
        public bool DisableCursorCapture { get; set; } = true;
    }

    private static T? Read<T>(Func<PreferencesData?, T?> project)
    {
        // Reads take the same lock as writes, so a read never sees a half-finished
        // read-modify-write.
        lock (Gate)
        {
            return project(Load());
        }
    }

    private static void Mutate(Action<PreferencesData> apply)
    {
        lock (Gate)
        {
            // A missing or unparsable file starts from defaults, and saving then replaces it,
            // dropping whatever was unreadable.
            var prefs = Load() ?? new PreferencesData();
            apply(prefs);
            Save(prefs);
        }
    }

    private static PreferencesData? Load()
    {
        try
        {
            if (!File.Exists(PreferencesPath)) return null;
            var json = File.ReadAllText(PreferencesPath);
            // A file containing the JSON literal null also deserializes to null and is treated
            // like a missing file.
            return System.Text.Json.JsonSerializer.Deserialize<PreferencesData>(json);
        }
        catch
        {
            // Corrupt JSON or an I/O error reads as "no preferences", so every getter falls back
            // to its default.
            return null;
        }
    }

    private static void Save(PreferencesData prefs)
    {
        try
        {
            // The override path is used as given; its parent directory is created when missing, as
            // the default one is.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(PreferencesPath))!);
            var json = System.Text.Json.JsonSerializer.Serialize(prefs);
            File.WriteAllText(PreferencesPath, json);
        }
        catch
        {
            // Best-effort: preference persistence failure should not break the app.
        }
    }
}
