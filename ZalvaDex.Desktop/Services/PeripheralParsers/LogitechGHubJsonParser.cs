using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Desktop.Services.PeripheralParsers;

// G HUB ships under several HKCU Software keys depending on install vintage:
//   Logitech GHUB Settings          — JSON config (settings.json). Parsed here.
//   Logitech GHUB Settings DB       — SQLite store; newer installs persist
//                                     settings there as BLOBs (LogitechGHubDbParser).
//
// G HUB settings.json shape varies per device because the device settings
// are nested under /devices/<device_id>/ paths. The parser walks the entire
// tree and extracts every key matching a curated DPI/polling/lift-off/model
// name set; the first match wins per field.
internal sealed class LogitechGHubJsonParser : IPeripheralParser
{
    private const string AnalogPresetAttribute = "ANALOG_PRESET";
    private const string KeyboardSignaturePrefix = "KEYBOARD.";

    // G HUB device slugs that are NOT mice. A model id carrying one of these means
    // its DPI/polling belong to that device, so such a slug can't name the
    // connected mouse.
    private static readonly string[] NonMouseSlugTokens = new[]
    {
        "g435",  // G435 headset
        "g535", "g635", // G535/G635 headsets
        "g733", "g933", // G733/G933 headsets
        "g560", "g432",   // G560 speaker / G432 headset
        "headset",
        "speaker",
        "keyboard", "g213", "g413", "g513", "g613", "g715", "g813", "g815", "g915",
    };

    public string VendorName => "Logitech G HUB";

    /// <summary>
    /// Excludes the " DB" subkey, which belongs to the SQLite parser.
    /// </summary>
    public bool HandlesSoftware(string software) =>
        software.StartsWith("Logitech GHUB Settings", StringComparison.OrdinalIgnoreCase) && !software.EndsWith(" DB", StringComparison.OrdinalIgnoreCase);

    public MouseConfig? TryParse(string path)
    {
        // Null covers a missing, unreadable or over-16 MiB file; any of these yields no config.
        var json = SafeFileIngest.ReadAllTextBounded(path, SafeFileIngest.MaxConfigBytes);
        if (json is null) return null;
        return ParseSettingsJson(json, path);
    }

    // Strict device-id slug: lowercase letters, digits, underscores.
    private static readonly Regex DeviceIdSlugRegex = new("^[a-z0-9_]+$", RegexOptions.Compiled);

    // G HUB descriptor keys are /devices/<id>/...; the id is captured as a
    // lowercase slug.
    private static readonly Regex DevicePathKeyRegex = new(@"^/devices/([a-z0-9_]+)/", RegexOptions.Compiled);

    internal static MouseConfig? ParseSettingsJson(string json, string sourceFile)
    {
        // Malformed JSON throws here; the DB parser catches it, TryParse on this class lets it
        // propagate.
        using var doc = JsonDocument.Parse(json, SafeFileIngest.JsonOptions);

        var config = new MouseConfig
        {
            Vendor = "Logitech G HUB",
            SourceFile = sourceFile,
            ParsedAt = DateTime.UtcNow,
        };

        var walk = new GhubWalk(config);
        WalkForMouseFields(doc.RootElement, walk, currentDeviceId: null);
        // Runs after the full walk because model choice depends on which device owned the DPI key,
        // known only at the end.
        FinalizeModel(walk);

        // Empty record → null ("JSON exists but holds nothing useful").
        // Partial records (some but not all of cpi/hz/model/lift_off) are
        // kept and marked partial.
        if (config.Cpi == null && config.PollingHz == null
            && config.LiftOffMm == null && config.Model == null
            && config.AdditionalProperties.Count == 0)
            return null;

        // Missing DPI also marks partial even though the message mentions only polling.
        if (config.Cpi == null || config.PollingHz == null)
            config.MarkPartial("g_hub settings.json carries no polling rate");

        return config;
    }

    public string? DetectHallEffectKeyboard(string path)
    {
        var json = SafeFileIngest.ReadAllTextBounded(path, SafeFileIngest.MaxConfigBytes);
        var analog = json is null ? null : AnalogKeyboardDetail(json);
        return analog is not null ? $"{VendorName}: {analog}" : null;
    }

