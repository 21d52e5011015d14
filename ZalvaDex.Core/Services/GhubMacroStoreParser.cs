/*
 * Reads a Logitech G HUB settings database, supplied as raw bytes, and summarizes its macro cards
 * into a VendorMacroStore. Parse writes the bytes to a temp SQLite file and takes the JSON
 * document from the first data row. It then walks the cards array, counting bunny-hop cards and
 * turning each writable SEQUENCE macro into a MacroSequenceFinding. ScanComponents adds component
 * statistics to that finding, and the small helpers read JSON values without throwing on
 * unexpected kinds. Exceptions do not propagate: they become a ParseError code on the returned
 * store.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

public static class GhubMacroStoreParser
{
    /// <summary>
    /// Entry path of the database within a bundle; Parse itself takes the extracted bytes rather
    /// than this path.
    /// </summary>
    public const string BundleEntryPath = "peripheral_configs/Logitech GHUB Settings DB/settings.db";
    public static VendorMacroStore Parse(byte[] dbBytes)
    {
        // Present is set up front, so a store returned with a ParseError still reports that the
        // database existed.
        var r = new VendorMacroStore { Vendor = "Logitech GHUB", Present = true };
        string? temp = null;
        try
        {
            // SQLite opens only a file path, so the bytes are written to a uniquely named temp
            // file, opened unpooled so that the finally block can delete it whether parsing
            // succeeds or throws.
            temp = Path.Combine(Path.GetTempPath(), "ktpac-ghub-" + Guid.NewGuid().ToString("N") + ".db");
            File.WriteAllBytes(temp, dbBytes);
            string? json = null;
            using (var conn = new SqliteConnection("Data Source=" + temp + ";Mode=ReadOnly;Pooling=False"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Only the file column of the first row is read; the whole settings JSON is
                // expected to live there.
                cmd.CommandText = "SELECT file FROM data LIMIT 1";
                var v = cmd.ExecuteScalar();
                // The column may come back as a blob or as text; any other type, or no row at all,
                // leaves json null and produces empty_data_row.
                json = v is byte[] b ? System.Text.Encoding.UTF8.GetString(b) : v as string;
            }
            if (string.IsNullOrEmpty(json)) { r.ParseError = "empty_data_row"; return r; }
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("cards", out var cardsWrap) || !cardsWrap.TryGetProperty("cards", out var cards)
                || cards.ValueKind != JsonValueKind.Array)
            { r.ParseError = "no_cards_array"; return r; }
            // TotalCards counts every card, including the read-only and non-macro cards that the
            // loop skips below.
            r.TotalCards = cards.GetArrayLength();
            foreach (var card in cards.EnumerateArray())
            {
                var attr = Str(card, "attribute");
                if (attr == "BUNNY_HOPPING")
                {
                    // Bunny-hop cards are counted before the read-only check, so read-only ones
                    // count too. When several are enabled, the last one's timeout wins, a missing
                    // or non-numeric timeout resets it to null, and a fractional value is
                    // truncated.
                    r.BunnyHopCards++;
                    if (card.TryGetProperty("bunnyHopping", out var bh) && bh.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True)
                    { r.BunnyHopAssistEnabled = true; r.BunnyHopTimeoutMs = bh.TryGetProperty("timeout", out var tv) && tv.TryGetNumber(out var td) ? (int?)td : null; }
                }
                if (card.TryGetProperty("readOnly", out var ro) && ro.ValueKind == JsonValueKind.True) continue;
                if (!card.TryGetProperty("macro", out var macro) || Str(macro, "type") != "SEQUENCE") continue;
                var id = Str(card, "id");
                // Assigned means the card id occurs in the raw JSON more than once, that is
                // somewhere besides the card's own id field; it is a substring count, so the id
                // inside a longer string also counts.
                var f = new MacroSequenceFinding
                {
                    Name = Str(card, "name") ?? "",
                    Assigned = !string.IsNullOrEmpty(id) && CountOccurrences(json, id) > 1,
                };
                if (macro.TryGetProperty("sequence", out var seq))
                {
                    f.RepeatWhileHeld = seq.TryGetProperty("useRepeatActions", out var rp) && rp.ValueKind == JsonValueKind.True;
                    // Held and press sequences feed the same finding, so counts, delays and
                    // buttons are combined across both.
                    if (seq.TryGetProperty("heldSequence", out var held)) ScanComponents(held, f);
                    if (seq.TryGetProperty("pressSequence", out var press)) ScanComponents(press, f);
                }
                r.Sequences.Add(f);
            }
        }
        catch (Exception ex) { r.ParseError = ex.GetType().Name; }
        finally { if (temp != null) { try { File.Delete(temp); } catch { } } }
        return r;
    }
    private static void ScanComponents(JsonElement seq, MacroSequenceFinding f)
    {
        // Missing or non-array components leave the finding untouched.
        if (!seq.TryGetProperty("components", out var comps) || comps.ValueKind != JsonValueKind.Array) return;
        foreach (var c in comps.EnumerateArray())
        {
            f.ComponentCount++;
            // Only positive delays enter the minimum, after truncation to int, so 0.5 ms becomes 0
            // and is ignored, while delays of 30, 0 and 12 give MinDelayMs 12.
            if (c.TryGetProperty("delay", out var dl) && dl.TryGetProperty("durationMs", out var dur) && dur.TryGetNumber(out var d))
            { var di = (int)d; if (di > 0 && (f.MinDelayMs == null || di < f.MinDelayMs)) f.MinDelayMs = di; }
            // Mouse buttons are deduplicated by their hidUsage string, keeping first-seen order.
            if (c.TryGetProperty("mouse", out var mo) && mo.TryGetProperty("button", out var btn))
            { var u = Str(btn, "hidUsage"); if (!string.IsNullOrEmpty(u) && !f.MouseButtons.Contains(u)) f.MouseButtons.Add(u!); }
            // Any key property, whatever its content, marks keyboard use.
            if (c.TryGetProperty("key", out _)) f.UsesKeyboard = true;
        }
    }
    /// <summary>
    /// Returns null for non-object elements, missing properties and non-string values, so callers
    /// can compare with literals without kind checks.
    /// </summary>
    private static string? Str(JsonElement e, string prop) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    /// <summary>
    /// Counts non-overlapping ordinal matches: "aa" in "aaaa" is found twice. Parse calls it only
    /// with a non-empty id.
    /// </summary>
    private static int CountOccurrences(string haystack, string needle) { int n = 0, i = 0; while ((i = haystack.IndexOf(needle, i, StringComparison.Ordinal)) >= 0) { n++; i += needle.Length; } return n; }
    /// <summary>
    /// ValueKind is checked first because TryGetDouble throws on non-number elements instead of
    /// returning false.
    /// </summary>
    private static bool TryGetNumber(this JsonElement e, out double value) { value = 0; if (e.ValueKind != JsonValueKind.Number) return false; return e.TryGetDouble(out value); }
}
