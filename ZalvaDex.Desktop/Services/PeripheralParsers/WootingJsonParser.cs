using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Desktop.Services.PeripheralParsers;

/// <summary>
/// Parses Wooting Wootility JSON exports into <see cref="MouseConfig"/>.
///
/// Exact schemas vary by firmware line, so we do a recursive structural walk
/// looking for well-known keys (`cpi`, `dpi`, `sensitivity`, `pollingRate`,
/// `pollHz`, `reportRate`, `model`, `deviceName`, `productName`). Files without
/// any matching keys are silently skipped.
/// </summary>
internal sealed class WootingJsonParser : IPeripheralParser
{
    public string VendorName => "Wooting Wootility";

    public bool HandlesSoftware(string software) =>
        software.StartsWith("Wooting Wootility", StringComparison.OrdinalIgnoreCase);

    public MouseConfig? TryParse(string path)
    {
        // Accept either a single JSON file or a directory of JSON profiles.
        string[] jsonFiles;
        // A path that is a file but not .json falls through to the directory check, fails it, and
        // returns null.
        if (File.Exists(path) && path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            jsonFiles = [path];
        }
        else if (Directory.Exists(path))
        {
            jsonFiles = SafeFileIngest.EnumerateFilesSafe(path, "*.json");
        }
        else
        {
            return null;
        }

        if (jsonFiles.Length == 0)
        {
            return null;
        }

        MouseConfig? best = null;
        foreach (var file in jsonFiles)
        {
            try
            {
                var candidate = TryParseFile(file);
                if (candidate is null)
                {
                    continue;
                }
                // The first profile that parses becomes the result; later
                // profiles only fill in fields it lacks.
                if (best is null)
                {
                    best = candidate;
                }
                else
                {
                    // Merge: fill whichever field the existing `best` lacks.
                    best.Cpi ??= candidate.Cpi;
                    best.PollingHz ??= candidate.PollingHz;
                    best.Model ??= candidate.Model;
                }
                // Stop once both required fields are known; remaining files could only supply
                // Model, which stays null if no earlier file had it.
                if (best.Cpi is not null && best.PollingHz is not null)
                {
                    break;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Non-fatal: skip malformed JSON, continue with next file.
                continue;
            }
        }

        if (best is null)
        {
            return null;
        }

        // A JSON hit with only some fields is still better than nothing.
        // Flag as partial when Cpi or PollingHz is missing.
        if (best.Cpi is null || best.PollingHz is null)
        {
            best.MarkPartial();
        }

        return best;
    }

    private MouseConfig? TryParseFile(string filePath)
    {
        var json = SafeFileIngest.ReadAllTextBounded(filePath);
        if (json is null)
        {
            return null;
        }

        // Parsing uses the shared ingest options; a parse exception propagates to TryParse, which
        // skips this file and moves on.
        using var doc = JsonDocument.Parse(json, SafeFileIngest.JsonOptions);

        var config = new MouseConfig
        {
            Vendor = VendorName,
            SourceFile = filePath,
            ParsedAt = DateTime.UtcNow,
        };

        // One walk fills every field; each setter keeps only its first in-range hit, so document
        // order decides between duplicate keys.
        WalkForMouseFields(doc.RootElement, config);

        // A profile with zero recognized fields is indistinguishable from
        // unrelated Wootility JSON (e.g., per-key macros) — return null.
        if (config.Cpi is null && config.PollingHz is null &&
            config.LiftOffMm is null && config.Model is null &&
            config.AdditionalProperties.Count == 0)
        {
            return null;
        }

        return config;
    }

    /// <summary>
    /// Recursive walk over nested JSON objects/arrays looking for mouse-
    /// shaped keys. The shape is not hardcoded — the walk accepts any nesting.
    /// </summary>
    private static void WalkForMouseFields(JsonElement el, MouseConfig config)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var prop in el.EnumerateObject())
                {
                    // A key is checked before its value is descended into, so an outer "dpi" wins
                    // over one nested inside it.
                    TryExtractField(prop.Name, prop.Value, config);
                    WalkForMouseFields(prop.Value, config);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in el.EnumerateArray())
                {
                    WalkForMouseFields(item, config);
                }
                break;
        }
    }

    private static void TryExtractField(string name, JsonElement value, MouseConfig config)
    {
        // CPI: keep the first hit, but only within bounds (avoid picking up
        // small selector values or similar).
        if (config.Cpi is null && IsCpiKey(name) && TryGetInt(value, out var cpi) &&
            cpi >= 100 && cpi <= 30_000)
        {
            config.Cpi = cpi;
        }
        else if (config.PollingHz is null && IsPollingKey(name) && TryGetInt(value, out var hz) &&
                 hz >= 100 && hz <= 10_000)
        {
            config.PollingHz = hz;
        }
        else if (config.Model is null && IsModelKey(name) && value.ValueKind == JsonValueKind.String)
        {
            var s = value.GetString();
            if (!string.IsNullOrWhiteSpace(s))
            {
                config.Model = s;
            }
        }
    }

    private static bool IsCpiKey(string name) =>
        name.Equals("dpi", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("cpi", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("sensitivity", StringComparison.OrdinalIgnoreCase);

    private static bool IsPollingKey(string name) =>
        name.Equals("pollingRate", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("pollHz", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("reportRate", StringComparison.OrdinalIgnoreCase);

    private static bool IsModelKey(string name) =>
        name.Equals("model", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("deviceName", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("productName", StringComparison.OrdinalIgnoreCase);

    private static bool TryGetInt(JsonElement value, out int parsed)
    {
        parsed = 0;
        // Numbers with a fraction or outside the int range fail TryGetInt32 and are treated as
        // absent, for example 800.5 or 3e10.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i))
        {
            parsed = i;
            return true;
        }
        if (value.ValueKind == JsonValueKind.String &&
            int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var j))
        {
            parsed = j;
            return true;
        }
        return false;
    }
}
