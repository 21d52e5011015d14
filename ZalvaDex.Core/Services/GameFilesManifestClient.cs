/*
 * Fetches the game-files manifest over HTTP and returns it with an error string, which is null
 * after a clean fetch or a 304. FetchAsync reads the cache before sending, so the stored ETag
 * feeds the conditional request and the stored body backs the failure paths. Only a successful
 * response that carries an ETag is written back, through a temp file that is then moved over the
 * cache. A body that fails to deserialize yields a null manifest instead of an exception.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Pull-only client for GET /api/game-files-manifest. Falls back to a cached manifest when the network
/// is unavailable. The cache holds the last body with its ETag, which is sent as If-None-Match; a 304
/// reuses the cached body.
/// </summary>
public class GameFilesManifestClient
{
    /// <summary>
    /// The 15-second timeout surfaces as TaskCanceledException, which FetchAsync catches and turns
    /// into the cached fallback; cancelling through ct takes the same path.
    /// </summary>
    private static readonly HttpClient s_http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions s_jsonOpts = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _apiBaseUrl;
    private readonly string _cachePath;

    public GameFilesManifestClient(string apiBaseUrl, string? cacheDir = null)
    {
        // Trimming keeps the appended "/api/..." path from doubling the slash, so "x/" and "x"
        // build the same URL.
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        var dir = cacheDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ELLEREL Anti-Cheat");
        Directory.CreateDirectory(dir);
        _cachePath = Path.Combine(dir, "manifest_cache.json");
    }

    public async Task<(Manifest? Manifest, string? Error)> FetchAsync(CancellationToken ct = default)
    {
        (string? etag, string? cachedBody) = TryLoadCache();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _apiBaseUrl + "/api/game-files-manifest");
            if (!string.IsNullOrEmpty(etag)) req.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(etag));
            using var resp = await s_http.SendAsync(req, ct);

            // A 304 with no cached body is not a success status, so it falls through to the "no
            // cached fallback" error below.
            if (resp.StatusCode == HttpStatusCode.NotModified && cachedBody != null)
                return (ParseOrNull(cachedBody), null);

            if (!resp.IsSuccessStatusCode)
                return cachedBody != null
                    ? (ParseOrNull(cachedBody), $"manifest fetch failed (HTTP {(int)resp.StatusCode}); using cached fallback")
                    : (null, $"manifest fetch failed (HTTP {(int)resp.StatusCode}) and no cached fallback");

            string body = await resp.Content.ReadAsStringAsync(ct);
            string? bodyEtag = resp.Headers.ETag?.Tag;
            // A response without an ETag is returned but not cached, so the previous body and tag
            // stay on disk.
            if (!string.IsNullOrEmpty(bodyEtag)) TrySaveCache(bodyEtag, body);
            return (ParseOrNull(body), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return cachedBody != null
                ? (ParseOrNull(cachedBody), $"manifest fetch error ({ex.GetType().Name}); using cached fallback")
                : (null, $"manifest fetch error ({ex.GetType().Name}: {ex.Message}) and no cached fallback");
        }
    }

    private static Manifest? ParseOrNull(string json)
    {
        try { return JsonSerializer.Deserialize<Manifest>(json, s_jsonOpts); }
        catch { return null; }
    }

    private (string? Etag, string? Body) TryLoadCache()
    {
        // A missing, unreadable or malformed cache file counts as no cache, and a missing property
        // comes back as null.
        if (!File.Exists(_cachePath)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(_cachePath));
            string? etag = doc.RootElement.TryGetProperty("etag", out var e) ? e.GetString() : null;
            string? body = doc.RootElement.TryGetProperty("body", out var b) ? b.GetString() : null;
            return (etag, body);
        }
        catch { return (null, null); }
    }

    private void TrySaveCache(string etag, string body)
    {
        string tmp = _cachePath + ".tmp";
        try
        {
            string json = JsonSerializer.Serialize(new { etag, body });
            // The move replaces the cache in one step, so a write that fails partway leaves the
            // old cache file as it was.
            File.WriteAllText(tmp, json);
            File.Move(tmp, _cachePath, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
        }
    }
}
