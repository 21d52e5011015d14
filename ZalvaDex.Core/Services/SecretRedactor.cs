using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Redacts secrets that may appear in in-match HLDS console text BEFORE anything leaves the
/// client — applied where console transcripts are captured (capture_diagnostics), so secret bytes
/// are redacted on the user's machine and never enter the bundle.
///
/// Two bounded shapes:
///  * cvar assignment — `rcon_password` / `sv_password` / `password`, whitespace then an optional
///    quoted value (`rcon_password "value"` / `rcon_password "" ` / bare `rcon_password value`);
///  * `setinfo` with a password-like key (`"pw"`, `*pw`, `_pw`, `password` — covers `setinfo
///    "hpk"`), quoted or bare value.
///
/// Quote-bounded on both ends (a quoted value is captured with its quotes, an unclosed one up to
/// the end of its line) so redaction cannot skip past the line. The replacement is ASCII so it is
/// never rejected as console content.
/// </summary>
public static class SecretRedactor
{
    // A secret may be QUOTED ("...") or BARE — the HLDS console doesn't care about quotes. A quote
    // left open runs to the end of the line.
    private const string SecretValue = "(?:\"[^\"\\r\\n]*\"?|[^;\"\\r\\n]*)";

    /// <summary>
    /// The boundary before the keyword is start of line, a semicolon, a quote, a tab or a space, so
    /// a keyword embedded in a longer word is not matched.
    /// </summary>
    private const string StatementStart = "(^|[;\"\\t ])";

    // `rcon_password "value"` / `rcon_password "" ` / bare `rcon_password value`. The replacement
    // is ASCII and keeps `password` for shape preservation.
    private static readonly Regex SecretCvar = new(
        StatementStart + "((?:rcon_password|sv_password|password)\\b[ \\t]+)" + SecretValue,
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    // setinfo <anything-pw-like> <quoted or bare>. HLDS keys are 1-31 chars and not necessarily
    // quoted (`setinfo "hpk"` is the server password query, but `setinfo hpk value` is valid too),
    // so the key is permissive (`[^"\s]*(?:pw|pass)[^"\s]*` — covers `"pw"`, `*pw`, `_pw`, `password`)
    // rather than quote-bounded. The replacement is ASCII.
    private static readonly Regex SecretSetinfo = new(
        $"{StatementStart}(setinfo[ \\t]+\"?[^\"\\s]*(?:pw|pass)[^\"\\s]*\"?[ \\t]+){SecretValue}",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// A null or empty input is returned unchanged, so callers passing null get null back.
    /// </summary>
    [return: NotNullIfNotNull(nameof(text))]
    public static string? Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Group 1 captures the preceding boundary so the replacement keeps its original character.
        text = SecretCvar.Replace(text, "$1$2\"[REDACTED]\"");
        // Setinfo runs after the cvar pass; a value already replaced with the quoted marker is
        // matched again only as another quoted value, giving the same output.
        text = SecretSetinfo.Replace(text, "$1$2\"[REDACTED]\"");
        return text;
    }
}
