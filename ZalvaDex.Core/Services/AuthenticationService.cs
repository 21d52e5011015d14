/*
 * Wraps the account server's HTTP endpoints for login, first login, password recovery and change,
 * profile reads and edits, bundle failure reports and session ZIP upload. Each request method
 * catches its own exceptions and turns them into a result object, so callers branch on Success
 * rather than catching. All calls go through one shared HttpClient with URLs built from the
 * trimmed base address, and each call bounds itself with its own cancellation token: 15 seconds
 * for short calls, 5 minutes for the upload. The login-style methods return an AuthResult whose
 * session token the other methods send as a Bearer header. Those methods refuse before any network
 * traffic when the token is blank.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Handles authentication with the ELLEREL API.
/// </summary>
public class AuthenticationService
{
    /// <summary>
    /// Shared pooled client from CoreHttp. No per-instance settings are changed on it; each call
    /// applies its timeout through a cancellation token instead.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Base address without a trailing slash, so every endpoint is formed as base plus "/api/...".
    /// </summary>
    private readonly string _apiBaseUrl;

    // Upload covers the full refuse-to-bounce surface (witness retry, verdict retry,
    // 409 match_already_analyzed, 401 session re-login) — give the server ample time.
    private static readonly TimeSpan ShortRpcTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Used only by UploadZipAsync. Its token is created after the multipart form is built, so the
    /// five minutes cover sending the ZIP and reading the response, not opening the file.
    /// </summary>
    private static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The base address is normalised once here and never changes. A null apiBaseUrl throws from
    /// TrimEnd.
    /// </summary>
    public AuthenticationService(string apiBaseUrl)
    {
        // For example, a base of "x/" becomes "x", so "x/api/auth/login" is produced instead of a
        // double slash.
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        _http = CoreHttp.Shared; // shared pooled client
    }

    /// <summary>Client version sent with logins; the API enforces a minimum.
    /// Read live from the assembly version (major.minor.build), so it always
    /// tracks the shipped build; "0.0.0" if no version is available.</summary>
    public static string ClientVersion
        => typeof(AuthenticationService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Parse the response body if it's JSON; otherwise return an empty
    /// JsonElement. Tolerates CDN HTML 502/504 pages and similar, which would
    /// otherwise throw JsonException and masquerade as connection errors.</summary>
    private static async Task<JsonElement> ReadJsonSafeAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // An empty JSON object is returned on failure, so every TryGet helper then yields null and
        // callers fall back to their default error texts instead of reporting a connection error.
        try
        {
            // The caller's token also bounds the body read, so a stalled body still ends at the
            // call's timeout. ReadFromJsonAsync throws NotSupportedException for a non-JSON
            // content type and JsonException for malformed JSON; both are caught below.
            return await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
        }
        catch (JsonException) { return JsonDocument.Parse("{}").RootElement.Clone(); }
        catch (NotSupportedException) { return JsonDocument.Parse("{}").RootElement.Clone(); }
    }

    /// <summary>
    /// Login with Steam ID and password.
    /// </summary>
    public async Task<AuthResult> LoginAsync(string steamId, string password, HardwareFingerprint? hwid = null)
    {
        // Every failure path returns an AuthResult; the catch turns timeouts, network errors and
        // anything else into a connection error.
        try
        {
            // A new source per call gives this request, including the body read, 15 seconds in
            // total.
            using var cts = new CancellationTokenSource(ShortRpcTimeout);
            // The steamId is trimmed before sending. The hwid field is sent as null when no
            // fingerprint is given.
            var loginResponse = await _http.PostAsJsonAsync(
                $"{_apiBaseUrl}/api/auth/login",
                new { steamId = steamId.Trim(), password, clientVersion = ClientVersion, hwid = BuildHwidPayload(hwid) },
                cts.Token);

            // The body is read before the status is checked because both the 426 branch and the
            // failure branch take their texts from it.
            var body = await ReadJsonSafeAsync(loginResponse, cts.Token);

            // A 426 status must be tested before the general failure check below, because it is
            // also a non-success status and would otherwise be reported as a plain login failure
            // without the update details.
            if (loginResponse.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                // The update message falls back to "Update required." when the body has no
                // message. LatestVersion and DownloadUrl stay null when the body lacks them.
                return new AuthResult
                {
                    Success = false,
                    UpdateRequired = true,
                    Error = TryGetString(body, "error") ?? "update_required",
                    UpdateMessage = TryGetString(body, "message") ?? "Update required.",
                    LatestVersion = TryGetString(body, "latestVersion"),
                    DownloadUrl = TryGetString(body, "downloadUrl"),
                    SteamId = steamId
                };
            }
            // The server's "error" string is used when present; an HTML error page parsed as empty
            // JSON yields the fallback "Login failed.".
            if (!loginResponse.IsSuccessStatusCode)
            {
                // Failure results carry steamId as it was passed in, while the success result
                // below carries the trimmed value.
                return new AuthResult
                {
                    Success = false,
                    Error = TryGetString(body, "error") ?? "Login failed.",
                    SteamId = steamId
                };
            }

            // SessionKey is never null: a missing or malformed key becomes an empty array.
            // MustChangePassword defaults to false here, unlike on first login.
            return new AuthResult
            {
                Success = true,
                SteamId = steamId.Trim(),
                Nickname = TryGetString(body, "nickname") ?? "",
                SessionToken = TryGetString(body, "sessionToken"),
                SessionKey = TryDecodeSessionKey(TryGetString(body, "sessionKey")),
                MustChangePassword = TryGetBool(body, "mustChangePassword") ?? false
            };
        }
        catch (Exception ex)
        {
            // Wraps the exception message as "Connection error: ..." so the UI receives the same
            // shape as a server-reported error.
            return ConnectionError(ex);
        }
    }

    /// <summary>
    /// First login: server generates the password for the given SteamID.
    /// Client must then change the password.
    /// </summary>
    public async Task<AuthResult> FirstLoginAsync(string steamId, HardwareFingerprint? hwid = null)
    {
        // Same request and result flow as LoginAsync, but without a password; the server returns
        // the generated one.
        try
        {
            // Fifteen-second bound covering both the request and the body read.
            using var cts = new CancellationTokenSource(ShortRpcTimeout);
            var response = await _http.PostAsJsonAsync(
                $"{_apiBaseUrl}/api/auth/first-login",
                new { steamId = steamId.Trim(), clientVersion = ClientVersion, hwid = BuildHwidPayload(hwid) },
                cts.Token);

            // Parsed before the status checks so the update and error branches can read their
            // fields.
            var body = await ReadJsonSafeAsync(response, cts.Token);

            // Tested before the general failure check so the 426 update details are not lost.
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                // Same update-required shape as in LoginAsync, with the same fallback texts.
                return new AuthResult
                {
                    Success = false,
                    UpdateRequired = true,
                    Error = TryGetString(body, "error") ?? "update_required",
                    UpdateMessage = TryGetString(body, "message") ?? "Update required.",
                    LatestVersion = TryGetString(body, "latestVersion"),
                    DownloadUrl = TryGetString(body, "downloadUrl"),
                    SteamId = steamId
                };
            }
            // Any other non-success status ends here, with "First login failed." when the body has
            // no error string.
            if (!response.IsSuccessStatusCode)
            {
                // Failure results keep steamId untrimmed, as in LoginAsync.
                return new AuthResult
                {
                    Success = false,
                    Error = TryGetString(body, "error") ?? "First login failed.",
                    SteamId = steamId
                };
            }

            // The generated password is read from the "password" field. MustChangePassword
            // defaults to true when the server omits it, so a first login asks for a new password
            // unless the server says otherwise.
            return new AuthResult
            {
                Success = true,
                IsFirstLogin = true,
                SteamId = steamId.Trim(),
                Nickname = TryGetString(body, "nickname") ?? "",
                GeneratedPassword = TryGetString(body, "password"),
                SessionToken = TryGetString(body, "sessionToken"),
                SessionKey = TryDecodeSessionKey(TryGetString(body, "sessionKey")),
                MustChangePassword = TryGetBool(body, "mustChangePassword") ?? true
            };
        }
        catch (Exception ex)
        {
            // Converts any thrown exception, including the timeout, into the shared
            // connection-error shape.
            return ConnectionError(ex);
        }
    }

    /// <summary>
    /// Lost/forgot password: server generates a fresh one.
    /// Unauthenticated on purpose.
    /// </summary>
    public async Task<AuthResult> RecoverPasswordAsync(string steamId, HardwareFingerprint? hwid = null)
    {
        // Same flow as FirstLoginAsync, but no session token or key is read, so the caller is not
        // logged in after recovery.
        try
        {
            // Fifteen-second bound for the request and the body read.
            using var cts = new CancellationTokenSource(ShortRpcTimeout);
            // No session token is sent; only steamId, client version and fingerprint identify the
            // request.
            var response = await _http.PostAsJsonAsync(
                $"{_apiBaseUrl}/api/auth/recover-password",
                new { steamId = steamId.Trim(), clientVersion = ClientVersion, hwid = BuildHwidPayload(hwid) },
                cts.Token);

            // Parsed before the status checks so both branches below can read their fields.
            var body = await ReadJsonSafeAsync(response, cts.Token);

            // Tested before the general failure check so the 426 update details reach the caller.
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                // Same update-required shape and fallbacks as the login methods.
                return new AuthResult
                {
                    Success = false,
                    UpdateRequired = true,
                    Error = TryGetString(body, "error") ?? "update_required",
                    UpdateMessage = TryGetString(body, "message") ?? "Update required.",
                    LatestVersion = TryGetString(body, "latestVersion"),
                    DownloadUrl = TryGetString(body, "downloadUrl"),
                    SteamId = steamId
                };
            }
            // Other non-success statuses produce "Recovery failed." when the body gives no error
            // string.
            if (!response.IsSuccessStatusCode)
            {
                // Failure results keep steamId untrimmed, as in the other login-style methods.
                return new AuthResult
                {
                    Success = false,
                    Error = TryGetString(body, "error") ?? "Recovery failed.",
                    SteamId = steamId
                };
            }

            // The new password comes from the "newPassword" field, not "password" as in
            // FirstLoginAsync. MustChangePassword is forced to true whatever the body says.
            return new AuthResult
            {
                Success = true,
                SteamId = steamId.Trim(),
                Nickname = TryGetString(body, "nickname") ?? "",
                GeneratedPassword = TryGetString(body, "newPassword"),
                MustChangePassword = true
            };
        }
        catch (Exception ex)
        {
            // Any exception, including the 15-second cancellation, becomes a connection-error
            // result.
            return ConnectionError(ex);
        }
    }

    /// <summary>
    /// Reset password (requires current password).
    /// </summary>
    public async Task<AuthResult> ResetPasswordAsync(string steamId, string currentPassword)
    {
        // Unlike the login methods, this sends no client version or fingerprint, has no 426
        // branch, and its results carry no SteamId.
        try
        {
            // Fifteen-second bound for the request and the body read.
            using var cts = new CancellationTokenSource(ShortRpcTimeout);
            // Steam ID and current password travel in the JSON body; no Bearer token is used.
            var response = await _http.PostAsJsonAsync(
                $"{_apiBaseUrl}/api/auth/reset-password",
                new { steamId = steamId.Trim(), currentPassword },
                cts.Token);

            // Parsed before the status check so the failure branch can use the server's error
            // text.
            var body = await ReadJsonSafeAsync(response, cts.Token);

            // Every non-success status, including 426, lands here with the server's error string
            // or "Reset failed.".
            if (!response.IsSuccessStatusCode)
            {
                // No SteamId is set on this failure result, unlike the login-style methods.
                return new AuthResult
                {
                    Success = false,
                    Error = TryGetString(body, "error") ?? "Reset failed."
                };
            }

            // On success only GeneratedPassword is filled, from the "newPassword" field; it is
            // null if the server omits it.
            return new AuthResult
            {
                Success = true,
                GeneratedPassword = TryGetString(body, "newPassword")
            };
        }
        catch (Exception ex)
        {
            // Builds the same "Connection error: ..." text that ConnectionError produces.
            return new AuthResult
            {
                Success = false,
                Error = $"Connection error: {ex.Message}"
            };
        }
    }

    /// <summary>Set or change the account password while logged in (session token).</summary>
    public async Task<ProfileActionResult> SetPasswordAsync(string sessionToken, string currentPassword, string newPassword)
    {
        // A blank token fails immediately without contacting the server.
        if (string.IsNullOrWhiteSpace(sessionToken))
            return new ProfileActionResult { Success = false, Error = "not_logged_in", Message = "Not logged in." };
        // From here every failure, thrown or server-reported, becomes a ProfileActionResult.
        try
        {
            // Fifteen-second bound for the request and the body read.
            using var cts = new CancellationTokenSource(ShortRpcTimeout);
            // Built as an HttpRequestMessage rather than PostAsJsonAsync so a per-request
            // Authorization header can be set without touching the shared client's defaults.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/auth/set-password");
            // Both passwords go in a JSON body.
            req.Content = JsonContent.Create(new { currentPassword, newPassword });
            // The session token is sent as a Bearer token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            // Sent on the shared client with this call's token.
            var resp = await _http.SendAsync(req, cts.Token);
            // Read even on success, though only the failure branch uses it.
            var body = await ReadJsonSafeAsync(resp, cts.Token);
            // On any non-success status the server's error string is read.
            if (!resp.IsSuccessStatusCode)
            {
                // A body without an "error" string gives null, so the fallbacks below apply.
                var err = TryGetString(body, "error");
                // When present, the server's error string fills both Error and Message. Without
                // one, Error gets a code and Message a readable sentence.
                return new ProfileActionResult { Success = false, Error = err ?? "set_password_failed", Message = err ?? "Could not set password." };
            }
            // The success message is fixed; nothing from the body is used.
            return new ProfileActionResult { Success = true, Message = "Password saved." };
        }
        catch (Exception ex)
        {
            // Thrown exceptions, including the timeout, get the error code "connection" with the
            // exception text as the message.
            return new ProfileActionResult { Success = false, Error = "connection", Message = ex.Message };
        }
    }

    /// <summary>
    /// Fetch the account profile.
    /// </summary>
    public async Task<ProfileInfo> GetProfileAsync(string sessionToken)
    {
        // A blank token returns a failure with Error "not_logged_in" before any request.
        if (string.IsNullOrWhiteSpace(sessionToken))
            return new ProfileInfo { Success = false, Error = "not_logged_in" };
        // Failures from here on are returned as a ProfileInfo with Success false.
        try
        {
            // Fifteen-second bound for the request and the body read.
            using var cts = new CancellationTokenSource(ShortRpcTimeout);
            // GET with no body, authorised by the Bearer token set below.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/profile/me");
            // The session token is sent as a Bearer token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            // Sent on the shared client with this call's token.
            var resp = await _http.SendAsync(req, cts.Token);
            // Read before the status check so the failure branch can use its error text.
            var body = await ReadJsonSafeAsync(resp, cts.Token);
            // On a non-success status only Error is set; all other profile fields keep their
            // defaults.
            if (!resp.IsSuccessStatusCode)
                return new ProfileInfo { Success = false, Error = TryGetString(body, "error") ?? "profile fetch failed" };

            // A missing or JSON-null preview stays null. Any other value is cloned so the stored
            // element remains readable independently of this response.
            JsonElement? preview = body.TryGetProperty("preview", out var p) && p.ValueKind != JsonValueKind.Null
                ? p.Clone() : null;
            // When "publishing" is absent or not an object, pub is the default element whose
            // ValueKind is Undefined, and the guards below never read from it.
            var pub = body.TryGetProperty("publishing", out var pu) && pu.ValueKind == JsonValueKind.Object ? pu : default;
            // Defaults when fields are missing: CurrentConsentVersion 1, Consented and HasBundle
            // false, ConsentVersion null. For example, "publishing": {"canMakeMain": true} gives
            // Publishes true, CanMakeMain true and BlockedByOtherProfile false.
            return new ProfileInfo
            {
                Success = true,
                DisplayName = TryGetString(body, "displayName") ?? "",
                CurrentConsentVersion = TryGetInt(body, "currentConsentVersion") ?? 1,
                Consented = TryGetBool(body, "consented") ?? false,
                ConsentVersion = TryGetInt(body, "consentVersion"),
                HasBundle = TryGetBool(body, "hasBundle") ?? false,
                Preview = preview,
                Publishes = pub.ValueKind == JsonValueKind.Object ? (TryGetBool(pub, "publishes") ?? true) : true,
                CanMakeMain = pub.ValueKind == JsonValueKind.Object && (TryGetBool(pub, "canMakeMain") ?? false),
                BlockedByOtherProfile = pub.ValueKind == JsonValueKind.Object && (TryGetBool(pub, "blockedByOtherProfile") ?? false)
            };
        }
        catch (Exception ex)
        {
            // The exception text is prefixed so it matches the connection-error wording used by
            // the auth methods.
            return new ProfileInfo { Success = false, Error = "Connection error: " + ex.Message };
        }
    }

    /// <summary>Record the user's typed consent to profile publishing for the given consent version.</summary>
    public async Task<ProfileActionResult> SetProfileConsentAsync(string sessionToken, string typedConfirmation, int consentVersion)
    {
        // A blank token fails before any request with Error "not_logged_in" and no Message.
        if (string.IsNullOrWhiteSpace(sessionToken))
            return new ProfileActionResult { Success = false, Error = "not_logged_in" };
        // Every failure from here on is returned, not thrown.
        try
        {
            // Fifteen-second bound for the request and the body read.
            using var cts = new CancellationTokenSource(ShortRpcTimeout);
            // POST to the consent endpoint, authorised by the Bearer token set below.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/profile/consent");
            // Sends the confirmation text exactly as typed, together with the consent version it
            // answers.
            req.Content = JsonContent.Create(new { typedConfirmation, consentVersion });
            // The session token is sent as a Bearer token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            // Sent on the shared client with this call's token.
            var resp = await _http.SendAsync(req, cts.Token);
            // Read on both outcomes, since the success branch also takes its message from the
            // body.
            var body = await ReadJsonSafeAsync(resp, cts.Token);
            // Both Error and Message come straight from the body and may be null when it lacks
            // them.
            if (!resp.IsSuccessStatusCode)
                return new ProfileActionResult { Success = false, Error = TryGetString(body, "error"), Message = TryGetString(body, "message") };
            // The success message is the server's own and may be null.
            return new ProfileActionResult { Success = true, Message = TryGetString(body, "message") };
        }
        catch (Exception ex) { return new ProfileActionResult { Success = false, Error = "connection", Message = ex.Message }; }
    }

    /// <summary>
    /// Same pattern as SetProfileConsentAsync, with no request data beyond the token.
    /// </summary>
    public async Task<ProfileActionResult> RevokeProfileAsync(string sessionToken)
    {
        // A blank token fails before any request.
        if (string.IsNullOrWhiteSpace(sessionToken))
            return new ProfileActionResult { Success = false, Error = "not_logged_in" };
        // All failures from here on become a ProfileActionResult.
        try
        {
            // Fifteen-second bound for the request and the body read.
            using var cts = new CancellationTokenSource(ShortRpcTimeout);
            // POST to the revoke endpoint, authorised by the Bearer token set below.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/profile/revoke");
            // An explicit empty JSON object is sent, so the request still carries a JSON body and
            // content type.
            req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            // The session token is sent as a Bearer token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            // Sent on the shared client with this call's token.
            var resp = await _http.SendAsync(req, cts.Token);
            // Read on both outcomes because both branches use the body's message.
            var body = await ReadJsonSafeAsync(resp, cts.Token);
            // Error and Message come from the body and may be null.
            if (!resp.IsSuccessStatusCode)
                return new ProfileActionResult { Success = false, Error = TryGetString(body, "error"), Message = TryGetString(body, "message") };
            // Success passes the server's message through unchanged.
            return new ProfileActionResult { Success = true, Message = TryGetString(body, "message") };
        }
        catch (Exception ex) { return new ProfileActionResult { Success = false, Error = "connection", Message = ex.Message }; }
    }

    /// <summary>Make this profile the account's main one.</summary>
    public async Task<ProfileActionResult> SetProfileMainAsync(string sessionToken)
    {
        // A blank token fails before any request.
        if (string.IsNullOrWhiteSpace(sessionToken))
            return new ProfileActionResult { Success = false, Error = "not_logged_in" };
        // All failures from here on become a ProfileActionResult.
        try
        {
            // Fifteen-second bound for the request and the body read.
            using var cts = new CancellationTokenSource(ShortRpcTimeout);
            // POST to the main-profile endpoint, authorised by the Bearer token set below.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/profile/main");
            // An empty JSON object body, as in RevokeProfileAsync.
            req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            // The session token is sent as a Bearer token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            // Sent on the shared client with this call's token.
            var resp = await _http.SendAsync(req, cts.Token);
            // Read on both outcomes because both branches use the body's message.
            var body = await ReadJsonSafeAsync(resp, cts.Token);
            // Error and Message come from the body and may be null.
            if (!resp.IsSuccessStatusCode)
                return new ProfileActionResult { Success = false, Error = TryGetString(body, "error"), Message = TryGetString(body, "message") };
            // Success passes the server's message through unchanged.
            return new ProfileActionResult { Success = true, Message = TryGetString(body, "message") };
        }
        catch (Exception ex) { return new ProfileActionResult { Success = false, Error = "connection", Message = ex.Message }; }
    }

    /// <summary>Upload the avatar bytes to the account.</summary>
    public async Task<ProfileActionResult> UploadAvatarAsync(string sessionToken, byte[] bytes, string fileName)
    {
        // The token is checked before the bytes, so a logged-out call with no bytes reports
        // "not_logged_in".
        if (string.IsNullOrWhiteSpace(sessionToken))
            return new ProfileActionResult { Success = false, Error = "not_logged_in" };
        // Null or zero-length data is rejected locally with Error "empty" instead of being sent.
        if (bytes == null || bytes.Length == 0)
            return new ProfileActionResult { Success = false, Error = "empty" };
        // From here every failure becomes a ProfileActionResult.
        try
        {
            // The 15-second short-call bound also covers sending the image bytes.
            using var cts = new CancellationTokenSource(ShortRpcTimeout);
            // Disposed at the end of the method; it owns the byte part added below.
            using var form = new MultipartFormDataContent();
            // Wraps the caller's array; it is read when the request is sent.
            var part = new ByteArrayContent(bytes);
            // The part is labelled as generic binary whatever the file name says.
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Sent as the "avatar" form field. A blank file name is replaced by "avatar" so the
            // part always has a file name.
            form.Add(part, "avatar", string.IsNullOrWhiteSpace(fileName) ? "avatar" : fileName);
            // POST to the avatar endpoint.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/profile/avatar");
            // The multipart form becomes the request body.
            req.Content = form;
            // The session token is sent as a Bearer token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            // Sent on the shared client with this call's token.
            var resp = await _http.SendAsync(req, cts.Token);
            // Read before the status check so the failure branch can use it.
            var body = await ReadJsonSafeAsync(resp, cts.Token);
            // The message falls back from "message" to "detail"; Error may be null.
            if (!resp.IsSuccessStatusCode)
                return new ProfileActionResult { Success = false, Error = TryGetString(body, "error"), Message = TryGetString(body, "message") ?? TryGetString(body, "detail") };
            // The success message is fixed; nothing from the body is used.
            return new ProfileActionResult { Success = true, Message = "Avatar updated." };
        }
        catch (Exception ex) { return new ProfileActionResult { Success = false, Error = "connection", Message = ex.Message }; }
    }

    /// <summary>Set the short player bio (empty clears it).</summary>
    public async Task<ProfileActionResult> SetBioAsync(string sessionToken, string bio)
    {
        // A blank token fails before any request.
        if (string.IsNullOrWhiteSpace(sessionToken))
            return new ProfileActionResult { Success = false, Error = "not_logged_in" };
        // All failures from here on become a ProfileActionResult.
        try
        {
            // Fifteen-second bound for the request and the body read.
            using var cts = new CancellationTokenSource(ShortRpcTimeout);
            // POST to the bio endpoint, authorised by the Bearer token set below.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/profile/bio");
            // The bio is sent as given; an empty string is sent as is.
            req.Content = JsonContent.Create(new { bio });
            // The session token is sent as a Bearer token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            // Sent on the shared client with this call's token.
            var resp = await _http.SendAsync(req, cts.Token);
            // Read before the status check so the failure branch can use it.
            var body = await ReadJsonSafeAsync(resp, cts.Token);
            // Error and Message come from the body and may be null.
            if (!resp.IsSuccessStatusCode)
                return new ProfileActionResult { Success = false, Error = TryGetString(body, "error"), Message = TryGetString(body, "message") };
            // The success message is fixed.
            return new ProfileActionResult { Success = true, Message = "Bio saved." };
        }
        catch (Exception ex) { return new ProfileActionResult { Success = false, Error = "connection", Message = ex.Message }; }
    }

    /// <summary>
    /// Fire-and-forget diagnostic: one bundle's artifact set failed so badly it wasn't
    /// uploaded. Never throws — a failed report just returns false.
    /// </summary>
    public async Task<bool> ReportBundleFailureAsync(string sessionToken, BundleFailureReport report, CancellationToken ct = default)
    {
        // A blank token gives false without a request.
        if (string.IsNullOrWhiteSpace(sessionToken)) return false;
        // The bare catch below swallows everything, including the caller's cancellation, so the
        // only outcome the caller sees is the returned bool.
        try
        {
            // Linking keeps the caller's token in force; CancelAfter then adds the 15-second cap,
            // and whichever fires first cancels the send.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ShortRpcTimeout);
            // The report object is serialised as the JSON body.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/session/bundle-failure")
            {
                Content = JsonContent.Create(report)
            };
            // The session token is sent as a Bearer token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            // Sent on the shared client with the linked token.
            var resp = await _http.SendAsync(req, cts.Token);
            // The response body is never read; only the status decides the result.
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Upload session data ZIP to the API server. match_id + server_endpoint are
    /// passed as multipart fields when present. observedMatchIds is the client's
    /// own observed-since-last-upload match history. verdict and
    /// recentUpdateAttempts are sent only when non-empty.
    /// </summary>
    public async Task<UploadResult> UploadZipAsync(
        string sessionToken, string zipPath, string? matchId = null, string? serverEndpoint = null,
        IReadOnlyList<string>? observedMatchIds = null,
        VerdictSummary? verdict = null,
        IReadOnlyList<UpdateAttemptRecord>? recentUpdateAttempts = null)
    {
        // A blank token fails before the file is opened.
        if (string.IsNullOrWhiteSpace(sessionToken))
            return new UploadResult { Success = false, ErrorMessage = "Missing session token (logged out?)." };

        // Catch order matters: cancellation first, then local I/O, then network errors, then
        // everything else.
        try
        {
            // FileShare.ReadWrite lets the ZIP open even while another handle has it open for
            // writing. A missing file throws FileNotFoundException, an IOException, and is
            // reported as a local I/O error.
            using var fileStream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Disposed at the end of the method together with the stream part, so the file stays
            // open until the request has finished.
            using var form = new MultipartFormDataContent();
            // The stream is read only during SendAsync.
            form.Add(new StreamContent(fileStream), "zip", Path.GetFileName(zipPath));
            // Each optional field is added only when it has a value, so an absent field means "not
            // provided" to the server.
            if (!string.IsNullOrWhiteSpace(matchId))
                form.Add(new StringContent(matchId), "match_id");
            // Added only when present.
            if (!string.IsNullOrWhiteSpace(serverEndpoint))
                form.Add(new StringContent(serverEndpoint), "server_endpoint");
            // Sent as a JSON array string, for example ["a","b"], and only when the list has at
            // least one entry.
            if (observedMatchIds != null && observedMatchIds.Count > 0)
                form.Add(new StringContent(JsonSerializer.Serialize(observedMatchIds)), "observed_match_ids");
            // Serialised to JSON whenever it is not null.
            if (verdict != null)
                form.Add(new StringContent(JsonSerializer.Serialize(verdict)), "verdict");
            // Sent only when the list has entries.
            if (recentUpdateAttempts != null && recentUpdateAttempts.Count > 0)
                form.Add(new StringContent(JsonSerializer.Serialize(recentUpdateAttempts)), "recent_update_attempts");

            // POST to the upload endpoint.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/session/upload");
            // The multipart form becomes the request body.
            req.Content = form;
            // The session token is sent as a Bearer token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);

            // Five-minute bound for sending the ZIP and reading any error body.
            using var cts = new CancellationTokenSource(UploadTimeout);
            // Sent on the shared client with this call's token.
            var resp = await _http.SendAsync(req, cts.Token);
            // Any success status counts as accepted; the body is not read.
            if (resp.IsSuccessStatusCode)
                return new UploadResult { Success = true };

            // Stays null if the body cannot be read, which ParseUploadRefusal treats as retryable.
            string? body = null;
            // Errors while reading the error body are ignored so the status line can still be
            // reported.
            try { body = await resp.Content.ReadAsStringAsync(cts.Token); } catch { }
            // The body decides whether a retry or discarding the bundle is appropriate.
            var (retryable, discard, errText) = ParseUploadRefusal(body);
            // Without server text the message uses the status, for example "Server returned HTTP
            // 503 Service Unavailable".
            return new UploadResult
            {
                Success = false,
                Retryable = retryable,
                DiscardBundle = discard,
                ErrorMessage = errText ?? $"Server returned HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}"
            };
        }
        catch (OperationCanceledException)
        {
            // Also catches TaskCanceledException, which derives from OperationCanceledException,
            // so any cancellation reads as a timeout.
            return new UploadResult { Success = false, ErrorMessage = "Upload timed out (>5 min). Check connection." };
        }
        catch (IOException ioEx)
        {
            // Covers failures to open or read the ZIP.
            return new UploadResult { Success = false, ErrorMessage = $"Local I/O error: {ioEx.Message}" };
        }
        catch (HttpRequestException httpEx)
        {
            // Covers connection and transport failures.
            return new UploadResult { Success = false, ErrorMessage = $"Network error: {httpEx.Message}" };
        }
        catch (Exception ex)
        {
            // Any other exception is reported with its type name for diagnosis.
            return new UploadResult { Success = false, ErrorMessage = $"{ex.GetType().Name}: {ex.Message}" };
        }
    }

    /// <summary>Pure parser: turns the upload endpoint's error JSON into
    /// (retryable, discardBundle, text). retryable defaults true on unreadable
    /// bodies; discardBundle only on true.</summary>
    internal static (bool Retryable, bool DiscardBundle, string? Error) ParseUploadRefusal(string? body)
    {
        // A null, empty or whitespace body is treated as retryable, never discard, with no text.
        if (string.IsNullOrWhiteSpace(body)) return (true, false, null);
        // Malformed JSON below falls back to the same default.
        try
        {
            // The document is disposed on return; only bools and strings copied out of it are
            // returned.
            using var doc = JsonDocument.Parse(body);
            // Only an object root carries the fields.
            var root = doc.RootElement;
            // A non-object root such as "[]" or "5" gives the default (true, false, null).
            if (root.ValueKind != JsonValueKind.Object) return (true, false, null);
            // Retryable is false only when the field is the literal false; a missing field or
            // "retryable": "false" as a string stays true.
            bool retryable = !root.TryGetProperty("retryable", out var r) || r.ValueKind != JsonValueKind.False;
            // Discard is true only for the literal true. For example
            // {"retryable":false,"discard_bundle":true,"error":"match_already_analyzed"} gives
            // (false, true, "match_already_analyzed").
            bool discard = root.TryGetProperty("discard_bundle", out var d) && d.ValueKind == JsonValueKind.True;
            // "reason" wins over "error"; a blank or non-string reason falls through to error.
            string? text = TextOf(root, "reason") ?? TextOf(root, "error");
            // Returns the flags and the chosen text, which may be null.
            return (retryable, discard, text);
        }
        catch (JsonException) { return (true, false, null); }
    }

    /// <summary>
    /// Returns a property's string only when it is a non-blank JSON string, so a fallback chain
    /// moves on past empty or mistyped values.
    /// </summary>
    private static string? TextOf(JsonElement root, string name)
    {
        // A missing property or a non-string value gives null.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        // Read once the kind has been checked as a string.
        var s = el.GetString();
        // Whitespace-only text counts as absent.
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>Format a request exception into the AuthResult error shape the UI expects.</summary>
    private static AuthResult ConnectionError(Exception ex) => new()
    {
        Success = false,
        Error = $"Connection error: {ex.Message}"
    };

    /// <summary>
    /// A null fingerprint yields null, which is sent as a JSON null under "hwid". Otherwise the
    /// fingerprint's fields are renamed to the camel-case keys the request body carries.
    /// </summary>
    private static object? BuildHwidPayload(HardwareFingerprint? hwid)
        => hwid is null ? null : new
        {
            composite    = hwid.CompositeHwid,
            cpu          = hwid.CpuId,
            motherboard  = hwid.MotherboardSerial,
            disk         = hwid.DiskSerial,
            machineGuid  = hwid.MachineGuid,
            narrowHwid   = hwid.NarrowHwid,
            narrowComputable = hwid.NarrowHwidComputable,
        };

    /// <summary>
    /// A missing property or a JSON null gives null; any other non-string value makes GetString
    /// throw, which the calling method's catch reports as a connection error.
    /// </summary>
    private static string? TryGetString(JsonElement el, string property)
        => el.TryGetProperty(property, out var value) ? value.GetString() : null;

    /// <summary>
    /// Returns null for a missing property, a non-number, or a number outside the Int32 range; 3.5
    /// also gives null because TryGetInt32 rejects fractions.
    /// </summary>
    private static int? TryGetInt(JsonElement el, string property)
        => el.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// Only the literals true and false count; a string such as "true" gives null, so the caller's
    /// default applies.
    /// </summary>
    private static bool? TryGetBool(JsonElement el, string property)
        => el.TryGetProperty(property, out var value)
           && (value.ValueKind is JsonValueKind.True or JsonValueKind.False) ? value.GetBoolean() : null;

    /// <summary>Decode the server's base64 session key. Returns an empty array on absence/garbage.</summary>
    private static byte[] TryDecodeSessionKey(string? base64)
    {
        // Null or empty input gives an empty array rather than null, so SessionKey is never null.
        if (string.IsNullOrEmpty(base64)) return Array.Empty<byte>();
        // Malformed base64 throws FormatException, which is caught and turned into an empty array;
        // callers should treat a zero-length key as having no key.
        try { return Convert.FromBase64String(base64); }
        catch { return Array.Empty<byte>(); }
    }
}
