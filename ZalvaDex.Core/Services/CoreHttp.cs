namespace ZalvaDex.Core.Services;

/// <summary>
/// Core's shared outbound client, with no client-level timeout.
/// </summary>
internal static class CoreHttp
{
    /// <summary>
    /// No client-level timeout, so every caller must bound its own requests with a
    /// CancellationToken.
    /// </summary>
    public static readonly HttpClient Shared = new HttpClient
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };
}
