using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

public class VendorBindingStore
{
    public string Vendor { get; set; } = "";
    /// <summary>
    /// Defaults to "store_absent", so a record that no reader filled in reports no store rather
    /// than an empty one.
    /// </summary>
    public string Status { get; set; } = "store_absent";
    public string? StatusDetail { get; set; }
    public string? SourceFile { get; set; }
    public long SourceSizeBytes { get; set; }
    public DateTime ScannedAt { get; set; }

    public List<VendorDeviceSettings> Devices { get; set; } = new();
}

public class VendorDeviceSettings
{
    public string? DeviceName { get; set; }
    public bool Connected { get; set; }
    public bool ConfigActive { get; set; }
    public List<string> SettingKeys { get; set; } = new();
    public int SettingsBytes { get; set; }
    public Dictionary<string, int> CollectionSizes { get; set; } = new();

    /// <summary>Reads from values this parser could prove boolean — never stored raw.</summary>
    public List<VendorSettingReading> SocdSettingReadings { get; set; } = new();
}

/// <summary>
/// One boolean read out of the bindings store. Only booleans whose keys name a
/// SOCD mechanism are ever copied here: values are a security boundary
/// and must never be persisted wholesale.
/// </summary>
public class VendorSettingReading
{
    // Strings longer than this are never read as boolean words; inner keys
    // longer than the second bound are withheld.
    private const int MaxReadableStringLength = 16;
    /// <summary>
    /// Inner keys over 40 characters are never stored; the shape gains "/inner_key_withheld"
    /// instead.
    /// </summary>
    private const int MaxInnerKeyLength = 40;

    // Word sets for single-entry string values.
    private static readonly HashSet<string> TrueWords =
        new(StringComparer.OrdinalIgnoreCase) { "true", "on", "enabled", "enable", "1", "yes" };
    /// <summary>
    /// Words are matched case-insensitively, so "ON" and "Off" read the same as their lower-case
    /// forms.
    /// </summary>
    private static readonly HashSet<string> FalseWords =
        new(StringComparer.OrdinalIgnoreCase) { "false", "off", "disabled", "disable", "0", "no" };

    public string Key { get; set; } = "";
    public string Shape { get; set; } = "";
    public string? InnerKey { get; set; }
    public bool? Enabled { get; set; }

    /// <summary>
    /// Only a case-insensitive "rapid_tap" prefix counts, so any other toggle name is not treated
    /// as a SOCD toggle.
    /// </summary>
    public static bool IsSocdToggleKey(string key)
        => key.StartsWith("rapid_tap", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Type → shape → stored. The tool serializes toggles inconsistently —
    /// singleton objects, singleton arrays, and string words. A number is
    /// stored only when it is exactly 0 or 1; anything else is recorded as
    /// not-boolean rather than rounded into a verdict. Shape tokens are
    /// name-free, and a single entry's inner key is kept only for a proven
    /// reading and only while it stays short. Enabled is stored only when proven.
    /// </summary>
    public static VendorSettingReading Read(string key, System.Text.Json.JsonElement value)
    {
        // Key is always set, even when no boolean is proven, so a failed read still records which
        // setting it was.
        var reading = new VendorSettingReading { Key = key };
        string? innerKey = null;
        var inner = value;

        // Only a single-entry object or array is unwrapped; scalars fall straight through with
        // inner equal to value and an empty shape prefix.
        switch (value.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Object:
                // An empty or multi-entry container returns at once with Enabled null and no inner
                // key, since no single value can be chosen.
                if (value.EnumerateObject().Count() != 1)
                {
                    reading.Shape = "container_not_single";
                    return reading;
                }
                var entry = value.EnumerateObject().First();
                innerKey = entry.Name;
                inner = entry.Value;
                reading.Shape = "object_single/";
                break;
            case System.Text.Json.JsonValueKind.Array:
                if (value.GetArrayLength() != 1)
                {
                    reading.Shape = "container_not_single";
                    return reading;
                }
                inner = value[0];
                reading.Shape = "array_single/";
                break;
        }

        // Shape is a prefix plus a type token, e.g. an object holding {"x":"on"} reads as
        // "object_single/string" with Enabled true.
        switch (inner.ValueKind)
        {
            case System.Text.Json.JsonValueKind.True:
                reading.Enabled = true;
                reading.Shape += "bool";
                break;
            case System.Text.Json.JsonValueKind.False:
                reading.Enabled = false;
                reading.Shape += "bool";
                break;
            // A value like 1.0 or 2 fails this test and is recorded as "number_not_boolean" rather
            // than rounded.
            case System.Text.Json.JsonValueKind.Number:
                // 0/1 only.
                if (inner.TryGetInt64(out var n) && (n == 0 || n == 1))
                {
                    reading.Enabled = n == 1;
                    reading.Shape += "number";
                }
                else
                {
                    reading.Shape += "number_not_boolean";
                }
                break;
            case System.Text.Json.JsonValueKind.String:
                var s = inner.GetString();
                // Strings over 16 characters are never compared against the word sets, whatever
                // their content.
                if (s != null && s.Length <= MaxReadableStringLength)
                {
                    if (TrueWords.Contains(s))
                    {
                        reading.Enabled = true;
                        reading.Shape += "string";
                    }
                    else if (FalseWords.Contains(s))
                    {
                        reading.Enabled = false;
                        reading.Shape += "string";
                    }
                    else
                    {
                        reading.Shape += "string_not_boolean";
                    }
                }
                else
                {
                    reading.Shape += "string_oversize";
                }
                break;
            case System.Text.Json.JsonValueKind.Object:
            case System.Text.Json.JsonValueKind.Array:
                reading.Shape += "nested";
                break;
            // Null and undefined kinds land here, so a JSON null is never read as false.
            default:
                reading.Shape += "json_null";
                break;
        }

        // Store the inner key only when this read produced a proven value
        // and the key is short; otherwise the shape records that it was withheld.
        if (reading.Enabled is not null
            && innerKey is not null
            && innerKey.Length <= MaxInnerKeyLength)
        {
            reading.InnerKey = innerKey;
        }
        else if (innerKey is not null)
        {
            reading.Shape += "/inner_key_withheld";
        }

        return reading;
    }
}
