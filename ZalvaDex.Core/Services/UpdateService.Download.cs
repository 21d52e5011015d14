using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

public partial class UpdateService
{
    /// <summary>Test seam. Null in product code; the running module's path is used.</summary>
    internal static string? ExePathOverride;

    /// <summary>
    /// Downloads the manifest's package into <c>&lt;exe&gt;.&lt;ver&gt;.new.partial</c>, resuming a
    /// partial left by a cancelled download, checks size, SHA-256 and (when required) Authenticode,
    /// and stages it as <c>&lt;exe&gt;.new</c> for Program.ApplyPendingUpdate. A cancel by the caller
    /// throws and keeps the partial; every other outcome is logged and returned.
    /// </summary>
    public async Task<UpdateDownloadResult> DownloadUpdateAsync(Action<long, long> progress, CancellationToken ct, bool authenticodeRequired)
    {
        var manifest = await GetUpdateManifestAsync(ct);
        ct.ThrowIfCancellationRequested();
        if (manifest is null) return Fail("Update manifest unavailable.", UpdateOutcome.DownloadFailed);

        // Same module path as ApplyPendingUpdate, so the staged file is the one it swaps in.
        var currentExe = ExePathOverride ?? Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(currentExe)) return Fail("Executable path unavailable.", UpdateOutcome.DownloadFailed, manifest.Version);

        var tag = SanitizeVersionTag(manifest.Version);
        var partial = $"{currentExe}.{tag}.new.partial";
        PurgeStalePartials(currentExe, partial);

        using var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        downloadCts.CancelAfter(DownloadTimeout);
        try
        {
            // A partial already at (or past) the manifest size is started over rather than resumed.
            long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            if (offset >= manifest.SizeBytes) offset = 0;

            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/update/download?v={tag}");
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, downloadCts.Token);
            if (!response.IsSuccessStatusCode)
                return Fail($"Update download failed: HTTP {(int)response.StatusCode}.", UpdateOutcome.DownloadFailed, manifest.Version);
            // A server that ignores the range answers 200 with the whole package.
            if (response.StatusCode != HttpStatusCode.PartialContent) offset = 0;

            await using (var file = new FileStream(partial, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
            await using (var body = await response.Content.ReadAsStreamAsync(downloadCts.Token))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, downloadCts.Token)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), downloadCts.Token);
                    offset += read;
                    progress(offset, manifest.SizeBytes);
                }
            }

            // A rejected package is discarded, so the next attempt starts clean.
            if (offset < manifest.SizeBytes)
                return Discard(partial, $"Update download incomplete: {offset} of {manifest.SizeBytes} bytes.", UpdateOutcome.Truncated, manifest.Version);
            byte[] hash;
            await using (var file = File.OpenRead(partial))
                hash = await SHA256.HashDataAsync(file, downloadCts.Token);
            if (!string.Equals(Convert.ToHexString(hash), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                return Discard(partial, "Update package SHA-256 does not match the manifest.", UpdateOutcome.HashMismatch, manifest.Version);
            // As at the swap, only a failed check rejects: NotConfigured (off Windows, no cert baked in) passes.
            if (authenticodeRequired && AuthenticodeVerifier.Verify(partial) is var status && status == AuthenticodeStatus.Invalid)
                return Discard(partial, $"Update package Authenticode check: {status}.", UpdateOutcome.SignatureInvalid, manifest.Version);

            var staged = currentExe + ".new";
            File.Move(partial, staged, overwrite: true);
            // Off Windows the relaunch needs the staged file to be executable like the current one.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(staged, File.GetUnixFileMode(currentExe));
            UpdateEventLog.Append(UpdateOutcome.Success, AuthenticationService.ClientVersion, manifest.Version, "staged");
            return new UpdateDownloadResult { Success = true, StagedPath = staged, Version = manifest.Version };
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Network and disk errors and the download timeout keep the partial for a resume.
            return Fail("Update download failed: " + ex.Message, UpdateOutcome.DownloadFailed, manifest.Version);
        }
    }

    private static UpdateDownloadResult Discard(string partial, string message, UpdateOutcome outcome, string version)
    {
        SafeDelete(partial);
        return Fail(message, outcome, version);
    }
}
