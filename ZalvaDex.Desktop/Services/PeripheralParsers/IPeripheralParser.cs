using ZalvaDex.Core.Models;

namespace ZalvaDex.Desktop.Services.PeripheralParsers;

/// <summary>
/// Parsers are picked per registry subkey through HandlesSoftware, then asked for mouse state,
/// keyboard detail and bindings from the same path.
/// </summary>
internal interface IPeripheralParser
{
    /// <summary>
    /// Display name used as the prefix of detail strings, so two parsers may share it.
    /// </summary>
    string VendorName { get; }

    // True when this parser owns the given Windows "Software" registry subkey name.
    // Logitech has two distinct Software keys (G HUB Settings for the JSON files,
    // G HUB DB for the SQLite store) — hence subkey-level dispatch rather than a
    // vendor-level claim.
    bool HandlesSoftware(string software);

    // Returns the user's configured mouse state, or null when
    // the file doesn't exist or parsed cleanly but carried no recognizable
    // DPI/polling fields. Partial records (some fields missing) are allowed.
    ZalvaDex.Core.Models.MouseConfig? TryParse(string path);

    // Optional: returns a human-readable detail string when this parser
    // can infer the connected device is a Hall-effect / analog keyboard
    // from the same data file it reads for mice. Returns null when the
    // file doesn't exist, doesn't parse, or carries no analog signal.
    string? DetectHallEffectKeyboard(string path) => null;

    // Optional: a binding store extracted from this vendor's config file,
    // mapping physical keys / mouse buttons to the function the vendor
    // software assigns them. Null (the default) when the file is absent,
    // malformed, or carries no key bindings.
    ZalvaDex.Core.Models.VendorBindingStore? ExtractBindings(string path) => null;
}
