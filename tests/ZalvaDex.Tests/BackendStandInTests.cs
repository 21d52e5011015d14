using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Stubs.Backend;

namespace ZalvaDex.Tests;

/// <summary>The client's own calls against the backend stand-in, started on 127.0.0.1 with an enrolled Steam ID.</summary>
public sealed class BackendStandInTests : IAsyncLifetime
{
    private const string SteamId = "76561198000000001";
    private readonly string _dir = Directory.CreateTempSubdirectory("zalvadex-backend-").FullName;
    private WebApplication _app = null!;
    private AuthenticationService _auth = null!;

    public async Task InitializeAsync()
    {
        // One enrolled line, ID then nickname. FirstLogin returns that nickname, and any ID not
        // listed is refused as not authorized.
        File.WriteAllText(Path.Combine(_dir, "enrolled.txt"), $"{SteamId} Alice\n");
        (_app, _auth) = await StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<(WebApplication, AuthenticationService)> StartAsync(params string[] args)
    {
        // Port 0 lets the OS pick a free port, and app.Urls then holds the bound address the
        // client is given. Extra args come after the fixed ones, so a test can add version flags.
        var app = BackendStandIn.Build(["--urls", "http://127.0.0.1:0", "--data", _dir, .. args]);
        await app.StartAsync();
        return (app, new AuthenticationService(app.Urls.First()));
    }

    [Fact]
    public async Task FirstLogin_GeneratesAPasswordOnce_AndOnlyForAnEnrolledId()
    {
        var first = await _auth.FirstLoginAsync(SteamId);
        Assert.True(first.Success);
        Assert.Equal("Alice", first.Nickname);
        Assert.False(string.IsNullOrEmpty(first.GeneratedPassword));
        // The session key is 32 bytes, the size of the random key the upload test seals with to be
        // refused.
        Assert.Equal(32, first.SessionKey.Length);
        Assert.True(first.MustChangePassword);

        // The generated password is issued once. A second FirstLogin for the same ID is refused.
        Assert.Contains("already set", (await _auth.FirstLoginAsync(SteamId)).Error);
        Assert.Contains("Not authorized", (await _auth.FirstLoginAsync("76561198000000002")).Error);
    }

    [Fact]
    public async Task Login_ChecksThePassword_AndIssuesAFreshSessionKey()
    {
        var first = await _auth.FirstLoginAsync(SteamId);

        var login = await _auth.LoginAsync(SteamId, first.GeneratedPassword!);
        Assert.True(login.Success);
        Assert.True(login.MustChangePassword);
        Assert.NotEqual(first.SessionToken, login.SessionToken);
        Assert.Equal(32, login.SessionKey.Length);
        Assert.NotEqual(first.SessionKey, login.SessionKey);
        Assert.False((await _auth.LoginAsync(SteamId, "wrong")).Success);
    }

    [Fact]
    public async Task SetPassword_ReplacesTheCurrentOne_AndClearsMustChange()
    {
        var first = await _auth.FirstLoginAsync(SteamId);
        Assert.False((await _auth.SetPasswordAsync(first.SessionToken!, "wrong", "mine")).Success);

        Assert.True((await _auth.SetPasswordAsync(first.SessionToken!, first.GeneratedPassword!, "mine")).Success);
        Assert.False((await _auth.LoginAsync(SteamId, first.GeneratedPassword!)).Success);
        Assert.False((await _auth.LoginAsync(SteamId, "mine")).MustChangePassword);
    }

    [Fact]
    public async Task ResetPassword_NeedsTheCurrentPassword_AndIssuesANewOne()
    {
        var first = await _auth.FirstLoginAsync(SteamId);
        Assert.False((await _auth.ResetPasswordAsync(SteamId, "wrong")).Success);

        var reset = await _auth.ResetPasswordAsync(SteamId, first.GeneratedPassword!);
        Assert.True(reset.Success);
        Assert.True((await _auth.LoginAsync(SteamId, reset.GeneratedPassword!)).Success);
        Assert.False((await _auth.LoginAsync(SteamId, first.GeneratedPassword!)).Success);
    }

    [Fact]
    public async Task Login_FromAClientBelowTheMinimumVersion_IsToldToUpdate()
    {
        // No FirstLogin ran and the password is "any", yet UpdateRequired comes back.
        var (app, auth) = await StartAsync("--min-version", "99.0.0", "--latest-version", "99.1.0");
        // This second app is disposed when the test ends. The fixture's own app keeps running.
        await using var _ = app;

        var login = await auth.LoginAsync(SteamId, "any");
        Assert.True(login.UpdateRequired);
        Assert.Equal("99.1.0", login.LatestVersion);
        Assert.EndsWith("/api/update/download?v=99.1.0", login.DownloadUrl);
    }

    [Fact]
    public async Task Upload_AcceptsABundleSealedWithTheSessionKey_AndRefusesOneSealedWithAnother()
    {
        var login = await _auth.FirstLoginAsync(SteamId);
        var session = new SessionData { SteamId = SteamId, SessionStart = DateTime.UtcNow };
        string Package(byte[] key) => TamperEvidentPackager.PackageEncrypted(session, key, _dir, _dir, [], null, null, 80, null);

        // A bundle sealed with a key other than the session's is refused, but as retryable and not
        // to be discarded.
        var refused = await _auth.UploadZipAsync(login.SessionToken!, Package(RandomNumberGenerator.GetBytes(32)));
        Assert.False(refused.Success);
        Assert.True(refused.Retryable);
        Assert.False(refused.DiscardBundle);
        Assert.True((await _auth.UploadZipAsync(login.SessionToken!, Package(login.SessionKey))).Success);
    }
}
