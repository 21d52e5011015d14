/*
 * Drives the main window through CommunityToolkit.Mvvm observable properties and relay commands.
 * It covers sign-in (password login, first login with a server-issued password, recovery, reset),
 * starting and stopping a monitored session and uploading its bundle, and downloading a staged
 * client update. Each login path settles the typed Steam ID, collects a hardware fingerprint off
 * the UI thread and calls AuthenticationService; it then shows a forced-update banner, enters the
 * signed-in state and starts background work, or reports the error. Its System.Threading timers
 * fire on pool threads and post UI changes through the Avalonia dispatcher, and generation
 * counters let stale callbacks see they were superseded. BundleWorkScope keeps an in-flight count
 * that the close path waits on before stopping a running session, and Dispose stops all five
 * timers and the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Interop;
using ZalvaDex.Desktop.Services;

namespace ZalvaDex.Desktop.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    private readonly AuthenticationService _authService;
    private readonly UpdateService _updateService;
    private readonly AppSettings _settings;
    /// <summary>
    /// False builds a bare instance: the constructor stops after creating the two services, and
    /// SettleSteamId and StartPostLoginWork skip their scans, polls and uploads.
    /// </summary>
    private readonly bool _backgroundWork;
    /// <summary>
    /// Result of the latest login or first login. Its session token and key are reused by every
    /// upload, and while it is null StartStopSession refuses to start.
    /// </summary>
    private AuthResult? _authResult;
    /// <summary>
    /// Running manager, or a stopped one kept until the next Start or close. The empty-discard
    /// timer and FinishBundleWorkAsync set this to null before they stop the manager themselves.
    /// </summary>
    private SessionManager? _sessionManager;
    private Timer? _statusTimer;
    /// <summary>
    /// Read only by the status clock; IsEmptySession uses the manager's own SessionStartUtc
    /// instead.
    /// </summary>
    private DateTime _sessionStartTime;

    // Empty-session discard guard. If the player hits Stop within
    // 30s of session-start AND the session captured zero screenshots AND
    // zero input events, treat it as "misclick" territory: arm a transient
    // confirm window (10s) and require a second Stop press to actually
    // upload. If the confirm window expires without a second Stop, the
    // bundle is discarded locally with no upload.
    private const int EMPTY_CONFIRM_WINDOW_SEC = 10;
    /// <summary>
    /// Set when the first Stop on an empty session arms the confirm window; cleared by the second
    /// Stop or by the discard callback.
    /// </summary>
    private DateTime? _emptySessionConfirmAt;
    private Timer? _emptyConfirmTimer;

    // Failed-first-login cooldown. After a "not authorized" rejection, First
    // Login stays disabled for 60s and the status text counts down.
    private const int FIRST_LOGIN_COOLDOWN_SEC = 60;
    private Timer? _firstLoginCooldownTimer;

    // Bumped on every cooldown start so ticks from an older cooldown bail.
    private int _firstLoginCooldownGen;

    // Bumped whenever the empty-session confirm is armed or consumed so a
    // stale discard timer can detect it and bail.
    private int _emptyConfirmGen;

    // Game-detection hint.
    // When the player is logged in but not monitoring, ping
    // DxgiCapture.FindGameWindow every GAME_DETECTION_INTERVAL_MS and show
    // a friendly hint if Day of Defeat isn't running.
    private Timer? _gameDetectionTimer;
    private const int GAME_DETECTION_INTERVAL_MS = 5000;
    /// <summary>
    /// Bumped by SettleSteamId and again by each scan it launches. A scan whose captured value no
    /// longer matches drops its result, so only the newest scan sets SteamIdWarning.
    /// </summary>
    private int _steamIdWarningGeneration;

    [ObservableProperty] private bool _isBundleLossVisible;
    /// <summary>
    /// Newest loss time from the notice, saved as acknowledged on dismiss; the default value means
    /// no notice was built, and then nothing is saved.
    /// </summary>
    private DateTime _bundleLossLatestUtc;
    [ObservableProperty] private bool _isWelcomeVisible;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsSessionControlEnabled))] private bool _isAuthenticated;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsSessionControlEnabled))] private bool _isClosing;
    [ObservableProperty] private bool _isSessionActive;
    [ObservableProperty] private string? _generatedPasswordDisplay;
    [ObservableProperty] private bool _rememberMe;
    [ObservableProperty] private bool _isGameDetectionHintVisible;
    [ObservableProperty] private bool _disableCursorCapture;
    [ObservableProperty] private bool _isUpdateAvailable;

    // The update is downloaded and verified while the client keeps running; once a
    // verified build is staged IsUpdateStaged flips and the "Restart now" button enables.
    // IsDownloading drives the Download Update ⇄ Cancel toggle.
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanDownloadUpdate))]
    [NotifyPropertyChangedFor(nameof(CanCancelDownload))] private bool _isDownloading;
    [ObservableProperty] private double _downloadProgress;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanDownloadUpdate))]
    [NotifyPropertyChangedFor(nameof(CanRestartNow))] private bool _isUpdateStaged;
    /// <summary>
    /// Owned by the running DownloadUpdate call and disposed in its finally; null when no download
    /// runs, so CancelDownload then has nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    [ObservableProperty] private bool _isUpdateFailureVisible;

    // Periodic optional-update re-check while the client is running. The login-time check is
    // unchanged; this covers clients that stay open across a release.
    private Timer? _versionCheckTimer;
    /// <summary>
    /// One hour in milliseconds (60 × 60 × 1000 = 3,600,000). It is both due time and period, so
    /// the first timed re-check comes an hour after construction.
    /// </summary>
    private const int VersionRecheckMs = 60 * 60 * 1000;
    [ObservableProperty] private bool _isSmartAppControlWarningVisible;
    [ObservableProperty] private bool _isSnapTapAdvisoryVisible;
    /// <summary>
    /// Last state passed to ShowSnapTapAdvisory; ShouldResurface compares each fresh classification
    /// against it.
    /// </summary>
    private SnapTapAdvisoryState _snapTapAdvisoryShown;
    [ObservableProperty] private bool _isOptionalUpdateAvailable;
    /// <summary>
    /// Number of open BundleWorkScope instances, changed only through Interlocked;
    /// FinishBundleWorkAsync polls it while closing.
    /// </summary>
    private int _bundleWorkInFlight;
    private bool _disposed;

    public AuthenticationService AuthService => _authService;

    public string? SessionToken => _authResult?.SessionToken;

    // The credential-reveal dialog is owned by MainWindow (the dialog is a Window
    // and needs the parent window handle for ShowDialog). The VM raises this
    // event after a successful login/first-login; the window subscribes,
    // constructs the dialog, and calls back into ApplyNewPassword on Accept.
    public event Action<string>? SetPasswordRequested;

    // Called back by the password dialog once the player has set a new password.
    public void ApplyNewPassword(string newPassword)
    {
        // Clearing GeneratedPasswordDisplay hides the password banner through
        // OnGeneratedPasswordDisplayChanged.
        Password = newPassword;
        GeneratedPasswordDisplay = null;
        SetStatus("Password set. Start a session to begin monitoring.", "#57F287");
        // Keep the saved credential in sync if Remember me is on; the generated
        // password may have changed from what was saved on first login.
        if (RememberMe && !string.IsNullOrWhiteSpace(SteamId))
            CredentialStore.Save(SteamId, newPassword);
    }

    public string GameDetectionHint =>
        "Day of Defeat isn't running yet. For the cleanest data, launch DoD and join your server before clicking Start Session.";

    /// <summary>
    /// Pure helper that takes the platform and window check as arguments. Off Windows it returns
    /// null, so no warning appears even though GameWindowExists reports false there.
    /// </summary>
    internal static string? StartSessionGameWarning(bool isWindows, bool gameWindowFound)
    {
        if (isWindows && !gameWindowFound)
            return "Day of Defeat isn't running. The session has started, but the AC only records while DoD is the active window — launch the game and join your server, or this session will have nothing in it.";
        return null;
    }

    /// <summary>
    /// Any exception from the window lookup counts as not found, so Start still goes ahead and only
    /// shows the warning.
    /// </summary>
    private static bool GameWindowExists()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            return DxgiCapture.FindGameWindowAnyState() != IntPtr.Zero;
        }
        catch
        {
            return false;
        }
    }

    public string VersionText => "v" + AuthenticationService.ClientVersion;

    public bool IsSteamIdWarningVisible => !string.IsNullOrEmpty(SteamIdWarning);

    /// <summary>
    /// The session button stays disabled before login and again once the close path sets IsClosing.
    /// </summary>
    public bool IsSessionControlEnabled => IsAuthenticated && !IsClosing;

    /// <summary>
    /// Depends on two properties; both changes raise it by hand in the partial change hooks at the
    /// end of the class.
    /// </summary>
    public bool IsPasswordBannerVisible => !string.IsNullOrEmpty(GeneratedPasswordDisplay) && !IsSessionActive;

    /// <summary>
    /// Download is offered only while nothing downloads and no verified build is waiting; once a
    /// build is staged, only Restart now remains.
    /// </summary>
    public bool CanDownloadUpdate => !IsDownloading && !IsUpdateStaged;

    public bool CanCancelDownload => IsDownloading;

    public bool CanRestartNow => IsUpdateStaged;

    /// <summary>
    /// Production constructor: loads and validates settings and turns on all background work.
    /// </summary>
    public MainWindowViewModel() : this(LoadValidatedSettings(), backgroundWork: true)
    {
    }

    [ObservableProperty] private string _steamId = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsSteamIdWarningVisible))] private string _steamIdWarning = "";
    [ObservableProperty] private string _statusText = "Not authenticated";
    [ObservableProperty] private string _statusColor = "#888888";
    [ObservableProperty] private string _welcomeText = "";
    [ObservableProperty] private bool _isAuthEnabled = true;
    [ObservableProperty] private bool _isInputEnabled = true;
    [ObservableProperty] private string _sessionButtonText = "Start Session";
    [ObservableProperty] private string _sessionDuration = "";
    [ObservableProperty] private string _downloadStatusText = "";
    [ObservableProperty] private string _updateFailureText = "";
    [ObservableProperty] private string _bundleLossText = "";
    [ObservableProperty] private string _smartAppControlWarningText = "";
    [ObservableProperty] private string _snapTapAdvisoryHeading = "";
    [ObservableProperty] private string _snapTapAdvisoryText = "";
    /// <summary>
    /// Dismiss token of the advisory on screen; while it is empty, dismissing saves no
    /// acknowledgement.
    /// </summary>
    private string _snapTapAdvisoryToken = "";
    [ObservableProperty] private string _forcedUpdateBannerText = "";
    [ObservableProperty] private string _optionalUpdateVersion = "";
    [ObservableProperty] private string _optionalUpdateBannerText = "";

    internal MainWindowViewModel(AppSettings settings, bool backgroundWork)
    {
        _settings = settings;
        _backgroundWork = backgroundWork;
        // Both services share the configured API base URL.
        _authService = new AuthenticationService(_settings.ApiBaseUrl);
        _updateService = new UpdateService(_settings.ApiBaseUrl);

        // Test instances stop here: no banners, no update checks or timers, and no saved
        // credentials.
        if (!backgroundWork)
        {
            return;
        }

        SurfaceRecentUpdateFailure();
        SurfaceSmartAppControlWarning();
        SurfaceStagedBundleLoss();
        SurfaceSnapTapAdvisory();

        // Started without awaiting; it swallows its own exceptions, and the hourly timer discards
        // each returned task.
        CheckOptionalUpdateAsync();
        _versionCheckTimer = new Timer(state => _ = CheckOptionalUpdateAsync(), null,
            VersionRecheckMs, VersionRecheckMs);

        // Saved credentials fill the form and tick Remember me. OnRememberMeChanged clears the
        // store only on false, so this keeps the saved entry.
        var saved = CredentialStore.Load();
        if (saved is not null)
        {
            SteamId = saved.Value.steamId;
            Password = saved.Value.password;
            RememberMe = true;
        }

        // Pending update events are reported only when a Steam ID is known, which at this point
        // can only come from the saved credential.
        if (!string.IsNullOrWhiteSpace(SteamId))
            _ = _updateService.ReportUpdateEventsAsync(SteamId, default);
        // Restore the saved cursor-capture preference without writing it back.
        _disableCursorCapture = UserPreferences.GetDisableCursorCapture();
    }

    private static AppSettings LoadValidatedSettings()
    {
        var s = AppSettings.Load();
        s.Validate();
        return s;
    }

    // Canonical prepare step shared by Login and First Login: normalise the typed ID, reject with
    // one consistent message, store back the canonical form, and start the cross-account warning.
    private bool SettleSteamId()
    {
        // Incrementing first cancels the effect of any scan still running from an earlier attempt,
        // including when canonicalization fails below.
        Interlocked.Increment(ref _steamIdWarningGeneration);
        if (!SteamIdInput.TryCanonicalize(SteamId, out string canonical, out string? failure))
        {
            SteamIdWarning = "";
            SetStatus(failure!, "#FF4444");
            return false;
        }
        // Writes back only when the canonical form differs, so an already canonical entry raises
        // no property change.
        if (!string.Equals(canonical, SteamId, StringComparison.Ordinal))
            SteamId = canonical;
        SteamIdWarning = "";
        // Fire-and-forget: login goes on without waiting for the scan.
        if (_backgroundWork) _ = WarnIfSteamIsSignedInAsSomeoneElseAsync(canonical);
        return true;
    }

    private async Task WarnIfSteamIsSignedInAsSomeoneElseAsync(string canonical)
    {
        int generation = Interlocked.Increment(ref _steamIdWarningGeneration);
        try
        {
            // The scan runs on the thread pool so the caller is not blocked.
            SteamActiveUser active = await Task.Run(SteamActiveUserScanner.Scan);
            // A newer SettleSteamId call or scan bumped the counter; its result wins, so this one
            // is dropped.
            if (Volatile.Read(ref _steamIdWarningGeneration) != generation) return;

            // Warns only when the scan succeeded and found an ID that SameAccount says is a
            // different account; any other outcome clears the warning. Example: the scan finds
            // account A while the canonical ID is B, so the warning names both.
            SteamIdWarning = active.ScanStatus == "success"
                && !string.IsNullOrEmpty(active.SteamId)
                && !SteamIdInput.SameAccount(active.SteamId, canonical)
                ? $"Steam on this PC is signed in as {active.SteamId}, not {canonical}. " +
                  "If that is not deliberate, fix the Steam ID before starting a session — " +
                  "evidence is filed under the ID you log in with."
                : "";
        }
        catch
        {
            // A failed scan clears the warning only while it is still the newest.
            if (Volatile.Read(ref _steamIdWarningGeneration) == generation) SteamIdWarning = "";
        }
    }

    [RelayCommand]
    private async Task Login()
    {
        if (!SettleSteamId()) return;
        IsAuthEnabled = false;
        SetStatus("Authenticating...", "#888888");

        // The fingerprint is collected off the UI thread; any failure sends null to the server
        // instead of stopping the login.
        var fingerprint = await Task.Run<HardwareFingerprint?>(() =>
        {
            try { return PlatformServices.CreateHardwareFingerprinter().Collect(); }
            catch { return null; }
        });
        _authResult = await _authService.LoginAsync(SteamId, Password, fingerprint);

        // UpdateRequired is checked before Success, so a forced update wins even when the server
        // also reports success.
        if (_authResult.UpdateRequired)
        {
            ShowForcedUpdate(_authResult);
        }
        else if (_authResult.Success)
        {
            EnterSignedInState(_authResult.Nickname, "Authenticated. Start a session to begin monitoring.");
            // Credentials are saved only after a successful login; an unticked Remember me clears
            // any stored pair.
            if (RememberMe) CredentialStore.Save(SteamId, Password);
            else CredentialStore.Clear();
            StartPostLoginWork();

            // MustChangePassword: open the reveal dialog, which calls ApplyNewPassword
            // once the player has chosen a new password.
            if (_authResult.MustChangePassword)
                SetPasswordRequested?.Invoke(Password);
        }
        else
        {
            SetStatus(_authResult.Error ?? "Login failed.", "#FF4444");
            // Only the failure path re-enables the login buttons; success keeps them off in the
            // signed-in view.
            IsAuthEnabled = true;
        }
    }

    // A successful login (password or first-login): greet the player and switch
    // to the signed-in view.
    private void EnterSignedInState(string? nickname, string statusText)
    {
        WelcomeText = "Welcome to ELLEREL, " + nickname + "!";
        IsWelcomeVisible = true;
        IsAuthenticated = true;
        IsInputEnabled = false;
        IsAuthEnabled = false;
        SetStatus(statusText, "#57F287");
    }

    // Background work after a successful (re)login: game-detection polls, the
    // optional-update check, and queued-bundle uploads. Skipped in test mode so
    // none of it runs while the suite drives the ViewModel.
    private void StartPostLoginWork()
    {
        if (!_backgroundWork) return;
        StartGameDetectionPolling();
        // The update check and both uploaders start without awaiting; each swallows its own
        // exceptions, and the uploaders wait a random delay first.
        CheckOptionalUpdateAsync();
        UploadPendingBundlesAsync();
        ReportBundleFailuresAsync();
    }

    private void ShowForcedUpdate(AuthResult result)
    {
        // Sets the flag that ReenableAuthAfterFailedUpdate checks, and locks the login form until
        // an update download fails or the client restarts.
        IsUpdateAvailable = true;
        // A server-supplied message takes priority in both the banner and the status; otherwise
        // the text is built from the versions.
        ForcedUpdateBannerText = result.UpdateMessage
            ?? $"Your client (v{AuthenticationService.ClientVersion}) is below the minimum required version " +
               $"(v{result.LatestVersion}). Download to continue.";
        SetStatus(result.UpdateMessage ?? $"Update required. Latest: v{result.LatestVersion}", "#FFA500");
        IsAuthEnabled = false;
        IsInputEnabled = false;
    }

    [RelayCommand]
    private async Task FirstLogin()
    {
        if (!SettleSteamId()) return;
        IsAuthEnabled = false;
        SetStatus("Requesting first login...", "#888888");

        var fingerprint = await Task.Run<HardwareFingerprint?>(() =>
        {
            try { return PlatformServices.CreateHardwareFingerprinter().Collect(); }
            catch { return null; }
        });
        _authResult = await _authService.FirstLoginAsync(SteamId, fingerprint);

        if (_authResult.UpdateRequired)
        {
            ShowForcedUpdate(_authResult);
        }
        else if (_authResult.Success && _authResult.GeneratedPassword is not null)
        {
            EnterSignedInState(_authResult.Nickname, "Authenticated. Set your own password, then start a session.");
            GeneratedPasswordDisplay = _authResult.GeneratedPassword;
            // The typed password is cleared because the account now uses the generated one; with
            // Remember me on, the generated password is stored instead.
            Password = "";
            if (RememberMe && !string.IsNullOrWhiteSpace(SteamId))
                CredentialStore.Save(SteamId, _authResult.GeneratedPassword);

            StartPostLoginWork();
            // The dialog gets the generated password; ApplyNewPassword later overwrites the stored
            // credential with the player's choice.
            SetPasswordRequested?.Invoke(_authResult.GeneratedPassword);
        }
        else
        {
            // Also reached when the server reports success without a generated password; if Error
            // is null there, the generic fallback text is shown.
            var rawError = _authResult?.Error ?? "First login failed.";

            // Whitelist rejection — the Steam ID isn't enrolled and the player can't
            // fix this themselves; their next move is to ask an admin to add it.
            // Surface that explicitly instead of letting it look like a generic
            // login failure, and hold First Login back for the cooldown.
            if (rawError.Contains("Not authorized", StringComparison.OrdinalIgnoreCase))
            {
                StartFirstLoginCooldown(
                    $"SteamID '{SteamId}' is not registered yet. " +
                    $"Ask a ELLEREL admin in Discord to add it to the AC tester list.",
                    "#FFAA00");
                // Returning here leaves IsAuthEnabled false; the cooldown timer turns it back on.
                return;
            }
            else if (rawError.Contains("already set", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("This account already has a password — use Login instead. " +
                          "Lost it? Ask a ELLEREL admin on Discord to reset it.", "#FFAA00");
            }
            else
            {
                SetStatus(rawError, "#FF4444");
            }
            IsAuthEnabled = true;
        }
    }

    // Common cooldown path: keep First Login disabled for FIRST_LOGIN_COOLDOWN_SEC,
    // emit a counting-down status, re-enable on cooldown end.
    private void StartFirstLoginCooldown(string baseStatus, string color)
    {
        // Disposing the old timer stops its future ticks, but a tick already posted to the
        // dispatcher can still run; the generation bump below makes that tick bail.
        _firstLoginCooldownTimer?.Dispose();
        int myGen = Interlocked.Increment(ref _firstLoginCooldownGen);
        DateTime until = DateTime.UtcNow.AddSeconds(FIRST_LOGIN_COOLDOWN_SEC);
        SetStatus($"{baseStatus} (retry available in {FIRST_LOGIN_COOLDOWN_SEC}s)", color);

        // Timer callbacks run on the ThreadPool; marshal UI updates to the UI thread.
        _firstLoginCooldownTimer = new Timer(_ =>
        {
            // Remaining seconds are computed on the pool thread and rounded up. On the first tick
            // about 59.0 s are left, so 59 shows; after about 60 ticks the value reaches 0 and the
            // cooldown ends.
            int remaining = (int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds);
            Dispatcher.UIThread.Post(() =>
            {
                if (Volatile.Read(ref _firstLoginCooldownGen) != myGen)
                {
                    // A newer cooldown has started; bail.
                    return;
                }
                if (remaining <= 0)
                {
                    // The final status drops the countdown suffix and First Login is usable again.
                    _firstLoginCooldownTimer?.Dispose();
                    _firstLoginCooldownTimer = null;
                    IsAuthEnabled = true;
                    SetStatus(baseStatus, color);
                }
                else
                    SetStatus($"{baseStatus} (retry available in {remaining}s)", color);
            });
        }, null, 1000, 1000);
    }

    /// <summary>"Forgot your password?" checks this PC's hardware fingerprint against
    /// the account and, if the server accepts it, issues a temporary password.</summary>
    [RelayCommand]
    private async Task RecoverPassword()
    {
        // Recovery is refused while a session runs, before any server call.
        if (IsSessionActive)
        {
            SetStatus("Stop the session before recovering your password.", "#FF4444");
            return;
        }

        // Only blankness is checked here; the Steam ID is sent as typed, without SettleSteamId.
        if (string.IsNullOrWhiteSpace(SteamId))
        {
            SetStatus("Enter your Steam ID.", "#FF4444");
            return;
        }

        IsAuthEnabled = false;
        SetStatus("Checking this PC against your account...", "#888888");

        var fingerprint = await Task.Run<HardwareFingerprint?>(() =>
        {
            try { return PlatformServices.CreateHardwareFingerprinter().Collect(); }
            catch { return null; }
        });
        var result = await _authService.RecoverPasswordAsync(SteamId, fingerprint);

        if (result.UpdateRequired)
        {
            ShowForcedUpdate(result);
            return;
        }
        else if (result.Success && result.GeneratedPassword is not null)
        {
            // The temporary password is shown in the banner and typed into the form, so Login uses
            // it next; no credential is saved here.
            GeneratedPasswordDisplay = result.GeneratedPassword;
            Password = result.GeneratedPassword;
            SetStatus("Temporary password issued — click Login, then set your own.", "#57F287");
        }
        else
        {
            SetStatus(result.Error ?? "Could not recover the password from this PC.", "#FFAA00");
        }

        // Reached on both success and failure; the forced-update branch returns earlier and keeps
        // the form locked.
        IsAuthEnabled = true;
    }

    [RelayCommand]
    private async Task ResetPassword()
    {
        // Block reset while a session is running.
        if (IsSessionActive)
        {
            SetStatus("Stop the session before resetting your password.", "#FF4444");
            return;
        }

        // The current password is sent with the reset request, so both fields must be filled.
        if (string.IsNullOrWhiteSpace(SteamId) || string.IsNullOrWhiteSpace(Password))
        {
            SetStatus("Enter Steam ID and current password to reset.", "#FF4444");
            return;
        }
        // Canonicalization runs after the blank checks, so an empty field gets the reset-specific
        // message.
        if (!SettleSteamId()) return;

        IsAuthEnabled = false;
        SetStatus("Resetting password...", "#888888");

        var result = await _authService.ResetPasswordAsync(SteamId, Password);

        if (result.Success && result.GeneratedPassword is not null)
        {
            GeneratedPasswordDisplay = result.GeneratedPassword;
            SetStatus("Password reset. Save your new password.", "#57F287");
            // The typed password is cleared; the new one appears only in the banner, and the
            // credential store is not updated here.
            Password = "";
        }
        else
        {
            SetStatus(result.Error ?? "Reset failed.", "#FF4444");
        }

        IsAuthEnabled = true;
    }

    [RelayCommand]
    private void DismissPassword()
    {
        GeneratedPasswordDisplay = null;
    }

    [RelayCommand]
    private async Task StartStopSession()
    {
        // Once closing has begun the button does nothing, and FinishBundleWorkAsync owns the
        // session.
        if (IsClosing) return;

        if (!IsSessionActive)
        {
            // Without a login result there is no session token to start with.
            if (_authResult is null) return;
            GeneratedPasswordDisplay = null;

            // A manager left over from a previous session or failed start is stopped first.
            if (_sessionManager != null)
            {
                try { _sessionManager.Stop("start-failed"); } catch { }
                _sessionManager = null;
            }

            try
            {
                // The game check runs before the manager exists; its result only chooses the
                // status text and never blocks the start.
                var gameWarn = StartSessionGameWarning(OperatingSystem.IsWindows(), GameWindowExists());
                _sessionManager = new SessionManager(_authResult, _settings);
                // The handlers post to the UI dispatcher, so the manager may raise these events
                // from any thread.
                _sessionManager.CaptureHealthWarning += msg =>
                {
                    Dispatcher.UIThread.Post(() => SetStatus(msg, "#FFAA00"));
                };
                _sessionManager.SnapTapAdvisoryClassified += state =>
                {
                    Dispatcher.UIThread.Post(() => OnSnapTapAdvisoryClassified(state));
                };
                _sessionManager.Start();

                IsSessionActive = true;
                SessionButtonText = "Stop Session";
                // Game window missing → amber warning instead of the routine status.
                SetStatus(
                    gameWarn ?? "Session active — monitoring...",
                    gameWarn is null ? "#57F287" : "#FFAA00");

                IsGameDetectionHintVisible = false;
                // Polling pauses during a session; OnIsSessionActiveChanged restarts it when the
                // session ends.
                StopGameDetectionPolling();

                _sessionStartTime = DateTime.UtcNow;
                // Ticks every second on a pool thread; the elapsed time is computed there and only
                // the assignment is posted. Example: 3725 s elapsed shows "Session: 01:02:05".
                _statusTimer = new Timer(_ =>
                {
                    if (_sessionManager is null) return;
                    var elapsed = DateTime.UtcNow - _sessionStartTime;
                    Dispatcher.UIThread.Post(() =>
                        SessionDuration = $"Session: {elapsed:hh\\:mm\\:ss}");
                }, null, 1000, 1000);
            }
            catch (Exception ex)
            {
                // Stop the partially started manager defensively and drop the
                // reference so the next Start attempt allocates fresh state.
                try { _sessionManager?.Stop("start-failed"); } catch { /* defensive */ }
                _sessionManager = null;
                IsSessionActive = false;
                SessionButtonText = "Start Session";
                SetStatus($"Session start error: {ex.Message}", "#FF4444");
            }
        }
        else
        {
            // The first Stop on an empty session only arms the window. A second Stop within
            // EMPTY_CONFIRM_WINDOW_SEC passes IsEmptyConfirmActive and falls through to the normal
            // stop.
            if (_sessionManager != null && IsEmptySession() && !IsEmptyConfirmActive())
            {
                // First Stop on a likely-mistake session. Arm the confirm window;
                // a second Stop inside it uploads, otherwise the session is discarded.
                ArmEmptyConfirm();
                return;
            }

            // Either session not empty, or this is the second Stop inside the
            // confirm window — fall through to normal stop+upload.
            _emptyConfirmTimer?.Dispose();
            _emptyConfirmTimer = null;
            // The generation bump makes any discard callback already queued return without
            // stopping the session.
            Interlocked.Increment(ref _emptyConfirmGen);
            _emptySessionConfirmAt = null;

            SetStatus("Finalizing session...", "#888888");
            // The scope keeps the in-flight count raised until the finally, so a window close
            // during this upload waits for it.
            var work = ClaimBundleWork();
            try
            {
                try
                {
                    // The status timer is disposed first, so a failure below can't leave it
                    // ticking; the weapon timeline is fetched before Stop, while the manager is
                    // still running.
                    _statusTimer?.Dispose();
                    _statusTimer = null;
                    await _sessionManager!.FetchWeaponTimelineAsync();

                    var bundleZipPath = await Task.Run(() => _sessionManager.Stop("normal"));

                    // Stop returned null: another close path is already saving the session.
                    if (bundleZipPath == null)
                    {
                        SetStatus(
                            "Session already being saved by another close — the bundle will upload on your next login.",
                            "#FFA500");
                        IsSessionActive = false;
                        SessionButtonText = "Start Session";
                        return;
                    }

                    var zipFile = new FileInfo(bundleZipPath);
                    // Existence and size are recorded right after Stop, before any delay, for the
                    // diagnostic.
                    var bundleExistedAtStop = zipFile.Exists;
                    var bundleSizeAtStop = bundleExistedAtStop ? zipFile.Length : -1L;
                    // Match data and the verdict come from the just-stopped manager before the UI
                    // flags change.
                    var uploadMatchId = _sessionManager.MatchId;
                    var uploadServerEndpoint = _sessionManager.ServerEndpoint;
                    var observedMatchIds = _sessionManager.ObservedMatchIds;
                    var verdict = _sessionManager.GetVerdict();
                    IsSessionActive = false;
                    SessionButtonText = "Start Session";
                    SetStatus("Uploading session data...", "#888888");

                    zipFile.Refresh();
                    // The retry happens only if the file existed at Stop; a file missing from the
                    // start is reported at once. Example: the file is present at Stop, gone on
                    // refresh and back after 250 ms, so the upload goes ahead.
                    if (!zipFile.Exists && bundleExistedAtStop)
                    {
                        // Transient race (AV mid-scan, OneDrive sync blip, antivirus
                        // quarantine echo). One 250ms retry before declaring loss.
                        await Task.Delay(250);
                        zipFile.Refresh();
                    }
                    if (!zipFile.Exists)
                    {
                        _sessionManager?.ReportEndReason("bundle-missing");
                        SetStatus(
                            $"Bundle missing post-Stop: {Path.GetFileName(bundleZipPath)}. " +
                            $"Existed at Stop: {bundleExistedAtStop}" +
                            (bundleExistedAtStop ? $" ({bundleSizeAtStop} bytes)" : "") +
                            ". Possible cause: AV quarantine (check Windows Defender protection " +
                            "history) or OneDrive sync on a redirected MyDocuments folder." +
                            DiagnosticSuffix(BundleFailureStage.Staging, bundleZipPath, existedAtStop: bundleExistedAtStop,
                                sizeAtStop: bundleExistedAtStop ? bundleSizeAtStop : (long?)null),
                            "#FF4444");
                        // The missing bundle is not queued; the status names the diagnostic log
                        // when one was written.
                        return;
                    }

                    // A missing session token is sent as an empty string instead of skipping the
                    // upload.
                    var result = await _authService.UploadZipAsync(
                        _authResult?.SessionToken ?? "",
                        bundleZipPath,
                        uploadMatchId,
                        uploadServerEndpoint,
                        observedMatchIds,
                        verdict,
                        _sessionManager.RecentUpdateAttempts);

                    // Four outcomes: acceptance and permanent refusal both delete the bundle;
                    // non-retryable failure keeps it on disk; otherwise it stays for the next
                    // login's retry.
                    if (result.Success)
                    {
                        SetStatus($"Session saved and uploaded ({Path.GetFileName(bundleZipPath)})", "#57F287");
                        // On Windows the store deletes the zip together with its sidecar;
                        // elsewhere a plain delete is tried and errors are ignored.
                        if (OperatingSystem.IsWindows())
                            PendingUploadStore.DeleteWithSidecar(bundleZipPath);
                        else
                            try { File.Delete(bundleZipPath); } catch { }
                    }
                    else if (result.DiscardBundle)
                    {
                        // The server answered for good: replaying the same bytes cannot
                        // succeed, so keeping the file would only strand it in the retry queue.
                        if (OperatingSystem.IsWindows())
                            PendingUploadStore.DeleteWithSidecar(bundleZipPath);
                        else
                            try { File.Delete(bundleZipPath); } catch { }
                        SetStatus(
                            $"Session was not accepted and has been discarded. {result.ErrorMessage}",
                            "#FFAA00");
                    }
                    else if (!result.Retryable)
                    {
                        // The file stays on disk even though no retry is expected.
                        SetStatus(
                            $"Session saved locally ({Path.GetFileName(bundleZipPath)}) — " +
                            $"the server will not accept it, so it won't be retried. {result.ErrorMessage}",
                            "#FFAA00");
                    }
                    else
                    {
                        // Session zip already on disk — queued for retry on next login.
                        SetStatus(
                            $"Session saved locally ({Path.GetFileName(bundleZipPath)}) — " +
                            $"it will retry on your next login. Upload failed: {result.ErrorMessage}",
                            "#FFAA00");
                    }
                }
                catch (FileNotFoundException fnfEx)
                {
                    IsSessionActive = false;
                    SessionButtonText = "Start Session";
                    // The stage recorded by the manager picks the wording: Producing means
                    // packaging; any other stage covers the wider save-or-upload span.
                    var stage = StopFailureStage();
                    var phase = stage == BundleFailureStage.Producing
                        ? "while the bundle was being packaged"
                        : "somewhere in saving or uploading the session";
                    SetStatus(
                        $"Bundle production failed {phase} (FileNotFoundException): {fnfEx.FileName ?? "<no filename>"}. " +
                        "Likely cause: AV scanner / OneDrive sync removed a temp file. " +
                        "Retry; if it persists, exempt %TEMP%\\ZalvaDex and " +
                        "%USERPROFILE%\\Documents\\ELLEREL Anti-Cheat from real-time scanning." +
                        DiagnosticSuffix(stage, null, fnfEx),
                        "#FF4444");
                }
                catch (Exception ex)
                {
                    IsSessionActive = false;
                    SessionButtonText = "Start Session";
                    SetStatus($"Session error: {ex.Message}" +
                        DiagnosticSuffix(StopFailureStage(), null, ex), "#FF4444");
                }
            }
            finally
            {
                // Releasing in finally keeps the in-flight count right on early returns and
                // exceptions.
                work.Dispose();
            }
        }
    }

    /// <summary>
    /// True while a session runs or any scope is open; either means closing now would interrupt or
    /// lose a bundle.
    /// </summary>
    internal bool HasUnfinishedBundleWork =>
        IsSessionActive || Volatile.Read(ref _bundleWorkInFlight) > 0;

    internal BundleWorkScope ClaimBundleWork() => new BundleWorkScope(this);

    /// <summary>
    /// Close-path drain: waits (up to half the deadline) for in-flight uploads, then stops a
    /// still-running session and uploads its bundle within the remaining half.
    /// </summary>
    internal async Task FinishBundleWorkAsync(TimeSpan deadline)
    {
        // Setting IsClosing first disables the session button, so a Stop click cannot overlap this
        // path.
        IsClosing = true;
        // The deadline is split in halves: up to half waiting on other uploads, then a fresh half,
        // measured after the drain, for the timeline fetch and the upload. Example: a 10 s
        // deadline gives at most 5 s of draining, then 5 s for fetch and upload.
        var drainUntil = DateTime.UtcNow + deadline / 2;
        if (Volatile.Read(ref _bundleWorkInFlight) > 0)
        {
            SetStatus("Finishing upload — the window closes when it completes...", "#888888");
            // Polls every 100 ms; if the drain runs out, the other uploads keep going while this
            // path moves on.
            while (Volatile.Read(ref _bundleWorkInFlight) > 0 && DateTime.UtcNow < drainUntil)
                await Task.Delay(100);
        }

        if (!IsSessionActive || _sessionManager is null)
            return;

        var until = DateTime.UtcNow + deadline / 2;
        SetStatus("Saving and uploading your session before closing...", "#888888");

        var mgr = _sessionManager;
        var work = ClaimBundleWork();
        try
        {
            try
            {
                // The fields are cleared before stopping, so from here on the manager is reached
                // only through the local mgr.
                _sessionManager = null;
                IsSessionActive = false;
                SessionButtonText = "Start Session";

                // Bound the wait so a wedged inventory endpoint cannot stall the close.
                try
                {
                    // WaitAsync bounds only the wait; a timeout or fetch failure is ignored and
                    // Stop runs anyway.
                    await mgr.FetchWeaponTimelineAsync().WaitAsync(Remaining(until));
                }
                catch
                {
                }

                // Stop has no timeout here; a null or missing zip ends the close path with nothing
                // uploaded.
                var bundleZipPath = await Task.Run(() => mgr.Stop("window-close"));
                if (bundleZipPath == null || !File.Exists(bundleZipPath))
                    return;

                var authToken = _authResult?.SessionToken;
                // Without a token the bundle stays on disk.
                if (string.IsNullOrEmpty(authToken))
                    return;

                // A WaitAsync timeout throws TimeoutException, which is caught and logged below;
                // the zip is then left in place.
                var closeUpload = await _authService.UploadZipAsync(
                        authToken, bundleZipPath, mgr.MatchId, mgr.ServerEndpoint,
                        mgr.ObservedMatchIds, mgr.GetVerdict(), mgr.RecentUpdateAttempts)
                    .WaitAsync(Remaining(until));
                // Retryable failures keep the zip; only acceptance or permanent refusal deletes
                // it.
                if (closeUpload.Success || closeUpload.DiscardBundle)
                {
                    if (OperatingSystem.IsWindows())
                        PendingUploadStore.DeleteWithSidecar(bundleZipPath);
                    else
                        try { File.Delete(bundleZipPath); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Failures here are only written to the failure log; no status is set while
                // closing.
                var closeStage = mgr.StopFailureStage ?? BundleFailureStage.Unknown;
                var closeWorkspace = mgr.StopStagingDir;
                BundleFailureLog.Append(closeStage, AuthenticationService.ClientVersion, null, ex, null, null, closeWorkspace);
            }
        }
        finally
        {
            work?.Dispose();
        }
    }

    /// <summary>
    /// Clamps to 1 ms because Task.WaitAsync treats -1 ms as infinite and rejects other negative
    /// values; a deadline that has passed therefore times out almost at once.
    /// </summary>
    private static TimeSpan Remaining(DateTime until)
    {
        var remaining = until - DateTime.UtcNow;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.FromMilliseconds(1);
    }

    /// <summary>
    /// Writes a failure record and returns a sentence naming the log file, or an empty string when
    /// the write failed, so callers can always append the result.
    /// </summary>
    private string DiagnosticSuffix(BundleFailureStage stage, string? zipPath, Exception? ex = null,
        bool? existedAtStop = null, long? sizeAtStop = null)
    {
        if (!BundleFailureLog.Append(stage, AuthenticationService.ClientVersion, zipPath, ex,
                existedAtStop, sizeAtStop, _sessionManager?.StopStagingDir))
            return "";
        return " Diagnostic saved to " + BundleFailureLog.LogPath() + " — send this file when reporting.";
    }

    /// <summary>
    /// Unknown when there is no manager or it recorded no stage.
    /// </summary>
    internal BundleFailureStage StopFailureStage() =>
        _sessionManager?.StopFailureStage ?? BundleFailureStage.Unknown;

    /// <summary>
    /// All three conditions must hold. Example: 12 s old with no screenshots and no input is empty;
    /// 12 s with one keypress, or 40 s with nothing, is not.
    /// </summary>
    private bool IsEmptySession()
    {
        if (_sessionManager == null) return false;
        return DateTime.UtcNow - _sessionManager.SessionStartUtc < TimeSpan.FromSeconds(30)
            && _sessionManager.ScreenshotCount == 0
            && _sessionManager.TotalInputEventCount == 0;
    }

    /// <summary>
    /// The window counts from the first Stop: true at 9.9 s, false from 10 s on.
    /// </summary>
    private bool IsEmptyConfirmActive()
    {
        if (!_emptySessionConfirmAt.HasValue) return false;
        return (DateTime.UtcNow - _emptySessionConfirmAt.Value).TotalSeconds < EMPTY_CONFIRM_WINDOW_SEC;
    }

    private void ArmEmptyConfirm()
    {
        _emptySessionConfirmAt = DateTime.UtcNow;
        SetStatus(
            $"⚠ Session is empty (<30s, no screenshots/inputs). Click Stop again within {EMPTY_CONFIRM_WINDOW_SEC}s to upload anyway, or wait to discard.",
            "#FFAA00");
        _emptyConfirmTimer?.Dispose();
        int myGen = Interlocked.Increment(ref _emptyConfirmGen);
        // One-shot timer: due after EMPTY_CONFIRM_WINDOW_SEC seconds, with no period.
        _emptyConfirmTimer = new Timer(_ =>
        {
            Dispatcher.UIThread.Post(async () =>
            {
                // Runs on the UI thread; the generation check drops the discard if a second Stop
                // or a new arm happened in the meantime.
                if (Volatile.Read(ref _emptyConfirmGen) != myGen) return;
                var mgr = _sessionManager;
                if (mgr == null) return;

                // The UI returns to idle before the awaited Stop finishes.
                _sessionManager = null;
                IsSessionActive = false;
                SessionButtonText = "Start Session";
                SessionDuration = "";
                SetStatus("Discarding empty session...", "#888888");

                string? zipPath = null;
                try
                {
                    // Stop errors are ignored; if Stop returned a path, the zip is deleted below
                    // so the discarded session is never uploaded or retried.
                    zipPath = await Task.Run(() => mgr.Stop("empty-discard"));
                }
                catch
                {
                }
                if (zipPath != null)
                {
                    try
                    {
                        if (OperatingSystem.IsWindows())
                            PendingUploadStore.DeleteWithSidecar(zipPath);
                        else
                            File.Delete(zipPath);
                    }
                    catch
                    {
                    }
                }

                _emptySessionConfirmAt = null;
                _emptyConfirmTimer?.Dispose();
                _emptyConfirmTimer = null;
                _statusTimer?.Dispose();
                _statusTimer = null;
                SetStatus("Session discarded — too short with no captured evidence.", "#888888");
            });
        }, null, EMPTY_CONFIRM_WINDOW_SEC * 1000, Timeout.Infinite);
    }

    /// <summary>
    /// Called from the constructor, the hourly pool-thread timer and after login, so UI changes go
    /// through InvokeAsync; all errors are swallowed.
    /// </summary>
    private async Task CheckOptionalUpdateAsync()
    {
        try
        {
            var info = await _updateService.CheckForOptionalUpdateAsync(default);
            // A forced requirement found here only shows the banner and sets the flag; unlike
            // ShowForcedUpdate it does not lock the form. It is skipped when the forced banner is
            // already showing.
            if (info.Availability == UpdateAvailability.ForcedUpdate && !IsUpdateAvailable)
            {
                var forcedVersion = info.LatestVersion;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ForcedUpdateBannerText = "Your version (v" + AuthenticationService.ClientVersion +
                        ") is below the minimum this league accepts" +
                        (string.IsNullOrEmpty(forcedVersion) ? "" : "; v" + forcedVersion + " is required") +
                        ". Download and restart before logging in.";
                    IsUpdateAvailable = true;
                });
                return;
            }

            if (info.Availability != UpdateAvailability.OptionalUpdate || string.IsNullOrEmpty(info.LatestVersion))
                return;
            // A version the player dismissed stays hidden (case-insensitive match); a different
            // version string brings the banner back.
            if (string.Equals(UserPreferences.GetDismissedUpdateVersion(), info.LatestVersion,
                    StringComparison.OrdinalIgnoreCase))
                return;

            var bannerVersion = info.LatestVersion;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                OptionalUpdateVersion = bannerVersion;
                OptionalUpdateBannerText =
                    $"Optional update v{bannerVersion} is available. You can keep using v{AuthenticationService.ClientVersion} or download now.";
                IsOptionalUpdateAvailable = true;
            });
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void DismissOptionalUpdate()
    {
        // An empty version is not stored, but the dismissal is still logged.
        if (!string.IsNullOrEmpty(OptionalUpdateVersion))
            UserPreferences.SetDismissedUpdateVersion(OptionalUpdateVersion);
        UpdateEventLog.Append(UpdateOutcome.Dismissed, AuthenticationService.ClientVersion, OptionalUpdateVersion, null);
        IsOptionalUpdateAvailable = false;
    }

    [RelayCommand]
    private async Task DownloadUpdate()
    {
        // These guards mirror CanDownloadUpdate and also require some update to be on offer.
        if (IsDownloading) return;
        if (IsUpdateStaged) return;
        if (!IsUpdateAvailable && !IsOptionalUpdateAvailable) return;

        // Any leftover source is disposed before a fresh one is created for this download.
        _downloadCts?.Dispose();
        _downloadCts = new CancellationTokenSource();
        IsDownloading = true;
        DownloadProgress = 0;
        DownloadStatusText = "Downloading update...";
        SetStatus("Downloading update...", "#888888");

        try
        {
            // The progress callback posts to the UI thread. Example: 5,242,880 of 20,971,520 bytes
            // gives 0.25 and "Downloading... 5.0 / 20.0 MB (25%)"; an unknown total (0 or less)
            // shows only the MB read.
            var result = await _updateService.DownloadUpdateAsync((read, total) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (total > 0)
                    {
                        DownloadProgress = (double)read / total;
                        double readMb = read / 1048576.0;
                        double totalMb = total / 1048576.0;
                        DownloadStatusText = $"Downloading... {readMb:F1} / {totalMb:F1} MB ({DownloadProgress:P0})";
                        return;
                    }
                    DownloadStatusText = $"Downloading... {read / 1048576.0:F1} MB";
                });
            }, _downloadCts?.Token ?? default, _settings.Update.AuthenticodeRequired);

            // Staging success switches the buttons through IsUpdateStaged; the second
            // DownloadStatusText assignment is the one that stays.
            if (result.Success && result.StagedPath != null)
            {
                DownloadProgress = 1;
                DownloadStatusText = "Update v" + result.Version + " downloaded — restart ELLEREL Anti-Cheat to apply.";
                SetStatus("Update v" + result.Version + " verified and staged. Restart ELLEREL Anti-Cheat to apply.", "#57F287");
                IsUpdateStaged = true;
                DownloadStatusText = "Update v" + result.Version + " ready — click Restart now to apply.";
                return;
            }

            SetStatus("Update failed: " + (result.ErrorMessage ?? "unknown error"), "#FF4444");
            // Re-enables the login form only when a forced update locked it.
            ReenableAuthAfterFailedUpdate();
        }
        catch (OperationCanceledException) when (_downloadCts?.IsCancellationRequested ?? false)
        {
            // The filter limits this branch to a cancel through this download's own source; any
            // other OperationCanceledException goes to the general handler.
            DownloadStatusText = "Download cancelled — progress kept; starting again resumes it.";
            SetStatus("Update download cancelled.", "#888888");
            ReenableAuthAfterFailedUpdate();
        }
        catch (Exception ex)
        {
            SetStatus("Download error: " + ex.Message, "#FF4444");
            ReenableAuthAfterFailedUpdate();
        }
        finally
        {
            // Clearing IsDownloading restores the Download button unless the update was staged.
            IsDownloading = false;
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    [RelayCommand]
    private void CancelDownload()
    {
        if (!IsDownloading) return;
        try
        {
            // ObjectDisposedException covers the case where the download's finally has already
            // disposed the source.
            _downloadCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        DownloadStatusText = "Cancelling…";
    }

    private void SurfaceSmartAppControlWarning()
    {
        try
        {
            if (!PlatformServices.IsWindows) return;
            var environment = PlatformServices.CreateSystemEnvironmentChecker().Check();
            // Only states 1 and 2 produce a warning: 1 selects the on-mode text, 2 the
            // evaluation-mode text. Any other value or a failed check shows nothing.
            if (environment.SmartAppControlState is not (1 or 2)) return;

            IsSmartAppControlWarningVisible = true;
            SmartAppControlWarningText = environment.SmartAppControlState == 1
                ? "Windows Smart App Control is ON. It blocks apps it doesn't recognise, and it may stop ELLEREL Anti-Cheat updating or launching. If an update won't apply, turn Smart App Control off in Windows Security → App & browser control, or tell an admin."
                : "Windows Smart App Control is in evaluation mode and may switch itself on. If ELLEREL Anti-Cheat later refuses to update or launch, that is the likely cause.";
        }
        catch
        {
        }
    }

    private void SurfaceRecentUpdateFailure()
    {
        var last = UpdateEventLog.PeekLatest(TimeSpan.FromHours(24));
        // Only a failed update within the last 24 hours is surfaced; a successful, dismissed or older
        // attempt shows nothing.
        if (last is null || last.Outcome is UpdateOutcome.Success or UpdateOutcome.Dismissed) return;

        // Maps each known failure outcome to a phrase; unlisted ones read "did not complete".
        // Example: DownloadFailed with a blank target gives "The last update couldn't be
        // downloaded, so you're still on v…".
        var reason = last.Outcome switch
        {
            UpdateOutcome.RolledBack => "couldn't be applied and was rolled back",
            UpdateOutcome.SignatureInvalid => "failed its signature check and was discarded",
            UpdateOutcome.HashMismatch => "downloaded corrupted and was discarded",
            UpdateOutcome.Truncated => "downloaded incomplete and was discarded",
            UpdateOutcome.DownloadFailed => "couldn't be downloaded",
            _ => "did not complete",
        };
        var target = string.IsNullOrWhiteSpace(last.TargetVersion) ? "" : " v" + last.TargetVersion;
        UpdateFailureText = $"The last update{target} {reason}, so you're still on v{last.ClientVersion}. " +
            "Try again below; if it keeps failing, tell an admin — the reason is recorded in your next report.";
        IsUpdateFailureVisible = true;
    }

    private void SurfaceStagedBundleLoss()
    {
        // When Build returns null the banner stays hidden.
        if (StagedBundleLossNotice.Build() is not { } notice) return;
        BundleLossText = notice.Text;
        _bundleLossLatestUtc = notice.LatestUtc;
        IsBundleLossVisible = true;
    }

    private void SurfaceSnapTapAdvisory()
    {
        // Restores the advisory from the stored state at startup.
        ShowSnapTapAdvisory(SnapTapAdvisory.Parse(UserPreferences.GetSnapTapAdvisoryState()));
    }

    private void OnSnapTapAdvisoryClassified(SnapTapAdvisoryState fresh)
    {
        // During a session a fresh classification shows the banner only when ShouldResurface
        // approves it against the last shown state.
        if (!SnapTapAdvisory.ShouldResurface(_snapTapAdvisoryShown, fresh)) return;
        ShowSnapTapAdvisory(fresh);
    }

    private void ShowSnapTapAdvisory(SnapTapAdvisoryState state)
    {
        try
        {
            // Recorded before the banner check, so a state that yields no banner still counts as
            // shown.
            _snapTapAdvisoryShown = state;
            var (heading, text) = SnapTapAdvisory.Banner(SnapTapAdvisory.Persist(state),
                UserPreferences.GetAcknowledgedSnapTapAdvisory());
            if (heading == null || text == null) return;

            SnapTapAdvisoryHeading = heading;
            SnapTapAdvisoryText = text;
            _snapTapAdvisoryToken = SnapTapAdvisory.DismissToken(state);
            IsSnapTapAdvisoryVisible = true;
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void DismissSnapTapAdvisory()
    {
        IsSnapTapAdvisoryVisible = false;
        // An empty token hides the banner without saving anything.
        if (_snapTapAdvisoryToken.Length > 0)
            UserPreferences.SetAcknowledgedSnapTapAdvisory(_snapTapAdvisoryToken);
    }

    [RelayCommand]
    private void DismissBundleLoss()
    {
        IsBundleLossVisible = false;
        if (_bundleLossLatestUtc != default)
            UserPreferences.SetAcknowledgedBundleLossUtc(_bundleLossLatestUtc);
    }

    [RelayCommand]
    private void RestartNow()
    {
        // Does nothing until a verified build is staged.
        if (!IsUpdateStaged) return;
        SetStatus("Restarting to apply the update…", "#57F287");
        // A running session is stopped on a best-effort basis. Its bundle is not uploaded here,
        // and the relaunch goes ahead even if Stop throws.
        if (IsSessionActive)
        {
            try
            {
                _sessionManager?.Stop("update-restart");
            }
            catch
            {
            }
        }
        Program.RelaunchSelf();
    }

    private void ReenableAuthAfterFailedUpdate()
    {
        // Only a forced update locks the form, so after an optional update fails there is nothing
        // to unlock.
        if (!IsUpdateAvailable) return;
        IsAuthEnabled = true;
        IsInputEnabled = true;
    }

    private void SetStatus(string text, string color)
    {
        StatusText = text;
        StatusColor = color;
    }

    private void StartGameDetectionPolling()
    {
        // Keeps a running poll, so repeated calls from login and from session end do not stack
        // timers.
        if (_gameDetectionTimer != null) return;
        // Checks at once, then every five seconds from the pool thread through the dispatcher.
        RefreshGameDetection();
        _gameDetectionTimer = new Timer(_ =>
        {
            Dispatcher.UIThread.Post(RefreshGameDetection);
        }, null, GAME_DETECTION_INTERVAL_MS, GAME_DETECTION_INTERVAL_MS);
    }

    private void StopGameDetectionPolling()
    {
        _gameDetectionTimer?.Dispose();
        _gameDetectionTimer = null;
    }

    private void RefreshGameDetection()
    {
        bool gameRunning = false;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                gameRunning = DxgiCapture.FindGameWindow() != IntPtr.Zero;
            }
            catch
            {
            }
        }
        // The hint needs a signed-in player, no running session and no game window; off Windows
        // the game counts as not running, so a signed-in idle player there always sees it.
        IsGameDetectionHintVisible = IsAuthenticated && !IsSessionActive && !gameRunning;
    }

    public void Dispose()
    {
        // A second call returns at once.
        if (_disposed) return;
        _disposed = true;
        _statusTimer?.Dispose();
        _emptyConfirmTimer?.Dispose();
        _firstLoginCooldownTimer?.Dispose();
        _gameDetectionTimer?.Dispose();
        _versionCheckTimer?.Dispose();
        try
        {
            // The session is stopped without any upload attempt.
            _sessionManager?.Stop("window-close");
        }
        catch
        {
        }
    }

    // Uploads bundles left over from earlier runs, after a short random delay so
    // clients don't all hit the server at once.
    private async Task UploadPendingBundlesAsync()
    {
        // Pending bundles are handled only on Windows, where PendingUploadStore is used.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var pending = PendingUploadStore.EnumeratePending();
            if (pending.Count == 0) return;

            // Random delay of 0–60 s, because Next's upper bound is exclusive.
            await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(0, 61)));
            // After the delay, a disposed instance or missing token abandons the pass; the bundles
            // stay for the next login.
            if (_disposed || _authResult?.SessionToken == null) return;

            int uploaded = 0;
            int discarded = 0;
            int refused = 0;
            int unrecoverable = 0;
            string? firstReason = null;

            // Each bundle is handled on its own: an exception skips that bundle without counting
            // it, and the loop continues.
            foreach (var zipPath in pending)
            {
                try
                {
                    if (!File.Exists(zipPath)) continue;

                    // With a key of length 32 the bundle is first re-keyed for this session, and a
                    // failed re-key counts as unrecoverable; with any other length the bundle
                    // uploads unchanged.
                    var sessionKey = _authResult.SessionKey;
                    if (sessionKey.Length == 32 && !PendingUploadStore.TryRekeyForUpload(zipPath, sessionKey))
                    {
                        unrecoverable++;
                        continue;
                    }

                    UploadResult result;
                    // The scope counts each upload as in flight, so closing waits for it.
                    using (ClaimBundleWork())
                    {
                        result = await _authService.UploadZipAsync(_authResult.SessionToken, zipPath,
                            null, null, null, null, null);
                    }

                    if (result.Success)
                    {
                        PendingUploadStore.DeleteWithSidecar(zipPath);
                        uploaded++;
                        continue;
                    }
                    if (result.DiscardBundle)
                    {
                        PendingUploadStore.DeleteWithSidecar(zipPath);
                        discarded++;
                        continue;
                    }
                    // Every other failure counts as refused and keeps the file; only the first
                    // error message is kept for the summary.
                    refused++;
                    firstReason ??= result.ErrorMessage;
                }
                catch
                {
                }
            }

            try
            {
                // The sweep runs after the pass whatever the upload results were; its errors are
                // ignored.
                SessionManager.SweepPlannedExpiredZips();
            }
            catch
            {
            }

            var summary = BuildPendingUploadSummary(uploaded, discarded, refused, unrecoverable, firstReason);
            if (summary != null)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // The summary does not replace a running session's status; it is green only
                    // when something uploaded and nothing else failed.
                    if (!IsSessionActive)
                        SetStatus(summary,
                            uploaded > 0 && discarded + refused + unrecoverable == 0 ? "#57F287" : "#FFAA00");
                });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds one sentence per non-zero count in a fixed order. Example: (2, 0, 1, 0, "timeout")
    /// gives "Recovered 2 pending session bundle(s) from a previous run. 1 could not be uploaded
    /// (timeout) and will be retried at your next login." All zeros give null, and no status is
    /// shown.
    /// </summary>
    internal static string? BuildPendingUploadSummary(int uploaded, int discarded, int refused,
        int unrecoverable, string? firstReason)
    {
        var parts = new List<string>();
        if (uploaded > 0)
            parts.Add($"Recovered {uploaded} pending session bundle(s) from a previous run.");
        if (discarded > 0)
            parts.Add($"{discarded} the server permanently refused were discarded.");
        if (refused > 0)
            parts.Add(string.IsNullOrWhiteSpace(firstReason)
                ? $"{refused} could not be uploaded and will be retried at your next login."
                : $"{refused} could not be uploaded ({firstReason}) and will be retried at your next login.");
        if (unrecoverable > 0)
            parts.Add($"{unrecoverable} can no longer be read on this machine and will not upload — " +
                "tell an admin if you were told to expect them.");
        return parts.Count != 0 ? string.Join(" ", parts) : null;
    }

    private async Task ReportBundleFailuresAsync()
    {
        try
        {
            var logPath = BundleFailureLog.LogPath();
            // With no log file there is nothing to report, and no delay is spent.
            if (string.IsNullOrEmpty(logPath) || !File.Exists(logPath)) return;

            await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(0, 61)));
            // The token is read after the delay, and the callback uses that captured value.
            var token = _authResult?.SessionToken;
            if (_disposed || string.IsNullOrEmpty(token)) return;

            await BundleFailureReporter.FlushAsync(logPath,
                (report, ct) => _authService.ReportBundleFailureAsync(token, report, ct),
                null, default);
        }
        catch
        {
        }
    }

    partial void OnIsSessionActiveChanged(bool value)
    {
        // IsPasswordBannerVisible depends on IsSessionActive, so its change is raised here.
        OnPropertyChanged(nameof(IsPasswordBannerVisible));
        // Ending a session while signed in resumes game detection.
        if (!value && IsAuthenticated)
            StartGameDetectionPolling();
    }

    partial void OnGeneratedPasswordDisplayChanged(string? value)
    {
        OnPropertyChanged(nameof(IsPasswordBannerVisible));
    }

    partial void OnRememberMeChanged(bool value)
    {
        // Unticking Remember me deletes saved credentials at once; ticking it saves nothing until
        // a later login or password change.
        if (!value)
            CredentialStore.Clear();
    }

    partial void OnDisableCursorCaptureChanged(bool value)
    {
        // Every change is saved at once; the constructor writes the field directly, so loading
        // does not trigger this.
        UserPreferences.SetDisableCursorCapture(value);
    }

    // Counts in-flight bundle work so the close path can wait for it.
    internal sealed class BundleWorkScope : IDisposable
    {
        private readonly MainWindowViewModel _vm;
        /// <summary>
        /// Zero until the first Dispose; the Exchange turns later calls into no-ops, so the counter
        /// drops once per scope.
        /// </summary>
        private int _released;

        internal BundleWorkScope(MainWindowViewModel vm)
        {
            _vm = vm;
            // The counter rises in the constructor, so a scope created in a using or before a try
            // covers all of the work.
            Interlocked.Increment(ref vm._bundleWorkInFlight);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                Interlocked.Decrement(ref _vm._bundleWorkInFlight);
        }
    }
}
