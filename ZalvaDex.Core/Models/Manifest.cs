using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

/// <summary>
/// Deserialised from the server manifest; Files defaults to empty when the key is absent.
/// </summary>
public class Manifest
{
    /// <summary>
    /// Without this name the "_meta" key would not bind and Meta would stay null.
    /// </summary>
    [JsonPropertyName("_meta")]
    public ManifestMeta? Meta { get; set; }

    // A .json with no `_meta` block is accepted but reports an empty version.
    [JsonIgnore]
    public string Version => Meta?.Version ?? "";

    // False when the field is absent, false, or the block is missing entirely.
    [JsonIgnore]
    public bool ShadowSearchScanEnabled => Meta?.ShadowSearchScan == true;

    /// <summary>
    /// Each entry is one expected path and hash; an empty list means no entries to check.
    /// </summary>
    public List<ManifestEntry> Files { get; set; } = [];
}

/// <summary>
/// Sent by the server under the "_meta" key; all fields are informational except ShadowSearchScan.
/// </summary>
public class ManifestMeta
{
    public string Version { get; set; } = "";
    public string? SourceServer { get; set; }
    public string? Generated { get; set; }
    public int TotalFiles { get; set; }
    public long TotalSizeBytes { get; set; }

    // Optional feature flag; absent or false leaves
    // Manifest.ShadowSearchScanEnabled off.
    [JsonPropertyName("shadow_search_scan")]
    public bool? ShadowSearchScan { get; set; }
}

public class ManifestEntry
{
    public string Path { get; set; } = "";
    /// <summary>
    /// The primary hash for the path; AllowedAlternateHashes only adds to it.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }

    // Finding vocabulary — "violation" is the default, so a manifest that
    // predates this field keeps every entry a violation. "review" marks
    // paths that are flagged for staff review.
    public string Severity { get; set; } = "violation";

    // Free-text bucket label. Never parsed for logic.
    public string Category { get; set; } = "";

    // Other hashes that are also acceptable content for this exact path.
    // Present only on the rows that need it.
    [JsonPropertyName("allowed_alternate_hashes")]
    public List<string>? AllowedAlternateHashes { get; set; }

    /// <summary>True only for the exact "review" severity token; every other
    /// value (absent, "violation", or anything unrecognised) is not.</summary>
    [JsonIgnore]
    public bool IsReview => string.Equals(Severity, "review", StringComparison.OrdinalIgnoreCase);

    /// <summary>True only for the "review" and "violation" severity tokens;
    /// any other value is not recognised.</summary>
    [JsonIgnore]
    public bool IsRecognisedSeverity => IsReview || string.Equals(Severity, "violation", StringComparison.OrdinalIgnoreCase);

    // ---- Optional provenance ------------------------------------------------
    // These fields are OPTIONAL and only ever add information: an absent field
    // means the server had no data for that row — it never means "safe".

    /// <summary>Where the row was reached from. Informational only; shown
    /// through <see cref="SafeOrigin"/>.</summary>
    [JsonPropertyName("origin")]
    public string? Origin { get; set; }

    /// <summary>Which referrer files reached this entry.</summary>
    [JsonPropertyName("referenced_by")]
    public List<string>? ReferencedBy { get; set; }

    /// <summary>Stock-file marker sent by the server.</summary>
    [JsonPropertyName("stock")]
    public bool? Stock { get; set; }

    /// <summary>The provenance token safe to show staff. Computed each access,
    /// never stored.</summary>
    [JsonIgnore]
    public string? SafeOrigin => ManifestProvenance.Sanitise(Origin);

    /// <summary>True only for the exact origin token ".res" — a file reached
    /// by unpacking a .res archive.</summary>
    [JsonIgnore]
    public bool EnteredViaMapResource =>
        string.Equals(SafeOrigin, ManifestProvenance.MapResourceOrigin, StringComparison.OrdinalIgnoreCase);

    /// <summary>The true number of referrers, which can exceed the sample kept in
    /// SafeReferencedBy.</summary>
    [JsonIgnore]
    public int ReferencedByCount => ReferencedBy?.Count ?? 0;

    /// <summary>The sanitised, sample-capped chain for display.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> SafeReferencedBy => ManifestProvenance.SanitiseAll(ReferencedBy);
}

/// <summary>
/// Sanitising for server-supplied provenance tokens.
///
/// Every token from the manifest is untrusted input:
///   - a value that does not fit the token vocabulary is REJECTED, not
///     truncated-and-displayed;
///   - length is capped so one token cannot be used to break a layout.
/// </summary>
public static class ManifestProvenance
{
    /// <summary>Shown when the server sent no origin — distinct from a rejected value.</summary>
    public const string None = "(none)";

    /// <summary>Shown when a value was present but did not survive sanitising.
    /// Says so instead of silently omitting the row, so a tampered manifest
    /// cannot *remove* information by sending garbage.</summary>
    public const string Rejected = "(rejected)";

    /// <summary>The origin token meaning "reached by unpacking a .res file".</summary>
    public const string MapResourceOrigin = ".res";

    // A provenance token may hold only ASCII letters, digits, '.', '_' and '-';
    // anything else, and any '..', is rejected rather than repaired.
    internal const int MaxTokenLength = 64;

    /// <summary>How many referrer entries this client keeps from one row.</summary>
    public const int MaxReferencedBySample = 8;

    /// <summary>
    /// Returns None for null, empty or whitespace input, Rejected for a present value that fails
    /// any check, and otherwise the trimmed token unchanged. Example: "  .res " gives ".res"; "a/b"
    /// gives "(rejected)".
    /// </summary>
    public static string Sanitise(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return None;
        }

        // Trimming happens before the length check, so surrounding whitespace does not count
        // toward the 64-character cap.
        string token = raw.Trim();
        if (token.Length > MaxTokenLength)
        {
            return Rejected;
        }

        foreach (char c in token)
        {
            // Only ASCII letters and digits pass here; non-ASCII letters are rejected even though
            // char.IsLetterOrDigit would accept them.
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('.' or '_' or '-'))
            {
                return Rejected;
            }
        }

        // Checked after the character scan, so a token like "a..b" is made only of allowed
        // characters yet is still rejected.
        if (token.Contains("..", StringComparison.Ordinal))
        {
            return Rejected;
        }

        return token;
    }

    /// <summary>Applies <see cref="Sanitise"/> to a referrer or target list,
    /// dropping nothing but capping the count. An empty or absent list means
    /// "the server recorded none", which is a statement about the server's
    /// data, not about the file.</summary>
    public static IReadOnlyList<string> SanitiseAll(IReadOnlyList<string>? raw)
    {
        // Null and empty lists both give an empty list, never null.
        if (raw is null || raw.Count == 0)
        {
            return [];
        }

        // Entries past the sample cap are cut off, not rejected; ReferencedByCount still reports
        // the full count. Example: 20 referrers give 8 tokens and a count of 20.
        int count = Math.Min(raw.Count, MaxReferencedBySample);
        List<string> tokens = new(count);
        for (int i = 0; i < count; i++)
        {
            // Each rejected element stays in the list as Rejected, so positions line up with the
            // raw list.
            tokens.Add(Sanitise(raw[i]));
        }

        return tokens;
    }
}
