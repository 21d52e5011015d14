namespace ZalvaDex.Core.Services;

public class AuthResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string SteamId { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string? GeneratedPassword { get; set; }
    public bool IsFirstLogin { get; set; }
    public bool MustChangePassword { get; set; }
    public bool UpdateRequired { get; set; }
    public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? UpdateMessage { get; set; }
    public string? SessionToken { get; set; }
    /// <summary>
    /// Empty rather than null when no key was issued, so callers should test its length.
    /// </summary>
    public byte[] SessionKey { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Outcome of a bundle upload.
/// </summary>
public sealed class UploadResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Whether a failed attempt CAN succeed later. Defaults to true.
    /// </summary>
    public bool Retryable { get; set; } = true;

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// True when the server rejected this bundle on a property a resend can never
    /// change. Retryable decides whether the file is kept, this decides whether
    /// the caller may DELETE it.
    /// </summary>
    public bool DiscardBundle { get; set; }
}

public sealed class ProfileInfo
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>Whether this profile's verdict may be published.</summary>
    public bool Publishes { get; set; } = true;
    public string DisplayName { get; set; } = "";
    public bool Consented { get; set; }
    /// <summary>
    /// Null when the player has never consented; compare it with CurrentConsentVersion to see
    /// whether consent is current.
    /// </summary>
    public int? ConsentVersion { get; set; }
    public int CurrentConsentVersion { get; set; } = 1;
    public bool HasBundle { get; set; }
    /// <summary>
    /// Null when no preview came back; the element is kept unparsed for the caller to read.
    /// </summary>
    public System.Text.Json.JsonElement? Preview { get; set; }
    /// <summary>True when this profile can be made the main one.</summary>
    public bool CanMakeMain { get; set; }
    /// <summary>True when another profile blocks this one.</summary>
    public bool BlockedByOtherProfile { get; set; }
}

public sealed class ProfileActionResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
}
