using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Interop;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// EnumWindows-based detection of visible top-level windows that are topmost,
/// layered or transparent, and overlap the game window located by
/// <see cref="DxgiCapture"/>.
///
/// For each candidate the owning process path is resolved and its binary is
/// verified (cached per path). A verified binary from an allowlisted publisher,
/// or a verified binary without a signer name under a protected OS root, is
/// recorded as an exemption; every other candidate is reported as a suspicious
/// window. Crosshair-shaped windows (small, roughly square, near the game's
/// center) are never exempted.
///
/// If EnumWindows itself fails, the result is marked with ScanStatus
/// "exception" and a ScanError, because it is only partial.
/// </summary>
[SupportedOSPlatform("windows")]
public class OverlayDetectionService : IOverlayDetector
{
    // Resolved Authenticode publishers the exemption accepts. Exact, trimmed
    // CN/O equality; there is deliberately no contains-match — a certificate
    // whose subject merely contains "Microsoft Corporation" must not pass as
    // Microsoft.
    private static readonly string[] TrustedPublishers =
    {
        "Microsoft Corporation", "Microsoft Windows",
        "Google LLC", "NVIDIA Corporation", "Valve Corp",
        "Discord Inc", "Medal B.V.", "SteelSeries", "OBS Project",
        "Open Broadcaster Software",
    };

    // Install roots under which a verified binary without a resolved signer
    // name counts as part of the OS catalog. The gate is install location,
    // not file name.
    private static readonly string[] ProtectedRoots =
    {
        @"\windows\", @"\program files\windowsapps\",
    };

    // System-root paths that are unsafe despite install location: Temp, Tasks,
    // Spooler, Registration and Tracing can be written by unprivileged
    // processes. Checked before ProtectedRoots in ExemptionReason; the
    // exemption fails closed over these paths.
    private static readonly string[] UserWritableWindowsSubdirs =
    {
        @"\windows\temp\", @"\windows\tasks\", @"\windows\tracing\",
        @"\windows\registration\", @"\windows\system32\tasks\",
        @"\windows\system32\spool\",
    };

    // ── Binary-identity cache ────────────────────────────────────────────
    // Scans would otherwise verify the signature of every overlay-shaped
    // window on every pass. Key = binary path (case-insensitive), write time and size.
    private sealed record BinaryIdentity(SignatureState State, string Signer);
    private static readonly Dictionary<string, BinaryIdentity> IdentityCache =
        new(StringComparer.OrdinalIgnoreCase);

    // Hard ceiling on the cache; once reached, the cache is cleared wholesale.
    private const int MaxCachedIdentities = 512;

    private static BinaryIdentity IdentifyBinary(string processPath)
    {
        // The lock is released while the signature is verified. Two threads may verify the same
        // path at once; the last write wins, and both results are equivalent.
        // The write time and size join the path in the key, so a binary replaced after its first
        // scan is verified anew.
        var file = new FileInfo(processPath);
        var key = $"{processPath}|{file.LastWriteTimeUtc.Ticks}|{(file.Exists ? file.Length : -1)}";
        lock (IdentityCache)
            if (IdentityCache.TryGetValue(key, out var cached)) return cached;

        BinaryIdentity id;
        try
        {
            var state = SignatureVerifier.VerifySignature(processPath);
            var signer = state == SignatureState.Verified
                ? SignatureVerifier.GetSignerName(processPath) : "";
            id = new BinaryIdentity(state, signer);
        }
        catch
        {
            // A verifier exception is cached as Unknown. Only Verified can earn an exemption, so
            // the failure never exempts a window.
            id = new BinaryIdentity(SignatureState.Unknown, "");
        }

        lock (IdentityCache)
        {
            // Clearing everything at 512 entries keeps memory bounded without LRU bookkeeping. The
            // next scans simply re-verify.
            if (IdentityCache.Count >= MaxCachedIdentities) IdentityCache.Clear();
            IdentityCache[key] = id;
        }
        return id;
    }

