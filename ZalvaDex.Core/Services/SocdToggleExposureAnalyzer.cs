using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// What the cancellation scan found about the null-cancellation setting in a bundle's vendor store.
/// </summary>
public enum SocdToggleExposure
{
    /// <summary>A readable store was present and carried a null-cancellation key. This is all the session
    /// proved — <see cref="SocdToggleFinding.Enabled"/> says whether it was on, and may be unresolved.</summary>
    Exposed = 2,

    /// <summary>A readable store was present and no device in it carried a null-cancellation key. That is
    /// not a measurement of the toggle.</summary>
    NoToggleKey = 1,

    /// <summary>No readable store was available at all. This is UNKNOWN — never a finding that the board
    /// is clean or dirty.</summary>
    NoReadableStore = 0,
}

/// <summary>
/// Reports the raw null-cancellation reading taken from the vendor stores. It decides nothing and grades
/// nothing — whether exposure is a defect is the review tool's judgment.
/// </summary>
public readonly record struct SocdToggleFinding(
    SocdToggleExposure State,
    IReadOnlyList<string> Devices,
    bool AnyConnected,
    bool? Enabled = null)
{
    /// <summary>Human-readable summary of the finding.</summary>
    public string Describe()
    {
        return State switch
        {
            SocdToggleExposure.Exposed => $"{string.Join("; ", Devices)} — " +
                (Enabled is true ? "the vendor store has null-cancellation switched ON for this board (the store's saved setting, not a query of the board's firmware)" :
                 Enabled is false ? "the vendor store has null-cancellation switched OFF for this board (the store's saved setting, not a query of the board's firmware)" :
                 // A key is present but no toggle's value could be decoded. That is not "off" — it is
                 // not a reading at all.
                 "the toggle's VALUE could not be resolved, so whether it is on is UNKNOWN for this session — " +
                 "this is NOT a reading that it is off") +
                (AnyConnected ? "" : " (no such device connected when the store was read)"),

            SocdToggleExposure.NoToggleKey => "vendor store readable, no null-cancellation key on any device — not a measurement of the toggle",

            // No readable store means no exposure statement in either direction — never clean by omission.
            _ => "no readable vendor store",
        };
    }
}

/// <summary>
/// Collects, from the readable vendor stores, every device that carries a null-cancellation key and
/// whether any of those keys reads ON.
/// </summary>
public static class SocdToggleExposureAnalyzer
{
    /// <summary>
    /// The toggle key set is this exact predicate, never a second list of key names.
    /// </summary>
    private static bool IsToggleKey(string key)
        => VendorSettingReading.IsSocdToggleKey(key);

    public static SocdToggleFinding Analyze(SessionData? session)
    {
        if (session == null)
            return new(SocdToggleExposure.NoReadableStore, Array.Empty<string>(), AnyConnected: false);

        // A missing peripheral scan reaches the list overload as null and reports NoReadableStore.
        return Analyze(session.PeripheralScan?.BindingStores);
    }

    public static SocdToggleFinding Analyze(IReadOnlyList<VendorBindingStore>? stores)
    {
        // An empty list is treated the same as a missing scan, never as a readable store with no
        // key.
        if (stores is null || stores.Count == 0)
            return new(SocdToggleExposure.NoReadableStore, Array.Empty<string>(), AnyConnected: false);

        var exposed = new List<string>();
        var anyConnected = false;
        var anyReadableStore = false;
        var anyOn = false;
        var anyResolved = false;

        foreach (var store in stores)
        {
            // A store that did not confidently read the board back proves nothing.
            if (!string.Equals(store.Status, "ok", StringComparison.Ordinal)) continue;

            anyReadableStore = true;

            foreach (var device in store.Devices)
            {
                // Keys are sorted ordinally so the device's description lists them in a stable
                // order whatever order the store held them in.
                var keys = device.SettingKeys.Where(IsToggleKey).OrderBy(k => k, StringComparer.Ordinal).ToList();
                if (keys.Count == 0) continue;               // this board proved no toggle — not a finding

                // Exposure on a board that is not connected right now cannot be attributed to this
                // session's board.
                if (device.Connected) anyConnected = true;

                // The projection is lazy and runs inside string.Join on the next line, so
                // anyResolved and anyOn are updated there, before the loop moves on.
                var described = keys.Select(k =>
                {
                    var size = device.CollectionSizes.TryGetValue(k, out var n) ? $"[{n}]" : "";
                    // Readings are matched case-insensitively, while the key list above came from
                    // the store's own spelling; a reading whose key differs only in case still
                    // attaches to that key.
                    var reading = device.SocdSettingReadings.FirstOrDefault(
                        r => string.Equals(r.Key, k, StringComparison.OrdinalIgnoreCase));
                    if (reading is null) return k + size;
                    var state = reading.Enabled switch { true => "=ON", false => "=OFF", _ => $"=unresolved({reading.Shape})" };
                    // Only a decoded reading counts: an unresolved reading leaves anyResolved
                    // untouched, so one board reading OFF plus one unresolved yields Enabled
                    // false, not unknown.
                    if (reading.Enabled is { } enabled)
                    {
                        anyResolved = true;
                        anyOn |= enabled;
                    }
                    return k + size + state;
                });
                exposed.Add($"{store.Vendor}/{device.DeviceName ?? "unnamed device"}" +
                            (device.Connected ? " (connected)" : " (not connected)") + ": " + string.Join(", ", described));
            }
        }

        // Any exposed device wins over the store flags; Enabled stays null unless at least one
        // reading decoded, so "no value" never becomes "off".
        if (exposed.Count > 0)
            return new(SocdToggleExposure.Exposed, exposed, anyConnected, anyResolved ? anyOn : null);

        // Every store failed its status check, so nothing was read even though stores were
        // supplied.
        if (!anyReadableStore)
            return new(SocdToggleExposure.NoReadableStore, Array.Empty<string>(), AnyConnected: false);

        return new(SocdToggleExposure.NoToggleKey, Array.Empty<string>(), AnyConnected: false);
    }
}
