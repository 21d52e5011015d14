using System.Globalization;
using System.Text;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Parses a Steam account identifier typed in one of its wire spellings — the legacy
/// <c>STEAM_X:Y:Z</c>, the bare <c>Y:Z</c> pair, SteamID64 and <c>U:1:Z</c> — into one canonical
/// <c>STEAM_X:Y:Z</c> string, and compares two spellings by account with the universe digit folded away.
/// The offline id <c>STEAM_ID_LAN</c> is rejected.
/// </summary>
public static class SteamIdInput
{
    /// <summary>Largest account number the <c>STEAM_X:Y:Z</c> spelling accepts.</summary>
    private const ulong MaxAccountField = 0x7FFFFFFF;

    /// <summary>SteamID64 = 76561197960265728 + (Z*2 + Y). Steam's own base for the public universe.</summary>
    private const ulong Id64Base = 76561197960265728UL;

    /// <summary>
    /// Parses any of the wire spellings into canonical <c>STEAM_X:Y:Z</c>. Case-insensitive, so a
    /// lowercase <c>steam_0</c> normalises to the same canonical spelling the uppercase one does.
    /// </summary>
    public static bool TryCanonicalize(string? raw, out string canonical, out string problem)
    {
        canonical = "";
        problem = "";

        var compact = StripWhitespace(raw);
        if (compact.Length == 0)
        {
            problem = "Enter your Steam ID.";
            return false;
        }

        // SteamID64 is tried first because a 17-digit string would otherwise be read as a single
        // field and rejected.
        if (TryFromId64(compact, out canonical)) return true;

        // A leading type word is dropped; what is left splits into at most three numeric fields.
        var body = StripLeadingWord(compact);
        // Semicolons and underscores are accepted as separators, so "0;1;123" and "STEAM_0_1_123"
        // split the same as the colon form.
        var fields = body.Replace(';', ':').Replace('_', ':').Split(':');
        // One field has no instance/account pair; more than three cannot be mapped onto X:Y:Z.
        if (fields.Length is 1 or > 3)
        {
            problem = Unrecognised(compact);
            return false;
        }

        // U:1:Z names the whole 32-bit account id, the offset a SteamID64 adds to its base: Y is
        // its low bit and the account number the rest.
        if (compact.Length - body.Length == 2 && compact[0] is 'U' or 'u' && fields is ["1", var accountId]
            && TryParseField(accountId, out var id32) && id32 <= 0xFFFFFFFFUL)
        {
            canonical = Render(0, id32 & 1, id32 >> 1);
            return true;
        }

        // A missing leading field means universe 0.
        var universe = fields.Length == 3 ? fields[0] : "0";
        var instance = fields[^2];
        var account = fields[^1];

        // Universe is limited to 0–5 and the instance to 0 or 1; the account gets its own size
        // check so it can report a specific message.
        if (!TryParseField(universe, out var universeValue) || universeValue > 5 ||
            !TryParseField(instance, out var instanceValue) || instanceValue > 1 ||
            !TryParseField(account, out var accountValue))
        {
            problem = Unrecognised(compact);
            return false;
        }

        // Example: 2147483648 (one past 0x7FFFFFFF) is rejected here even though it parsed as a
        // ulong.
        if (accountValue > MaxAccountField)
        {
            problem = $"'{compact}' has too large an account number to be a Steam ID.";
            return false;
        }

        canonical = Render(universeValue, instanceValue, accountValue);
        return true;
    }

    /// <summary>
    /// True when both spellings name the SAME ACCOUNT — canonicalise both, then fold the universe
    /// digit at the compare step only. A difference in any OTHER field still fails.
    /// Any unparseable input is simply not a match.
    /// </summary>
    public static bool SameAccount(string? a, string? b)
    {
        // Both sides must parse; two unparseable strings are not equal, even if identical.
        return TryCanonicalize(a, out var left, out _) &&
               TryCanonicalize(b, out var right, out _) &&
               string.Equals(FoldUniverse(left), FoldUniverse(right), StringComparison.Ordinal);
    }

    /// <summary>
    /// Replaces the universe digit of a canonical spelling with 0, so two spellings of one account
    /// compare equal.
    /// </summary>
    private static string FoldUniverse(string canonical) => "STEAM_0:" + canonical[(canonical.IndexOf(':') + 1)..];

    private static string Unrecognised(string typed) =>
        $"'{typed}' is not a Steam ID. It looks like STEAM_0:1:12345678 — find yours by typing 'status' in the game console.";

    private static string Render(ulong universe, ulong y, ulong z) =>
        string.Create(CultureInfo.InvariantCulture, $"STEAM_{universe}:{y}:{z}");

    /// <summary>Digits only, non-empty, overflow-safe. Rejects signs like "+1" and "--".</summary>
    private static bool TryParseField(string field, out ulong value)
    {
        value = 0;
        // Twenty digits is the longest a ulong can be, so longer fields fail without attempting a
        // parse; the digit loop rules out signs and spaces that NumberStyles would otherwise
        // reject only by style.
        if (field.Length == 0 || field.Length > 20) return false;
        foreach (var ch in field) if (ch is < '0' or > '9') return false;
        return ulong.TryParse(field, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// SteamID64 → <c>STEAM_0:Y:Z</c>. Only a 17-digit value at or above the public-universe base whose
    /// offset fits 32 bits is taken; anything else falls through to the typed spellings.
    /// </summary>
    private static bool TryFromId64(string compact, out string canonical)
    {
        canonical = "";
        if (compact.Length != 17) return false;
        if (!TryParseField(compact, out var id) || id < Id64Base) return false;

        var offset = id - Id64Base;
        // Example: 76561197960265728 + 25 gives offset 25, Y = 1, Z = 12 → STEAM_0:1:12.
        if (offset > 0xFFFFFFFFUL) return false;                 // beyond the [U:1:Z] instance field

        // The universe is always rendered as 0 for a SteamID64, whatever the top bits would say.
        canonical = Render(0, offset & 1, offset >> 1);
        return true;
    }

    /// <summary>
    /// Strips at most one LEADING type word — "steam_0:1:12345678" → "0:1:12345678",
    /// "U:1:12345678" → "1:12345678". Kept off when the word is the whole input (a bare "STEAM"
    /// must not pass as an empty ID), and off when no separator follows the word.
    /// </summary>
    private static string StripLeadingWord(string compact)
    {
        var letters = 0;
        while (letters < compact.Length && char.IsAsciiLetter(compact[letters])) letters++;
        // A word with nothing after it is left in place, so it fails later as an unrecognised
        // field rather than becoming empty.
        if (letters == 0 || letters >= compact.Length) return compact;
        var adjoining = compact[letters];
        // Only a separator directly after the word is stripped with it; anything else leaves the
        // input as it was, to fail downstream as a malformed field.
        if (adjoining is '-' or ':' or '_') return compact[(letters + 1)..];
        return compact;
    }

    private static string StripWhitespace(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var builder = new StringBuilder(raw.Length);
        foreach (var ch in raw)
            if (!char.IsWhiteSpace(ch)) builder.Append(ch);
        return builder.ToString();
    }
}