    /// <summary>
    /// Pure exemption classifier: null = no exemption, else
    /// "publisher_allowlisted" or "os_protected_catalog". Only verified binaries
    /// qualify. A verified binary from an allowlisted publisher wins first; a
    /// verified binary without a signer name qualifies only if its path lies
    /// under a protected root and outside the user-writable Windows
    /// subdirectories. Forward slashes are normalized to backslashes first.
    /// </summary>
    internal static string? ExemptionReason(string processPath, SignatureState state, string signer)
    {
        // Unknown, unsigned and invalid states never exempt, whatever the path or signer.
        if (state != SignatureState.Verified) return null;
        if (!string.IsNullOrEmpty(signer) && PublisherIsAllowlisted(signer))
            return "publisher_allowlisted";
        var normalized = (processPath ?? "").Replace('/', '\\');
        // The writable-subdirectory check runs first. For example, C:\Windows\Temp\x.exe contains
        // \windows\ but is still refused. A non-empty signer that missed the allowlist never takes
        // this branch.
        // A protected root counts only at the top of its drive (C:\Windows\…), not as a folder
        // of that name elsewhere.
        if (string.IsNullOrEmpty(signer) && !UserWritableWindowsSubdirs.Any(
                d => normalized.Contains(d, StringComparison.OrdinalIgnoreCase))
            && ProtectedRoots.Any(
                r => normalized.IndexOf(r, StringComparison.OrdinalIgnoreCase) == 2))
            return "os_protected_catalog";
        return null;
    }

