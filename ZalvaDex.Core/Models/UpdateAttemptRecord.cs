using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

/// <summary>
/// One recorded update attempt: when the self-update reached its outcome, what it was, and
/// from which client version it was offered. Retained locally across restarts so a player sees
/// their own trail; the durable history lives on the server where telemetry can be audited.
/// </summary>
public class UpdateAttemptRecord
{
    /// <summary>
    /// Explicit camelCase names fix the persisted field names so renaming a property does not
    /// orphan stored records.
    /// </summary>
    [JsonPropertyName("attemptedAtUtc")]
    public DateTime AttemptedAtUtc { get; set; }

    [JsonPropertyName("targetVersion")]
    public string? TargetVersion { get; set; }

    [JsonPropertyName("outcome")]
    public UpdateOutcome Outcome { get; set; }

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }

    [JsonPropertyName("clientVersion")]
    public string ClientVersion { get; set; } = "";
}
