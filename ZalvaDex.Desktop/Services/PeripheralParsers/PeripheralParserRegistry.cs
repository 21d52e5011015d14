using ZalvaDex.Core.Models;
using ZalvaDex.Desktop.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZalvaDex.Desktop.Services.PeripheralParsers;

internal static class PeripheralParserRegistry
{
    /// <summary>
    /// Array order is priority order: TryParseFirst and DetectHallEffectKeyboard return from the
    /// first parser that yields a result, so moving an entry changes which vendor wins.
    /// </summary>
    private static readonly IPeripheralParser[] Parsers = new IPeripheralParser[]
    {
        new LogitechGHubJsonParser(),
        new LogitechGHubDbParser(),
        new RazerSynapseXmlParser(),
        new WootingJsonParser(),
        new SteelSeriesGGDbParser(),
    };

    /// <summary>
    /// Returns the parser name claiming `software` (peripheral entry's
    /// Software field), or null if no registered parser handles it.
    /// </summary>
    internal static string? ParserClaiming(string software)
    {
        // Only the first claiming parser is reported, even when several would accept the same
        // software string.
        return Parsers.FirstOrDefault(x => x.HandlesSoftware(software))?.VendorName;
    }

    /// <summary>
    /// Walks the existing detected peripheral entries and returns the first
    /// non-null MouseConfig parsed from any registered parser.
    /// Returns null when no detected peripheral has a parseable config.
    /// Never throws — when every matching entry of a parser throws, the last
    /// exception is returned as a MouseConfig with ParseStatus "failed".
    /// </summary>
    public static MouseConfig? TryParseFirst(IEnumerable<PeripheralEntry> existingEntries)
    {
        // Entries whose path no longer exists are dropped before any parser sees them.
        var existing = existingEntries.Where(e => e.Exists).ToList();
        foreach (IPeripheralParser parser in Parsers)
        {
            var matches = existing.Where(e => parser.HandlesSoftware(e.Software)).ToList();
            // A parser with no matching entries contributes nothing, not even a failure record.
            if (matches.Count == 0) continue;

            (PeripheralEntry Entry, Exception Ex)? lastFailure = null;
            foreach (PeripheralEntry entry in matches)
            {
                try
                {
                    MouseConfig? result = parser.TryParse(entry.Path);
                    // The first successful entry wins; later entries and parsers are never parsed.
                    if (result is not null) return result;
                }
                catch (Exception ex)
                {
                    // A parser crash on a malformed file doesn't end the sweep — other
                    // entries of the same parser may still parse. Remember the failure,
                    // keep walking, and surface it only if none of them succeeds.
                    lastFailure = (entry, ex);
                }
            }

            // Reached only when no entry of this parser succeeded and at least one threw; entries
            // that merely returned null leave no record, so the next parser gets its turn.
            if (lastFailure is { } failure)
            {
                // A failure result stops the sweep: later parsers are not tried once one parser
                // has failed on all its entries.
                return new MouseConfig
                {
                    Vendor = parser.VendorName,
                    SourceFile = failure.Entry.Path,
                    ParsedAt = DateTime.UtcNow,
                    ParseStatus = "failed",
                    ParseError = $"{failure.Ex.GetType().Name}: {failure.Ex.Message}",
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Walks every detected peripheral entry, runs each claiming parser's
    /// ExtractBindings, and returns the collected binding stores.
    ///
    /// Per-entry failures are caught locally and surfaced as a store with
    /// Status="error" and the exception as detail. An empty list means no
    /// claiming parser produced a binding store.
    /// </summary>
    public static List<VendorBindingStore> ExtractBindings(IEnumerable<PeripheralEntry> existingEntries)
    {
        var result = new List<VendorBindingStore>();
        var existing = existingEntries.Where(e => e.Exists).ToList();
        foreach (IPeripheralParser parser in Parsers)
        {
            // Unlike TryParseFirst, every claiming entry of every parser is visited, so one entry
            // may add one store and the list can hold several stores per vendor.
            foreach (PeripheralEntry entry in existing.Where(e => parser.HandlesSoftware(e.Software)))
            {
                try
                {
                    VendorBindingStore? store = parser.ExtractBindings(entry.Path);
                    if (store is not null) result.Add(store);
                }
                catch (Exception ex)
                {
                    // The error store stands in for the entry's missing result, so callers see
                    // which file broke instead of losing it silently.
                    result.Add(new VendorBindingStore
                    {
                        Vendor = parser.VendorName,
                        Status = "error",
                        StatusDetail = $"{ex.GetType().Name}: {ex.Message}",
                        SourceFile = entry.Path,
                        ScannedAt = DateTime.UtcNow,
                    });
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Asks each claiming parser of every detected peripheral entry whether it
    /// finds a Hall-effect keyboard. Returns the first non-empty description,
    /// null otherwise.
    /// </summary>
    public static string? DetectHallEffectKeyboard(IEnumerable<PeripheralEntry> existingEntries)
    {
        var existing = existingEntries.Where(e => e.Exists).ToList();
        foreach (IPeripheralParser parser in Parsers)
        {
            foreach (PeripheralEntry entry in existing.Where(e => parser.HandlesSoftware(e.Software)))
            {
                try
                {
                    string? heDetail = parser.DetectHallEffectKeyboard(entry.Path);
                    // An empty string counts as no finding, the same as null.
                    if (!string.IsNullOrEmpty(heDetail)) return heDetail;
                }
                catch { /* per-parser failures stay isolated; keep walking */ }
            }
        }
        return null;
    }
}