    // A settings document may carry several ANALOG_PRESET keyboard cards.
    // The detail is deterministic: a card with rapid trigger switched ON
    // outranks mere presence; otherwise the first card found wins.
    internal static string? AnalogKeyboardDetail(string settingsJson)
    {
        if (string.IsNullOrEmpty(settingsJson)) return null;

        try
        {
            using var doc = JsonDocument.Parse(settingsJson, SafeFileIngest.JsonOptions);
            var root = doc.RootElement;
            // Any shape mismatch along root.cards.cards yields null instead of throwing.
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("cards", out var outer) || outer.ValueKind != JsonValueKind.Object)
                return null;
            if (!outer.TryGetProperty("cards", out var cards) || cards.ValueKind != JsonValueKind.Array)
                return null;

            string? chosen = null;
            bool chosenOn = false;
            foreach (var card in cards.EnumerateArray())
            {
                if (card.ValueKind != JsonValueKind.Object) continue;
                if (!card.TryGetProperty("attribute", out var attr) || !attr.ValueEquals(AnalogPresetAttribute)) continue;
                if (!card.TryGetProperty("deviceSignature", out var sig) || sig.ValueKind != JsonValueKind.String) continue;
                var signature = sig.GetString();
                if (signature is null || !signature.StartsWith(KeyboardSignaturePrefix, StringComparison.Ordinal)) continue;
                if (!card.TryGetProperty("analogPreset", out var preset) || preset.ValueKind != JsonValueKind.Object) continue;
                // Signature "KEYBOARD.g515_tkl" gives slug "g515_tkl", humanized to "G515 Tkl".
                var slug = signature[KeyboardSignaturePrefix.Length..];
                bool cardOn = preset.TryGetProperty("rapidTriggerEnabled", out var rt)
                              && rt.ValueKind == JsonValueKind.True;
                // A later card replaces the choice only when it is ON and the current one isn't,
                // so among ON cards the first still wins.
                if (chosen is null || (cardOn && !chosenOn))
                {
                    chosen = slug;
                }
                // cardOn only ever ratchets UP: an "off" card must not erase a
                // sibling's positive ON signal.
                chosenOn |= cardOn;
            }

            if (chosen is null) return null;
            var extra = chosenOn ? "analog_preset+rapid_trigger_enabled" : "analog_preset";
            return $"{HumanizeSlug(chosen)} ({extra})";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Mutable state for one walk: the config being filled, the device that supplied DPI, and the
    /// first mouse slug seen.
    /// </summary>
    private sealed class GhubWalk
    {
        public MouseConfig Config { get; }
        public string? CpiDeviceId;
        public string? MouseSlugFallback;
        public GhubWalk(MouseConfig c) { Config = c; }
    }

    // Walks the entire JSON tree, threading the enclosing `/devices/<id>/` prefix
    // as we descend, so that fields found below a device path know which device
    // they belong to.
    private static void WalkForMouseFields(JsonElement el, GhubWalk w, string? currentDeviceId)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var prop in el.EnumerateObject())
                {
                    // A path key (`/devices/<id>/dpi/...`) both sets the context for
                    // its subtree AND is a candidate fallback model (below).
                    var nextDevice = TryGetDeviceIdFromPathKey(prop.Name, out var pathDeviceId) ? pathDeviceId : currentDeviceId;
                    // Field extraction runs before recursion, so a parent key is matched before
                    // anything in its subtree; first match in document order wins.
                    TryExtractField(prop.Name, prop.Value, w, nextDevice);
                    WalkForMouseFields(prop.Value, w, nextDevice);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in el.EnumerateArray())
                    WalkForMouseFields(item, w, currentDeviceId);
                break;
        }
    }

    private static void TryExtractField(string name, JsonElement value, GhubWalk w, string? currentDeviceId)
    {
        var cfg = w.Config;
        // The 100–30000 range keeps small sensitivity multipliers or unrelated numbers out of Cpi;
        // an out-of-range value leaves Cpi open for a later key.
        if (cfg.Cpi == null && IsCpiKey(name) && TryGetIntish(value, out var dpi) && dpi >= 100 && dpi <= 30000)
        {
            cfg.Cpi = dpi;
            // Track the device that owned this DPI key so the model fallback
            // (below) can prefer it. The walk is depth-first, so the first
            // DPI-bearing device wins.
            w.CpiDeviceId ??= currentDeviceId;
            return;
        }
        if (cfg.PollingHz == null && IsPollingKey(name) && TryGetIntish(value, out var hz))
        {
            // Values of 100–10000 are raw Hz; values of 1, 2, 4 or 8 are a
            // period in ms and are converted via 1000/ms.
            int? converted = hz switch
            {
                >= 100 and <= 10000 => hz,
                1 or 2 or 4 or 8 => 1000 / hz, // period-ms inverted to Hz
                _ => null,
            };
            if (converted is int finalHz)
            {
                cfg.PollingHz = finalHz;
                return;
            }
            // An unrecognized polling value still consumes the key, so it is not also tested as
            // lift-off, model or slug.
            return;
        }
        // Lift-off must be strictly between 0 and 10 mm; anything else leaves the field open.
        if (cfg.LiftOffMm == null && IsLiftOffKey(name) && TryGetDouble(value, out var lod) && lod > 0 && lod < 10)
        {
            cfg.LiftOffMm = lod;
            return;
        }
        // Model: an explicit field naming the mouse.
        if (cfg.Model == null && IsModelKey(name) && value.ValueKind == JsonValueKind.String)
        {
            var candidate = value.GetString();
            // A blank model string falls through to the slug checks below instead of returning.
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                cfg.Model = candidate;
                return;
            }
        }
        // Track the first mouse device prefix as a slug fallback.
        if (TryGetDeviceIdFromPathKey(name, out var devId) && devId.Contains("mouse"))
        {
            if (w.MouseSlugFallback == null)
                w.MouseSlugFallback = devId;
        }
        else if (name.Equals("modelId", StringComparison.OrdinalIgnoreCase)
                 && value.ValueKind == JsonValueKind.String
                 && value.GetString() is string modelSlug
                 && IsDeviceIdSlug(modelSlug) && IsMouseSlug(modelSlug) && !IsNonMouseSlug(modelSlug)
                 && w.MouseSlugFallback == null)
        {
            // A slug-shaped, mouse-named modelId is also a fallback candidate.
            w.MouseSlugFallback = modelSlug;
        }
    }

    // A slug naming any mouse family is *potentially* the connected mouse.
    private static bool IsMouseSlug(string slug)
        => slug.Contains("mouse", StringComparison.OrdinalIgnoreCase)
            || slug.Contains("superlight", StringComparison.OrdinalIgnoreCase);

    // Final name resolution (after the walk). An explicit, non-slug Model wins.
    // Otherwise prefer the DPI-owning device slug, then the fallback slug, then a
    // slug-shaped Model; a known non-mouse slug yields no model.
    private static void FinalizeModel(GhubWalk w)
    {
        // An explicit model that isn't slug-shaped (spaces, capitals) is already a display name
        // and is kept as is.
        if (w.Config.Model != null && !IsDeviceIdSlug(w.Config.Model))
            return;

        // The DPI owner comes first even if it isn't mouse-named; a non-mouse slug wins the
        // ordering yet yields no model below.
        var slug = w.CpiDeviceId ?? w.MouseSlugFallback
                   ?? (IsDeviceIdSlug(w.Config.Model ?? "") ? w.Config.Model : null);
        // Non-mouse slugs clear the model entirely rather than falling back to a lower-priority
        // candidate.
        w.Config.Model = slug is not null && !IsNonMouseSlug(slug) ? HumanizeSlug(slug) : null;
    }

    private static bool IsNonMouseSlug(string slug)
        => NonMouseSlugTokens.Any(t => slug.Contains(t, StringComparison.OrdinalIgnoreCase));

    // Slug shape match: lowercase letters, digits and underscores only.
    private static bool IsDeviceIdSlug(string model)
        => DeviceIdSlugRegex.IsMatch(model);

    // Turns a device slug into a display name: drops a trailing "_ext<N>"
    // suffix, splits on underscores and capitalizes each token
    // ("pro_x_superlight" → "Pro X Superlight").
    private static string HumanizeSlug(string slug)
    {
        // "pro_x_superlight_ext2" → "Pro X Superlight"; single-letter tokens are upper-cased
        // whole, others only their first character.
        var parts = Regex.Replace(slug, @"_ext\d+$", "")
            .Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Length == 1 ? p.ToUpperInvariant() : char.ToUpperInvariant(p[0]) + p[1..]);
        return string.Join(' ', parts);
    }

    // Extracts device id from a path-keyed G HUB entry like
    // "/devices/pid_c08b_dev/...".
    private static bool TryGetDeviceIdFromPathKey(string name, out string deviceId)
    {
        var match = DevicePathKeyRegex.Match(name);
        // Only the first path segment after /devices/ is captured; uppercase ids don't match and
        // give no device context.
        deviceId = match.Success ? match.Groups[1].Value : "";
        return match.Success;
    }

    // G HUB field-name sets. DPI appears under several aliases across G HUB
    // versions — accept the canonical few here. Polling similarly.
    private static bool IsCpiKey(string name) =>
        name.Equals("dpi", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("cpi", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("currentDpi", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("activeDpi", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("sensitivity", StringComparison.OrdinalIgnoreCase);

    private static bool IsPollingKey(string name) =>
        name.Equals("pollingRate", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("reportRate", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("pollHz", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("report_rate", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("polling_rate", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("poll_rate", StringComparison.OrdinalIgnoreCase);

    private static bool IsLiftOffKey(string name) =>
        name.Equals("liftOffDistance", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("liftOff", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("lod", StringComparison.OrdinalIgnoreCase);

    private static bool IsModelKey(string name) =>
        name.Equals("model", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("productName", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("deviceName", StringComparison.OrdinalIgnoreCase);

    private static bool TryGetIntish(JsonElement value, out int parsed)
    {
        parsed = 0;
        // Non-integral or out-of-range numbers (such as 800.5) are rejected rather than truncated.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i))
        {
            parsed = i;
            return true;
        }
        // Numeric strings are accepted with invariant culture, so "1600" parses the same on every
        // locale.
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var s))
        {
            parsed = s;
            return true;
        }
        return false;
    }

    private static bool TryGetDouble(JsonElement value, out double parsed)
    {
        parsed = 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d))
        {
            parsed = d;
            return true;
        }
        // Invariant culture keeps "1.5" from being read as 15 on locales with a comma decimal
        // separator.
        if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s))
        {
            parsed = s;
            return true;
        }
        return false;
    }
}