    /// <summary>
    /// CN/O exact-match allowlist. Split the subject on commas outside quoted
    /// values, take CN= and O= components, trim surrounding quotes and a trailing period before
    /// comparing.
    /// </summary>
    internal static bool PublisherIsAllowlisted(string subject)
    {
        foreach (var comp in System.Text.RegularExpressions.Regex.Split(subject, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)"))
        {
            var trimmed = comp.Trim();
            var eq = trimmed.IndexOf('=');
            // Components without a key before '=' (no '=' at all, or a leading '=') are skipped.
            if (eq <= 0) continue;
            var key = trimmed[..eq].Trim();
            if (!key.Equals("CN", StringComparison.OrdinalIgnoreCase)
                && !key.Equals("O", StringComparison.OrdinalIgnoreCase)) continue;
            var value = Normalize(trimmed[(eq + 1)..]);
            if (TrustedPublishers.Any(p => Normalize(p)
                    .Equals(value, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// For example, "\"Valve Corp.\"" becomes Valve Corp, so quoting and a trailing period do not
    /// block an exact match.
    /// </summary>
    private static string Normalize(string s) => s.Trim().Trim('"').TrimEnd('.').Trim();

    /// <summary>
    /// Crosshair geometry: tiny (≤ 64 px on each axis) AND aspect-clean
    /// (max-dim ≤ 2× min-dim, rejects hairlines and thin dividers) AND centered
    /// within game_dim/10 of the game center.
    /// </summary>
    internal static bool LooksLikeCrosshair(
        int gameW, int gameH, int gameCx, int gameCy,
        int w, int h, int cx, int cy)
    {
        // A zero-sized game rect would collapse the centre tolerance to zero, so it never matches.
        if (gameW <= 0 || gameH <= 0) return false;
        if (w <= 0 || h <= 0 || w > 64 || h > 64) return false;
        var max = Math.Max(w, h);
        var min = Math.Min(w, h);
        // For example, 20x40 passes but 20x41 fails. Lines and thin bars are not treated as
        // crosshairs.
        if (max > min * 2) return false;
        // The tolerance is a tenth of the game size. For 1920x1080 that is 192 px horizontally and
        // 108 px vertically, using integer division.
        if (Math.Abs(cx - gameCx) > gameW / 10) return false;
        if (Math.Abs(cy - gameCy) > gameH / 10) return false;
        return true;
    }

    public OverlayScanResult Scan()
    {
        var result = new OverlayScanResult { ScanTime = DateTime.UtcNow };

        var gameHwnd = DxgiCapture.FindGameWindow();
        // With no game window or rect, an empty result keeps its default status; there is nothing
        // to overlap.
        if (gameHwnd == IntPtr.Zero) return result;

        if (!GetWindowRect(gameHwnd, out var gameRect)) return result;

        var gameW = gameRect.Right - gameRect.Left;
        var gameH = gameRect.Bottom - gameRect.Top;
        // The centre uses integer halves, for example Left 0 and width 1919 give 959.
        var gameCx = gameRect.Left + gameW / 2;
        var gameCy = gameRect.Top + gameH / 2;

        // A failed enumeration would otherwise look like a clean scan, so it
        // is signalled via ScanStatus/ScanError.
        if (!EnumWindows((hWnd, _) =>
        {
            // An exception on one HWND skips only that window. The callback still returns true so
            // enumeration continues.
            try
            {
                // The game's own window is never a candidate.
                if (hWnd == gameHwnd) return true;
                if (!IsWindowVisible(hWnd)) return true;

                var exStyle = GetWindowLongW(hWnd, GWL_EXSTYLE);
                var isTransparent = (exStyle & WS_EX_TRANSPARENT) != 0;
                var isLayered = (exStyle & WS_EX_LAYERED) != 0;
                var isTopmost = (exStyle & WS_EX_TOPMOST) != 0;

                // A candidate must be topmost and also either layered or transparent; both
                // conditions are required.
                if (!isTopmost) return true;
                if (!isLayered && !isTransparent) return true;
                if (!GetWindowRect(hWnd, out var overlayRect)) return true;

                var overlaps = RectsOverlap(gameRect, overlayRect);
                if (!overlaps) return true;

                // The return value is ignored. If the call fails, the id stays 0 and resolution
                // reports open or query failure.
                GetWindowThreadProcessId(hWnd, out var processId);
                var processName = "";
                var processPath = "";
                string processQueryNote;
                // Failed resolution leaves processName and processPath empty. The window is then
                // reported, not exempted, because ExemptionReason needs Verified.
                switch (ProcessNameResolver.TryResolvePath(processId, out processPath))
                {
                    case ProcessNameResolver.Status.Ok:
                        processName = Path.GetFileNameWithoutExtension(processPath);
                        processQueryNote = "ok";
                        break;
                    case ProcessNameResolver.Status.QueryFailed:
                        processQueryNote = "query_failed";
                        break;
                    default:
                        processQueryNote = "open_failed";
                        break;
                }

                var titleBuf = new StringBuilder(256);
                // Title and class are truncated to 255 characters plus terminator; that is enough
                // for reporting.
                GetWindowTextW(hWnd, titleBuf, 256);
                var classBuf = new StringBuilder(256);
                GetClassNameW(hWnd, classBuf, 256);

                var w = overlayRect.Right - overlayRect.Left;
                var h = overlayRect.Bottom - overlayRect.Top;

                // Signature verification is skipped when the path is unknown
                // or the owner is the game (hl) or its TV proxy (hltv).
                var ident = string.IsNullOrEmpty(processPath)
                         || processName.Equals("hl", StringComparison.OrdinalIgnoreCase)
                         || processName.Equals("hltv", StringComparison.OrdinalIgnoreCase)
                    ? new BinaryIdentity(SignatureState.Unknown, "")
                    : IdentifyBinary(processPath);

                // Crosshair shape is judged against the game-window geometry;
                // crosshair-shaped windows are never exempted.
                var matchesCrosshair = LooksLikeCrosshair(gameW, gameH, gameCx, gameCy,
                    w, h, (overlayRect.Left + w / 2), (overlayRect.Top + h / 2));
                // Crosshair-shaped windows skip classification entirely, so even an allowlisted
                // signer lands in SuspiciousWindows.
                var exemptReason = matchesCrosshair
                    ? null
                    : ExemptionReason(processPath, ident.State, ident.Signer);
                if (exemptReason is not null)
                {
                    // Exempted windows are recorded once per owner/class/path
                    // instead of as suspicious windows.
                    if (!result.Exemptions.Any(e => e.OwnerProcess == processName
                            && e.ClassName == classBuf.ToString() && e.OwnerPath == processPath))
                        result.Exemptions.Add(new OverlayExemption
                        {
                            OwnerProcess  = processName, OwnerPath = processPath,
                            ClassName     = classBuf.ToString(),
                            SignerSubject = string.IsNullOrEmpty(ident.Signer) ? null : ident.Signer,
                            Reason        = exemptReason,
                        });
                    return true;
                }

                result.SuspiciousWindows.Add(new SuspiciousWindow
                {
                    Title = titleBuf.ToString(), ClassName = classBuf.ToString(),
                    OwnerProcess = processName, OwnerPath = processPath,
                    ExStyle = exStyle,
                    Left = overlayRect.Left, Top = overlayRect.Top, Width = w, Height = h,
                    IsTransparent = isTransparent, IsLayered = isLayered, IsTopmost = isTopmost,
                    OverlapsGame = overlaps,
                    ProcessQueryNote = processQueryNote,
                    SignerSubject = string.IsNullOrEmpty(ident.Signer) ? null : ident.Signer,
                    SignatureState = ident.State,
                    MatchesCrosshairShape = matchesCrosshair,
                });
            }
            catch
            {
                // Best-effort on a single HWND's signals — never fatal the enumeration.
            }
            return true;
        }, IntPtr.Zero))
        {
            // This must be read immediately after EnumWindows, which is declared with
            // SetLastError, before any other interop call can overwrite the error.
            var lastError = Marshal.GetLastWin32Error();
            result.ScanStatus = "exception";
            result.ScanError = $"EnumWindows returned false (err={lastError}); result is partial.";
        }
        return result;
    }

    /// <summary>
    /// Strict comparisons mean rects that only share an edge do not overlap. For example, Right 100
    /// against Left 100 is not an overlap.
    /// </summary>
    private static bool RectsOverlap(RECT a, RECT b)
        => a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TOPMOST = 0x00000008;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern int GetWindowLongW(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }
}
