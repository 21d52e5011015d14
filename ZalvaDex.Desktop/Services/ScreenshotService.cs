using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ZalvaDex.Core.Models;
using ZalvaDex.Desktop.Interop;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Captures the CS16 game window to JPEG files under the temp directory.
/// Tier ladder: WGC (game window) → DXGI Desktop Duplication → WGC (monitor)
/// → PrintWindow → GDI BitBlt. Frames resize to max 1280x720 and encode JPEG
/// at quality 85 by default.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ScreenshotService : IDisposable
{
    // ---- Win32 imports for the foreground-window / iconic stamps --------
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindowW(string? lpClassName, IntPtr lpWindowName);

    private readonly WgcCapture? _wgc;
    private bool _wgcInitialized;
    private DateTime _nextWgcRetryAt = DateTime.MinValue;
    private const int WgcRetryBackoffMs = 60_000;

    // WGC window-size re-validation. Every Nth WGC path capture we compare
    // WgcCapture's cached item size against DxgiCapture.TryGetGameWindowSize.
    // An area mismatch above the tolerance means the captured session no longer
    // matches the game window, so the session is recreated.
    // Counter is bumped under _captureLock (the only accessor) — hence not volatile.
    private int _captureCounter;
    private const int WgcDimRevalidateEvery = 10;
    private const double WgcDimMismatchTolerance = 0.20; // >20% area delta = stale

    // Dedicated MONITOR-capture session serving exactly ONE call — the
    // monitor fallback (TryMonitorFallback).
    private WgcCapture? _wgcMonitor;
    private bool _wgcMonitorInitialized;
    private bool _wgcMonitorUnavailable; // sticky once creation fails

    private readonly DxgiCapture _capture;

    private int _wgcEmptyStreak;
    private const int WgcEmptyStreakRefresh = 5;
    private DateTime _nextWgcForceRefreshAt = DateTime.MinValue;
    private const int WgcForceRefreshBackoffMs = 30_000;
    private readonly string _screenshotDir;
    private readonly int _maxWidth;
    private readonly int _maxHeight;
    private int _index;
    private volatile bool _disposed;
    private readonly long _jpegQuality;
    private volatile bool _fseGlActive;
    private const int BlackPixelThreshold = 4;

    public ConcurrentBag<ScreenshotMetadata> Screenshots { get; } = new();

    // Frozen-frame detection: decides per tier whether a frame carries new pixels
    // and when a stuck source should be recreated.
    private readonly FrozenFrameGuard _frozenGuard = new FrozenFrameGuard();

    // Persisted-hash set — flags a written JPEG whose bytes match an earlier one
    // as not new. Dedupe is per-process — a fresh ScreenshotService starts a fresh set.
    private readonly HashSet<string> _persistedHashes = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _persistedHashesLock = new();

    // Fallback rung ladder, fixed order.
    private readonly DxgiSubTier[] _fallbackRungs = { DxgiSubTier.PrintWindow, DxgiSubTier.Gdi };

    private readonly bool _cursorCaptureDisabled = UserPreferences.GetDisableCursorCapture();
    private readonly object _captureLock = new object();

    public ScreenshotService(string tempDir, int maxWidth = 1280, int maxHeight = 720, long jpegQuality = 85)
    {
        _screenshotDir = Path.Combine(tempDir, "screenshots");
        Directory.CreateDirectory(_screenshotDir);
        _maxWidth = maxWidth;
        _maxHeight = maxHeight;
        // The JPEG quality is clamped to 1..100, so out-of-range values become 1 or 100.
        _jpegQuality = Math.Clamp(jpegQuality, 1L, 100L);

        _capture = new DxgiCapture();
        _capture.Initialize();

        // Initialize WGC session (primary path, falls back to DXGI).
        try
        {
            _wgc = new WgcCapture(captureMonitor: false);
            if (_cursorCaptureDisabled)
            {
                // Cursor-capture override: keep the session suspended and uninitialized.
                _wgc.Suspend();
                _wgcInitialized = false;
            }
            else
            {
                _wgcInitialized = _wgc.Initialize();
                if (!_wgcInitialized)
                {
                    _nextWgcRetryAt = DateTime.UtcNow.AddMilliseconds(WgcRetryBackoffMs);
                }
            }
        }
        catch
        {
            // If the WGC constructor or Initialize throws, the field stays null and tier 1 is
            // skipped for the whole life of this instance.
            _wgc?.Dispose();
            _wgc = null;
            _wgcInitialized = false;
        }
    }

    /// <summary>
    /// Capture a screenshot from the CS16 game window. Returns metadata or null if capture failed.
    /// </summary>
    public ScreenshotMetadata? Capture()
        => Capture(out _);

    /// <summary>
    /// Same as <see cref="Capture()"/> but reports WHY it returned null.
    /// </summary>
    public ScreenshotMetadata? Capture(out CaptureNullReason nullReason)
    {
        if (_disposed) { nullReason = CaptureNullReason.Disposed; return null; }

        Bitmap? fullFrameBitmap = null, gameWindowCrop = null, finalCrop = null, resized = null;
        string tierLabel = "none";
        bool captureWasNewFrame = false;
        bool sawStaleFrame = false;  // a tier answered but its frame was a stale repeat

        try
        {
        lock (_captureLock)
        {
            if (_disposed) { nullReason = CaptureNullReason.Disposed; return null; }

            // WGC retry: if the session died or was never created, try to
            // re-initialize after the backoff period, unless the cursor-capture
            // override keeps it suspended and uninitialized.
            if (!_fseGlActive && !_cursorCaptureDisabled && _wgc != null && !_wgcInitialized && DateTime.UtcNow >= _nextWgcRetryAt)
            {
                try { _wgcInitialized = _wgc.Initialize(); }
                catch { _wgcInitialized = false; }
                if (!_wgcInitialized)
                {
                    _nextWgcRetryAt = DateTime.UtcNow.AddMilliseconds(WgcRetryBackoffMs);
                }
            }

            // Tier 1: WGC — game window HWND. A run of consecutive null WGC captures
            // triggers a forced session refresh.
            if (!_fseGlActive && _wgc != null && _wgcInitialized)
            {
                MaybeRevalidateWgcDimensions();

                Bitmap? wgcBitmap = _wgc.CaptureFrame(out CaptureNullReason wgcNull);
                if (wgcBitmap is not null && IsFrameBlack(wgcBitmap))
                {
                    wgcBitmap.Dispose();
                    wgcBitmap = null;
                }

                if (wgcBitmap is not null)
                {
                    var (wgcSha, wgcHash) = HashSmallBitmap(wgcBitmap);
                    var frameEval = _frozenGuard.Evaluate("wgc_window", wgcSha, wgcHash);
                    // Evaluate must run before LastFrameWasNew is read, because that flag reflects
                    // the most recent Evaluate call on the guard.
                    if (_frozenGuard.LastFrameWasNew)
                    {
                        // Genuinely new pixels: ship it.
                        finalCrop = wgcBitmap;
                        tierLabel = "wgc_window";
                        captureWasNewFrame = true;
                        _wgcEmptyStreak = 0;
                    }
                    else
                    {
                        wgcBitmap.Dispose();
                        sawStaleFrame = true;
                        // DropAndRecreate rebuilds the session now. DropNoRecreate only parks WGC
                        // until the retry backoff, and the retry block above then calls Initialize
                        // again.
                        if (frameEval == FrozenFrameAction.DropAndRecreate)
                        {
                            try { _wgcInitialized = _wgc.Reinitialize(); }
                            catch { _wgcInitialized = false; }
                            if (!_wgcInitialized)
                            {
                                _nextWgcRetryAt = DateTime.UtcNow.AddMilliseconds(WgcRetryBackoffMs);
                            }
                        }
                        else if (frameEval == FrozenFrameAction.DropNoRecreate)
                        {
                            // Don't rebuild — just stop polling a stale source until the retry backoff.
                            _wgcInitialized = false;
                            _nextWgcRetryAt = DateTime.UtcNow.AddMilliseconds(WgcRetryBackoffMs);
                        }
                    }
                }
                else
                {
                    // Only a null or black WGC frame counts toward the empty streak. A stale but
                    // non-null frame does not add to it.
                    MaybeForceRefreshWgcWindow();
                }
            }

            CaptureNullReason lastFallbackReason = CaptureNullReason.None;
            bool anyRungStale = false;

            // Tier 2: DXGI Desktop Duplication (monitor-wide, crop to game window)
            if (finalCrop is null)
            {
                fullFrameBitmap = _capture.CaptureFrame(out var dxgiNull, out var dxgiSubTier, out bool dxgiNewFrame);
                if (fullFrameBitmap is null)
                {
                    lastFallbackReason = dxgiNull;
                }
                else
                {
                    gameWindowCrop = DxgiCapture.CropToGameWindow(fullFrameBitmap);
                    if (gameWindowCrop is null)
                    {
                        lastFallbackReason = CaptureNullReason.GameWindowNotFound;
                    }
                    else if (IsFrameBlack(gameWindowCrop))
                    {
                        // A black frame is unusable evidence: never ship it.
                        lastFallbackReason = CaptureNullReason.DxgiFrameBlack;
                    }
                    else
                    {
                        _frozenGuard.RearmRecreateBudgets();
                        tierLabel = "dxgi_dup";
                        // DXGI reports its own new-frame flag; no thumbnail hash check is done on
                        // this tier. A usable DXGI frame also rearms the frozen-frame recreate
                        // budgets.
                        captureWasNewFrame = dxgiNewFrame;
                        finalCrop = gameWindowCrop;
                    }
                }
            }

            // Tier 3: WGC monitor-capture fallback.
            if (finalCrop is null)
            {
                var monitorCrop = TryMonitorFallback();
                if (monitorCrop is not null)
                {
                    var (monitorSha, monitorHash) = HashSmallBitmap(monitorCrop);
                    var frameEval = _frozenGuard.Evaluate("wgc_monitor", monitorSha, monitorHash);
                    if (_frozenGuard.LastFrameWasNew)
                    {
                        // The monitor frame replaces whatever DXGI left behind, so the DXGI crop
                        // and full frame are released here. The crop is disposed only when it is a
                        // separate object from the full frame, and both fields are nulled so the
                        // finally block does not dispose them a second time.
                        if (gameWindowCrop is not null && gameWindowCrop != fullFrameBitmap)
                            gameWindowCrop.Dispose();
                        gameWindowCrop = null;
                        fullFrameBitmap?.Dispose();
                        fullFrameBitmap = null;
                        finalCrop = monitorCrop;
                        tierLabel = "wgc_monitor";
                        captureWasNewFrame = true;
                    }
                    else
                    {
                        monitorCrop.Dispose();
                        sawStaleFrame = true;
                        if (frameEval == FrozenFrameAction.DropAndRecreate && _wgcMonitor is not null)
                        {
                            try { _wgcMonitorInitialized = _wgcMonitor.Reinitialize(); }
                            catch { _wgcMonitorInitialized = false; }
                        }
                    }
                }
            }

            // Tier 4: PrintWindow -> GDI rungs. The first failure reason recorded
            // by an earlier tier is kept; rungs only fill it in when still None.
            if (finalCrop is null)
            {
                // Leftover DXGI bitmaps are released before the rung loop, because the loop reuses
                // fullFrameBitmap and gameWindowCrop for each rung.
                if (gameWindowCrop is not null && gameWindowCrop != fullFrameBitmap)
                    gameWindowCrop.Dispose();
                gameWindowCrop = null;
                fullFrameBitmap?.Dispose();
                fullFrameBitmap = null;

                foreach (var sub in _fallbackRungs)
                {
                    if (finalCrop is not null) break;
                    var tag = DxgiSubTierToString(sub);
                    if (_frozenGuard.IsTierExhausted(tag)) continue;
                    var fallback = DxgiCapture.CaptureFallbackRung(sub, out int rx, out int ry);
                    if (fallback is null) continue;
                    fullFrameBitmap = fallback;
                    // PrintWindow ships the full window; GDI is cropped to the window rect.
                    gameWindowCrop = sub == DxgiSubTier.PrintWindow
                        ? fallback
                        : DxgiCapture.CropToGameWindow(fallback, rx, ry);

                    if (gameWindowCrop is null)
                    {
                        if (lastFallbackReason == CaptureNullReason.None)
                            lastFallbackReason = CaptureNullReason.GameWindowNotFound;
                    }
                    else if (IsFrameBlack(gameWindowCrop))
                    {
                        _frozenGuard.RecordUnusable(tag);
                        if (lastFallbackReason == CaptureNullReason.None)
                            lastFallbackReason = CaptureNullReason.DxgiFrameBlack;
                    }
                    else
                    {
                        var (rungSha, rungHash) = HashSmallBitmap(gameWindowCrop);
                        var rungEval = _frozenGuard.Evaluate(tag, rungSha, rungHash);
                        if (_frozenGuard.LastFrameWasNew)
                        {
                            tierLabel = tag;
                            // A shipped fallback frame is always recorded as not new, even when
                            // its hash differs from the previous one.
                            captureWasNewFrame = false;  // fallback tiers aren't the primary "new frame" anchor
                            finalCrop = gameWindowCrop;
                            break;
                        }
                        anyRungStale = true;
                        if (rungEval == FrozenFrameAction.DropAndRecreate)
                        {
                            _capture.ForceReinitialize();
                        }
                    }

                    // This point is reached only when the rung was not shipped; a shipped rung
                    // breaks out above and keeps its bitmaps for the finally block. Clearing both
                    // fields lets the next rung assign fresh ones.
                    if (gameWindowCrop is not null && gameWindowCrop != fullFrameBitmap)
                        gameWindowCrop.Dispose();
                    gameWindowCrop = null;
                    fullFrameBitmap?.Dispose();
                    fullFrameBitmap = null;
                }
            }

            // Nothing answered: resolve the reason token.
            if (finalCrop is null)
            {
                // Iconic is checked first, so a minimized game is reported even when tiers also
                // failed or returned stale frames.
                nullReason = ResolveNoFrameReason(
                    IsGameWindowIconic(), anyRungStale || sawStaleFrame, lastFallbackReason);
                return null;
            }

            }   // end of capture lock — frame picked, nothing past the brace mutates capture state

            resized = ResizeIfNeeded(finalCrop);

            // Interlocked keeps indices unique even though concurrent calls get here outside the
            // lock. "D3" pads to at least three digits, so 7 becomes "007" and 1234 stays "1234".
            int currentIndex = Interlocked.Increment(ref _index);
            string filename = $"{currentIndex:D3}_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.jpg";
            string filepath = Path.Combine(_screenshotDir, filename);

            // Write the resized frame atomically via a temp file and move.
            string tmpPath = filepath + ".tmp";
            if (JpegEncoder is not null)
            {
                using var ep = new EncoderParameters(1);
                using var qp = new EncoderParameter(Encoder.Quality, _jpegQuality);
                ep.Param[0] = qp;
                resized.Save(tmpPath, JpegEncoder, ep);
            }
            else
            {
                resized.Save(tmpPath, ImageFormat.Jpeg);
            }
            // The JPEG is written to a ".tmp" file first and then moved, so a reader of the final
            // name never sees a partly written file. An existing file with the same name is
            // overwritten.
            File.Move(tmpPath, filepath, overwrite: true);

            // SHA256 of the written JPEG, computed outside the capture lock.
            string sha;
            using (var fs = File.OpenRead(filepath))
            {
                sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(fs));
            }

            bool seenBefore;
            lock (_persistedHashesLock)
            {
                // Add returns false when this hash was already stored. That marks byte-identical
                // JPEGs as not new, even when they came from a capture tier that reported a new
                // frame.
                seenBefore = !_persistedHashes.Add(sha);
            }

            var meta = new ScreenshotMetadata
            {
                Index = currentIndex,
                Timestamp = DateTime.UtcNow,
                Filename = filename,
                Sha256 = sha,
                Width = resized.Width,
                Height = resized.Height,
                CaptureTier = tierLabel,
                ForegroundWindowTitle = GetForegroundWindowTitle(),
                GameWindowIconic = IsGameWindowIconic(),
                // false = duplicate bytes of an earlier frame.
                WasNewFrame = captureWasNewFrame && !seenBefore,
            };
            Screenshots.Add(meta);
            nullReason = CaptureNullReason.None;
            return meta;
        }
        finally
        {
            // finalCrop may alias resized, gameWindowCrop may alias finalCrop, and gameWindowCrop
            // may alias fullFrameBitmap; each bitmap is disposed only when it is not the same
            // object as the next one in that chain, so no bitmap is disposed twice. Reordering
            // these lines or changing the alias checks breaks that rule.
            if (resized is not null && resized != finalCrop) resized.Dispose();
            if (finalCrop is not null && finalCrop != gameWindowCrop) finalCrop.Dispose();
            if (gameWindowCrop is not null && gameWindowCrop != fullFrameBitmap) gameWindowCrop.Dispose();
            fullFrameBitmap?.Dispose();
        }
    }

    /// <summary>
    /// Switches the WGC sessions off while full-screen GL mode is active and back on
    /// when it ends; leaving the mode rearms the recreate budgets.
    /// </summary>
    public void SetFseGlMode(bool active)
    {
        // This first check runs without the lock to skip calls that change nothing. The field is
        // volatile, so the read sees the latest value.
        if (active == _fseGlActive) return;
        lock (_captureLock)
        {
            if (_disposed) return;
            _fseGlActive = active;
            if (!active)
            {
                _frozenGuard.RearmRecreateBudgets();
            }
            // Cursor capture is on only outside full-screen GL mode and only when the user
            // preference allows it.
            _wgc?.SetCursorCapture(!active && !_cursorCaptureDisabled);
            _wgcMonitor?.SetCursorCapture(!active && !_cursorCaptureDisabled);
            if (active)
            {
                _wgc?.Suspend();
                _wgcInitialized = false;
                _wgcMonitor?.Suspend();
                _wgcMonitorInitialized = false;
                return;
            }
            // With cursor capture disabled the sessions stay suspended after the mode ends, which
            // matches the suspended state the constructor sets up.
            if (!_cursorCaptureDisabled)
            {
                _wgc?.Resume();
                _wgcMonitor?.Resume();
            }
        }
    }

    /// <summary>
    /// Tells the capture ladder the display mode changed: rearms the recreate
    /// budgets, reinitializes the WGC sessions and forces a DXGI reinitialize.
    /// </summary>
    public void NotifyDisplayModeChanged()
    {
        lock (_captureLock)
        {
            if (_disposed) return;
            _frozenGuard.RearmRecreateBudgets();
            // The WGC sessions are left alone in full-screen GL mode or with cursor capture
            // disabled, because they stay suspended in both cases. DXGI is always reinitialized.
            if (!_fseGlActive && !_cursorCaptureDisabled)
            {
                if (_wgc is not null)
                {
                    try { _wgcInitialized = _wgc.Reinitialize(); }
                    catch { _wgcInitialized = false; }
                }
                // A monitor session whose creation failed is never touched again.
                if (_wgcMonitor is not null && !_wgcMonitorUnavailable)
                {
                    try { _wgcMonitorInitialized = _wgcMonitor.Reinitialize(); }
                    catch { _wgcMonitorInitialized = false; }
                }
            }
            _capture.ForceReinitialize();
        }
    }

    private void MaybeForceRefreshWgcWindow()
    {
        // A run of consecutive null WGC captures on a session that initialized fine
        // is the dead-source pattern: force-reinit, throttled by the refresh backoff.
        if (_wgc is null || !_wgcInitialized) return;
        // The streak is reset only after a refresh attempt. While throttled it keeps growing, so
        // the first call after the backoff ends triggers a refresh at once.
        if (++_wgcEmptyStreak < WgcEmptyStreakRefresh) return;
        if (DateTime.UtcNow < _nextWgcForceRefreshAt) return;

        try { _wgcInitialized = _wgc.Reinitialize(); }
        catch { _wgcInitialized = false; }
        // The refresh backoff is set whether or not the reinit succeeded. If it failed, the slower
        // WgcRetryBackoffMs also applies.
        _nextWgcForceRefreshAt = DateTime.UtcNow.AddMilliseconds(WgcForceRefreshBackoffMs);
        _wgcEmptyStreak = 0;
        if (!_wgcInitialized)
        {
            _nextWgcRetryAt = DateTime.UtcNow.AddMilliseconds(WgcRetryBackoffMs);
        }
    }

    private void MaybeRevalidateWgcDimensions()
    {
        if (_wgc is null || !_wgcInitialized) return;
        // The counter goes up only on calls that reach this line. With WgcDimRevalidateEvery = 10,
        // the sizes are compared on every tenth WGC capture.
        if (++_captureCounter % WgcDimRevalidateEvery != 0) return;
        if (!DxgiCapture.TryGetGameWindowSize(out int gameWidth, out int gameHeight)) return;

        var (wgcWidth, wgcHeight) = _wgc.ItemSize;
        if (wgcWidth <= 0 || wgcHeight <= 0) return;

        long gameArea = (long)gameWidth * gameHeight;
        long wgcArea = (long)wgcWidth * wgcHeight;
        // The area difference is taken relative to the WGC area. Example: game 1280x720 (921600)
        // against WGC 1024x768 (786432) gives 135168 / 786432 ≈ 0.17, which is within 0.20, so the
        // session is kept.
        if ((double)Math.Abs(gameArea - wgcArea) / Math.Max(1L, wgcArea) <= WgcDimMismatchTolerance) return;

        try { _wgcInitialized = _wgc.Reinitialize(); }
        catch { _wgcInitialized = false; }
        if (!_wgcInitialized)
        {
            _nextWgcRetryAt = DateTime.UtcNow.AddMilliseconds(WgcRetryBackoffMs);
        }
    }

    /// <summary>
    /// WGC MONITOR-capture session, serving exactly ONE call — the monitor fallback.
    /// The monitor frame is cropped to the game window; black crops are dropped.
    /// </summary>
    private Bitmap? TryMonitorFallback()
    {
        if (_wgcMonitorUnavailable) return null;
        if (_fseGlActive) return null;
        if (_cursorCaptureDisabled) return null;

        // Lazy session; a failed creation disables this tier for good.
        if (_wgcMonitor == null)
        {
            try
            {
                _wgcMonitor = new WgcCapture(captureMonitor: true);
                _wgcMonitorInitialized = _wgcMonitor.Initialize();
            }
            catch
            {
                // Creation failure sets the sticky flag. A later Initialize failure only leaves
                // the session uninitialized, and it is retried on the next call.
                _wgcMonitor?.Dispose();
                _wgcMonitor = null;
                _wgcMonitorUnavailable = true;
                return null;
            }
        }
        else if (!_wgcMonitorInitialized)
        {
            try { _wgcMonitorInitialized = _wgcMonitor.Initialize(); }
            catch { _wgcMonitorInitialized = false; }
        }
        if (!_wgcMonitorInitialized) return null;
        // When the monitor no longer matches the game window, the session is rebuilt before
        // capturing, so the crop uses the origin of the correct monitor.
        if (!_wgcMonitor.MonitorStillMatchesGameWindow())
        {
            try { _wgcMonitorInitialized = _wgcMonitor.Reinitialize(); }
            catch { _wgcMonitorInitialized = false; }
            if (!_wgcMonitorInitialized) return null;
        }

        var monitorFrame = _wgcMonitor.CaptureFrame(out CaptureNullReason monitorNull);
        if (monitorFrame is null)
        {
            return null;
        }

        try
        {
            // The crop is offset by the monitor origin so that window coordinates map into this
            // monitor's frame. The uncropped frame is always disposed in the finally block.
            var (originX, originY) = _wgcMonitor.MonitorOrigin;
            var windowCrop = DxgiCapture.CropToGameWindow(monitorFrame, originX, originY);
            if (windowCrop is null) return null;
            if (IsFrameBlack(windowCrop)) { windowCrop.Dispose(); return null; }
            return windowCrop;
        }
        finally
        {
            monitorFrame.Dispose();
        }
    }

    /// <summary>
    /// Samples a 32x32 grid of pixels; if every sample is near-black, the whole
    /// frame is treated as unusable.
    /// </summary>
    private static unsafe bool IsFrameBlack(Bitmap frame)
    {
        var rect = new Rectangle(0, 0, frame.Width, frame.Height);
        var locked = frame.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Step sizes are about one thirtieth of each side, never below 1, so at most about 33
            // by 33 pixels are read. Example: a 1280x720 frame samples every 40th column and every
            // 22nd row.
            int rowStep = Math.Max(1, frame.Height / 32);
            int pxStep = Math.Max(1, frame.Width / 32);
            byte* basePtr = (byte*)locked.Scan0;
            for (int y = 0; y < frame.Height; y += rowStep)
            {
                byte* row = basePtr + (long)y * locked.Stride;
                for (int x = 0; x < frame.Width; x += pxStep)
                {
                    byte* px = row + x * 4L;
                    // B, G, R: tolerate tiny values near black.
                    if (px[0] > BlackPixelThreshold || px[1] > BlackPixelThreshold || px[2] > BlackPixelThreshold) return false;
                }
            }
            return true;
        }
        finally
        {
            frame.UnlockBits(locked);
        }
    }

    /// <summary>
    /// PURE decision (testable seam): which token an all-tiers-NULL capture carries.
    /// </summary>
    internal static CaptureNullReason ResolveNoFrameReason(
        bool gameIconic, bool anyTierStale, CaptureNullReason primaryFailure)
    {
        if (gameIconic)
            return CaptureNullReason.GameIconic;

        // Stale frames take precedence over the recorded failure reason. With no recorded reason
        // the result is WgcSourceMissing.
        if (anyTierStale) return CaptureNullReason.MonitorFrameStaleMismatch;

        return primaryFailure == CaptureNullReason.None
            ? CaptureNullReason.WgcSourceMissing
            : primaryFailure;
    }

    internal static bool IsBlindCoveredFrame(bool captured, bool coversMonitor, bool gameIconic, CaptureNullReason reason)
        => !captured && coversMonitor && !gameIconic && CaptureBlindness.IsBlindReason(reason);

    internal static string DxgiSubTierToString(DxgiSubTier sub) => sub switch
    {
        DxgiSubTier.DxgiDup => "dxgi_dup",
        DxgiSubTier.PrintWindow => "printwindow",
        DxgiSubTier.Gdi => "gdi",
        _ => "dxgi_unknown",
    };

    /// <summary>
    /// 64x64 thumbnail hash: SHA256 over the thumbnail's BGRA bytes plus a 64-bit
    /// average hash computed from the SAME 64x64 buffer.
    /// </summary>
    private static (string Sha256, ulong WindowHash) HashSmallBitmap(Bitmap frame)
    {
        const int DIM = 64;
        // Nearest-neighbour scaling to 64x64 makes the SHA and the average hash depend only on a
        // small sample, so the same input always gives the same hash.
        using var small = new Bitmap(DIM, DIM, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(small))
        {
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.DrawImage(frame, 0, 0, DIM, DIM);
        }
        var locked = small.LockBits(new Rectangle(0, 0, DIM, DIM), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // The byte count uses the stride rather than DIM*4, so any row padding is hashed too.
            // For this 32bpp bitmap the stride is 256.
            int byteCount = locked.Stride * DIM;
            var bgra = new byte[byteCount];
            Marshal.Copy(locked.Scan0, bgra, 0, byteCount);
            var sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bgra));
            var aHash = PerceptualHash(bgra, locked.Stride, DIM);
            return (sha, aHash);
        }
        finally
        {
            small.UnlockBits(locked);
        }
    }

    private static ulong PerceptualHash(byte[] bgra, int stride, int dim)
    {
        // 64-bit average-hash: 8x8 cell grid, cell sum over its window of the
        // buffer, threshold at the mean cell value, bit i = (cell>=mean).
        const int CELL = 8;
        // With a 64x64 buffer each of the 64 cells covers 8x8 pixels. Bit i is set for cells at or
        // above the mean, so a uniform frame sets all 64 bits.
        int cellStride = dim / CELL;
        Span<double> cells = stackalloc double[CELL * CELL];
        double total = 0;
        for (int cy = 0; cy < CELL; cy++)
        {
            for (int cx = 0; cx < CELL; cx++)
            {
                long sum = 0;
                for (int y = cy * cellStride; y < (cy + 1) * cellStride; y++)
                {
                    for (int x = cx * cellStride; x < (cx + 1) * cellStride; x++)
                    {
                        int i = (y * stride) + (x * 4);
                        sum += bgra[i] + bgra[i + 1] + bgra[i + 2]; // B+G+R
                    }
                }
                cells[(cy * CELL) + cx] = sum;
                total += sum;
            }
        }
        total /= CELL * CELL;
        ulong hash = 0;
        for (int i = 0; i < CELL * CELL; i++)
        {
            if (cells[i] >= total) hash |= 1UL << i;
        }
        return hash;
    }

    // Diagnostic stamps: best-effort read of the foreground window title and
    // whether the CS16 game window is iconic (minimized).
    private static string GetForegroundWindowTitle()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            // Every failure path returns an empty title rather than throwing, because this title
            // is only a diagnostic stamp.
            if (hwnd == IntPtr.Zero) return "";
            var sb = new System.Text.StringBuilder(256);
            return GetWindowText(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }
        catch { return ""; }
    }

    private static bool IsGameWindowIconic()
    {
        // The game runs with window class "Valve001".
        try
        {
            var hwnd = FindWindowW("Valve001", IntPtr.Zero);
            return hwnd != IntPtr.Zero && IsIconic(hwnd);
        }
        catch { return false; }
    }

    private Bitmap ResizeIfNeeded(Bitmap source)
    {
        // Frames already within the bounds are returned as the same object. The finally block
        // relies on that identity and does not dispose them twice.
        if (source.Width <= _maxWidth && source.Height <= _maxHeight)
            return source;

        double scaleX = (double)_maxWidth / source.Width;
        double scaleY = (double)_maxHeight / source.Height;
        // The smaller scale keeps the aspect ratio and fits both bounds; the result is truncated.
        // Example: 1920x1200 → scale min(0.667, 0.6) = 0.6 → 1152x720.
        double scale = Math.Min(scaleX, scaleY);

        int newWidth = (int)(source.Width * scale);
        int newHeight = (int)(source.Height * scale);

        var resized = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(resized);
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.DrawImage(source, 0, 0, newWidth, newHeight);
        return resized;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before the lock, so a Capture call waiting on the lock sees it on entry
        // and returns Disposed.
        _disposed = true;
        lock (_captureLock)
        {
            _wgc?.Dispose();
            _wgcMonitor?.Dispose();
            _capture.Dispose();
        }
    }

    /// <summary>
    /// The JPEG encoder is looked up once. If none is found, Save falls back to the default JPEG
    /// format and the quality parameter is not applied.
    /// </summary>
    private static readonly ImageCodecInfo? JpegEncoder = ImageCodecInfo.GetImageEncoders()
        .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
}
