using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Tests;

/// <summary>
/// Against a local HttpListener serving the manifest and the package. The exe path is pointed into a
/// temp dir; the outcome log is the code's own, beside the test host.
/// </summary>
public sealed class UpdateDownloadTests : IDisposable
{
    private readonly byte[] _package = RandomNumberGenerator.GetBytes(64 * 1024);
    private readonly string _dir = Directory.CreateTempSubdirectory("zalvadex-update").FullName;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Only package requests are recorded, each with the byte offset its Range header asked for.
    /// </summary>
    private readonly ConcurrentQueue<(string PathAndQuery, int From)> _downloads = new();
    private readonly UpdateService _service;
    private byte[] _served;
    // When set, a download from offset 0 sends half the package and then waits on it.
    private TaskCompletionSource? _stall;

    public UpdateDownloadTests()
    {
        _served = _package;
        // The override is static and shared by every test, so Dispose must reset it.
        UpdateService.ExePathOverride = Path.Combine(_dir, "ZalvaDex.exe");
        File.WriteAllBytes(Exe, []);
        // The execute bit is set so that the mode copy onto the staged file can be observed.
        File.SetUnixFileMode(Exe, File.GetUnixFileMode(Exe) | UnixFileMode.UserExecute);
        // Binding port 0 picks a free port, which is released for the HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _service = new UpdateService($"http://127.0.0.1:{port}");
        _ = Task.Run(async () =>
        {
            // Each request is served on its own task so a stalled download cannot block the next
            // request.
            while (true) { var ctx = await _listener.GetContextAsync(); _ = Task.Run(() => Serve(ctx)); }
        });
    }

    private string Exe => UpdateService.ExePathOverride!;

    private async Task Serve(HttpListenerContext ctx)
    {
        try
        {
            var url = ctx.Request.Url!;
            byte[] body;
            int sent = 0;
            if (url.AbsolutePath == "/api/update/manifest")
                body = JsonSerializer.SerializeToUtf8Bytes(new { version = "1.2.3", sha256 = Convert.ToHexString(SHA256.HashData(_package)), sizeBytes = _package.Length });
            else
            {
                // Only the open-ended form "bytes=N-" is parsed; the prefix and trailing dash are
                // dropped.
                var from = ctx.Request.Headers["Range"] is { } range ? int.Parse(range["bytes=".Length..^1]) : 0;
                _downloads.Enqueue((url.PathAndQuery, from));
                if (from > 0) ctx.Response.StatusCode = 206;
                body = _served[from..];
                // Only a fresh download stalls, so the resumed one always completes.
                if (_stall is not null && from == 0) sent = body.Length / 2;
            }
            // The full length is announced even when stalling, so cutting the transfer leaves a
            // short read rather than a complete body.
            ctx.Response.ContentLength64 = body.Length;
            if (sent > 0)
            {
                await ctx.Response.OutputStream.WriteAsync(body.AsMemory(0, sent));
                await ctx.Response.OutputStream.FlushAsync();
                await _stall!.Task;
            }
            await ctx.Response.OutputStream.WriteAsync(body.AsMemory(sent));
            ctx.Response.Close();
        }
        catch
        {
            // Abort covers any failure, including a client that disconnects after cancelling.
            ctx.Response.Abort();
        }
    }

    private static UpdateOutcome? LoggedOutcome() => UpdateEventLog.DrainAndTruncate().LastOrDefault()?.Outcome;

    [Fact]
    public async Task Download_StagesExeNew_WithThePackageBytes()
    {
        (long Read, long Total) last = default;

        // Authenticode is not required because the package is random bytes.
        var result = await _service.DownloadUpdateAsync((read, total) => last = (read, total), default, authenticodeRequired: false);

        Assert.True(result.Success);
        Assert.Equal((Exe + ".new", "1.2.3"), (result.StagedPath, result.Version));
        Assert.Equal(_package, File.ReadAllBytes(Exe + ".new"));
        Assert.Equal(File.GetUnixFileMode(Exe), File.GetUnixFileMode(Exe + ".new"));
        Assert.Equal((_package.Length, _package.Length), last);
        Assert.Equal(("/api/update/download?v=1.2.3", 0), Assert.Single(_downloads));
        Assert.Equal(UpdateOutcome.Success, LoggedOutcome());
    }

    [Fact]
    public void TwoPartLatestVersion_IsStillOffered()
    {
        var info = UpdateService.ClassifyUpdateAvailability("1.2.3", "1.3", "1.3");
        Assert.Equal((UpdateAvailability.ForcedUpdate, "1.3.0"), (info.Availability, info.LatestVersion));
    }

    [Fact]
    public async Task CancelledDownload_KeepsItsPartial_AndTheNextDownloadResumesFromIt()
    {
        _stall = new TaskCompletionSource();
        using var cts = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => _service.DownloadUpdateAsync((_, _) => cts.Cancel(), cts.Token, authenticodeRequired: false));
        var kept = (int)new FileInfo(Exe + ".1.2.3.new.partial").Length;
        // The partial must hold some bytes but not all of them for the resume to mean anything.
        Assert.InRange(kept, 1, _package.Length - 1);
        // Releasing the stall lets the first serving task finish.
        _stall.SetResult();

        var result = await _service.DownloadUpdateAsync((_, _) => { }, default, authenticodeRequired: false);

        Assert.True(result.Success);
        Assert.Equal(_package, File.ReadAllBytes(Exe + ".new"));
        Assert.Equal([0, kept], _downloads.Select(d => d.From));
        Assert.False(File.Exists(Exe + ".1.2.3.new.partial"));
        // The cancel itself is not logged as a failed update.
        Assert.Equal([UpdateOutcome.Success], UpdateEventLog.DrainAndTruncate().Select(r => r.Outcome));
    }

    [Theory]
    [InlineData(32 * 1024, false, false, UpdateOutcome.Truncated)]
    [InlineData(64 * 1024, true, false, UpdateOutcome.HashMismatch)]
    public async Task RejectedPackage_IsDiscarded_UnderItsOutcome(int servedBytes, bool corrupt, bool authenticodeRequired, UpdateOutcome expected)
    {
        // Slicing copies the array, so corrupting the last byte leaves the manifest hash of
        // _package unchanged.
        _served = _package[..servedBytes];
        if (corrupt) _served[^1] ^= 0xFF;

        var result = await _service.DownloadUpdateAsync((_, _) => { }, default, authenticodeRequired);

        Assert.False(result.Success);
        Assert.Equal(expected, LoggedOutcome());
        // Neither the staged exe nor any partial file may remain.
        Assert.Equal([Exe], Directory.GetFiles(_dir));
    }

    public void Dispose()
    {
        // The stall is released first so no serving task waits forever on a closed listener.
        _stall?.TrySetResult();
        _listener.Close();
        UpdateEventLog.DrainAndTruncate();
        UpdateService.ExePathOverride = null;
        Directory.Delete(_dir, recursive: true);
    }
}
