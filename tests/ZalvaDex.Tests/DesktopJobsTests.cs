using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.Builder;
using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Services;
using ZalvaDex.Desktop.ViewModels;
using ZalvaDex.Desktop.Views;
using ZalvaDex.Stubs.Backend;

// Test classes share process-wide state: the update-event log beside the test host and the
// environment variables below, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvaDex.Tests;

/// <summary>
/// The desktop app's jobs through its view model, windows and services, against the backend stand-in
/// (latest version 99.0.0). User-level files go to a temp dir: the preferences through
/// ELLEREL_AC_PREFS_PATH, the saved credential through XDG_DATA_HOME (LocalApplicationData on Linux),
/// staged bundles through HOME (MyDocuments on Linux); the replayed session input is read from there.
/// </summary>
public sealed class DesktopJobsTests : IAsyncLifetime
{
    // The canonical spelling the view model logs in with.
    private const string SteamId = "STEAM_0:1:19867136";
    private const string OtherId = "STEAM_0:0:19867137";
    private readonly string _dir = Directory.CreateTempSubdirectory("zalvadex-jobs-").FullName;
    private readonly Dictionary<string, string?> _savedEnv = [];
    private WebApplication _app = null!;
    private AuthenticationService _auth = null!;

    public async Task InitializeAsync()
    {
        // Each variable's previous value is saved first, null when unset, so DisposeAsync can
        // restore it. Setting null removes the variable again.
        foreach (var (name, value) in new[] { ("ELLEREL_AC_PREFS_PATH", Path.Combine(_dir, "prefs.json")), ("XDG_DATA_HOME", _dir),
                     ("HOME", _dir), (ReplayInputMonitor.ReplayVariable, Path.Combine(_dir, "replay.jsonl")) })
        {
            _savedEnv[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }
        // Emptied here and in DisposeAsync so entries from other tests can't reach the Single() in
        // the optional-update test.
        UpdateEventLog.DrainAndTruncate();
        // Two accounts of one owner, for the profile's publishing account.
        File.WriteAllText(Path.Combine(_dir, "enrolled.txt"), $"{SteamId} Alice\n{OtherId} Alice\n");
        // 99.0.0 is the version the optional-update test expects to be offered.
        _app = await StartAsync("--latest-version", "99.0.0");
        _auth = new AuthenticationService(_app.Urls.First());
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        foreach (var (name, value) in _savedEnv) Environment.SetEnvironmentVariable(name, value);
        UpdateEventLog.DrainAndTruncate();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<WebApplication> StartAsync(params string[] args)
    {
        var app = BackendStandIn.Build(["--urls", "http://127.0.0.1:0", "--data", _dir, .. args]);
        await app.StartAsync();
        return app;
    }

    private MainWindowViewModel Vm(bool backgroundWork = false, WebApplication? app = null) =>
        new(new AppSettings { ApiBaseUrl = (app ?? _app).Urls.First() }, backgroundWork);

    private static MainWindow Open(MainWindowViewModel vm)
    {
        var window = new MainWindow { DataContext = vm };
        window.Show();
        return window;
    }

    /// <summary>
    /// Subscribe before the change is triggered. TrySetResult tolerates repeated events. The 20 s
    /// WaitAsync turns a change that never comes into a TimeoutException instead of a hang.
    /// </summary>
    private static Task Changed(INotifyPropertyChanged source, string property)
    {
        var changed = new TaskCompletionSource();
        source.PropertyChanged += (_, e) => { if (e.PropertyName == property) changed.TrySetResult(); };
        return changed.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    // The update check the view model runs at start, hourly and after login.
    private static Task CheckForUpdate(MainWindowViewModel vm) => (Task)typeof(MainWindowViewModel)
        .GetMethod("CheckOptionalUpdateAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, null)!;

    [Fact]
    public void OrphanTempSweep_RemovesDayOldSessionDirs_ButKeepsRecoverableOnesForTheRetryWindow()
    {
        var root = Directory.CreateDirectory(Path.Combine(_dir, "temp")).FullName;
        var orphan = Directory.CreateDirectory(Path.Combine(root, "20250101_120000")).FullName;
        var recoverable = Directory.CreateDirectory(Path.Combine(root, "20250101_130000")).FullName;
        File.WriteAllText(Path.Combine(recoverable, "checkpoint.json"), "{}");
        File.WriteAllText(Path.Combine(recoverable, "session.key"), "key");
        // The staging folder's fallback under the temp root holds bundles, not a session.
        var staging = Directory.CreateDirectory(Path.Combine(root, "ELLEREL Anti-Cheat")).FullName;

        // The sweep takes its clock as an argument. At +2 days only the orphan goes. The dir
        // holding checkpoint.json and session.key survives +20 days and goes at +22. The staging
        // folder is never removed.
        Assert.Equal(1, SessionManager.SweepOrphanTempDirs(root, DateTime.UtcNow.AddDays(2)));
        Assert.False(Directory.Exists(orphan));
        Assert.Equal(0, SessionManager.SweepOrphanTempDirs(root, DateTime.UtcNow.AddDays(20)));
        Assert.Equal(1, SessionManager.SweepOrphanTempDirs(root, DateTime.UtcNow.AddDays(22)));
        Assert.True(Directory.Exists(staging));
    }

    [Fact]
    public Task Session_StartsMonitoring_AndStopUploadsTheBundleWithItsVerdict_ThenDeletesIt() => HeadlessApp.Run(async () =>
    {
        // Opposing movement keys swapped 0.3 ms apart, ten times: null-cancel SOCD transitions.
        File.WriteAllLines(Path.Combine(_dir, "replay.jsonl"), Enumerable.Range(0, 10).SelectMany(i => new[]
        {
            (Vk: 0x41, Down: true, Ms: 1000.0 * i), (Vk: 0x41, Down: false, Ms: 1000.0 * i + 120),
            (Vk: 0x44, Down: true, Ms: 1000.0 * i + 120.3), (Vk: 0x44, Down: false, Ms: 1000.0 * i + 240),
        }).Select(k => JsonSerializer.Serialize(new InputEvent
        {
            VirtualKey = k.Vk, IsKeyDown = k.Down, TimestampMs = k.Ms, TimestampTicks = (long)(k.Ms * 10_000),
        })));
        var vm = Vm();
        (vm.SteamId, vm.Password) = (SteamId, (await _auth.FirstLoginAsync(SteamId)).GeneratedPassword!);
        await ((IAsyncRelayCommand)vm.LoginCommand).ExecuteAsync(null);
        var toggle = (IAsyncRelayCommand)vm.StartStopSessionCommand;

        // The first toggle starts the session, the second stops it. Stop flushes the replayed
        // input's derivation before the bundle is packaged.
        await toggle.ExecuteAsync(null);
        Assert.True(vm.IsSessionActive);
        await toggle.ExecuteAsync(null);

        Assert.False(vm.IsSessionActive);
        Assert.StartsWith("Session saved and uploaded", vm.StatusText);
        var upload = File.ReadLines(Path.Combine(_dir, "events.jsonl")).Select(l => JsonDocument.Parse(l).RootElement)
            .Single(e => e.GetProperty("kind").GetString() == "upload");
        var verdict = JsonSerializer.Deserialize<VerdictSummary>(upload.GetProperty("body").GetProperty("fields").GetProperty("verdict").GetString()!)!;
        Assert.Contains(verdict.Flags, f => f.Code == "socd_hold");
        // The staging dir lies under HOME, here _dir. No zip left there means the bundle was
        // deleted after upload.
        Assert.Empty(Directory.GetFiles(SessionManager.GetStagingDir(), "ELLEREL_AC_*.zip"));
    });

    [Fact]
    public Task ForgotPassword_OnThePcRecordedAtLogin_FillsInATemporaryPassword_AndAnotherPcIsRefused() => HeadlessApp.Run(async () =>
    {
        // OtherId's first login records a different PC, so recovery for OtherId from this machine
        // must be refused.
        await _auth.FirstLoginAsync(OtherId, new HardwareFingerprint { CompositeHwid = "another-pc" });
        using var vm = Vm();
        (vm.SteamId, vm.Password) = (SteamId, (await _auth.FirstLoginAsync(SteamId)).GeneratedPassword!);
        await ((IAsyncRelayCommand)vm.LoginCommand).ExecuteAsync(null);
        var recover = (IAsyncRelayCommand)vm.RecoverPasswordCommand;

        // Forgot PW sends the Steam ID as typed.
        vm.SteamId = "76561198000000001";
        await recover.ExecuteAsync(null);
        // Recovery writes the temporary password into Password as well as into the display.
        Assert.Equal(vm.GeneratedPasswordDisplay, vm.Password);
        Assert.True((await _auth.LoginAsync(SteamId, vm.Password)).Success);
        vm.SteamId = OtherId;
        await recover.ExecuteAsync(null);
        // No new password was issued for OtherId, so what Password still holds doesn't log it in.
        Assert.False((await _auth.LoginAsync(OtherId, vm.Password)).Success);
    });

    [Fact]
    public void VendorDatabase_AMalformedSettingsRowLosesOnlyItself_AndNoTempCopyStaysOpen()
    {
        var db = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "GG")).FullName, "database.db");
        // Pooling=False makes disposing the connection close the file, so the parser doesn't meet
        // a handle held open by the test.
        using (var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={db};Pooling=False"))
        {
            c.Open();
            var cmd = c.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE devices (id INTEGER, full_name TEXT, connected_product_id INTEGER);
                CREATE TABLE configurations (device_id INTEGER, active INTEGER, settings TEXT);
                INSERT INTO devices VALUES (1, 'Rival 3', 7), (2, 'Prime', 8);
                INSERT INTO configurations VALUES (1, 1, '{"raw_cpi": {'), (2, 1, '{"raw_cpi": {"level1": 800}}');
                """;
            cmd.ExecuteNonQuery();
        }
        var parser = new ZalvaDex.Desktop.Services.PeripheralParsers.SteelSeriesGGDbParser();

        var mouse = parser.TryParse(_dir);
        Assert.Equal((800, "Prime"), (mouse?.Cpi, mouse?.Model));
        Assert.Equal("ok", parser.ExtractBindings(_dir).Status);
        // No descriptor this process holds may point at a path containing ktpac-sqlite-.
        // /proc/self/fd makes this check Linux-only.
        Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => new FileInfo(fd).LinkTarget?.Contains("ktpac-sqlite-") == true);
    }

    [Fact]
    public Task Privacy_OpensTheDisclosureWindow() => HeadlessApp.Run(() =>
    {
        var window = Open(Vm());
        // Found by its label text, so changing that text breaks the test.
        var privacy = window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content is string s && s.Contains("What we collect"));

        // Raising ClickEvent runs the Click handlers directly, with no pointer input in the
        // headless app.
        privacy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The disclosure must be opened with the main window as its owner, or OwnedWindows stays
        // empty.
        var disclosure = Assert.IsType<DisclosureWindow>(Assert.Single(window.OwnedWindows));
        Assert.True(disclosure.IsVisible);
        disclosure.Close();
        window.Close();
    });

    [Fact]
    public Task RememberMe_SavesTheCredentialAtLogin_TheNextStartFillsItIn_AndUnticking_ForgetsIt() => HeadlessApp.Run(async () =>
    {
        var password = (await _auth.FirstLoginAsync(SteamId)).GeneratedPassword!;
        var vm = Vm();
        // Typed in the U:1:Z form, whose Z is the whole 32-bit account id.
        (vm.SteamId, vm.Password, vm.RememberMe) = ("U:1:39734273", password, true);

        await ((IAsyncRelayCommand)vm.LoginCommand).ExecuteAsync(null);

        Assert.True(vm.IsAuthenticated);
        // Readable by this user alone: its key comes from names anyone can read.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(_dir, "ZalvaDex", "credentials.dat")));
        // A new view model stands for the next start. The ID comes back in the canonical form:
        // 39734273 = 2 × 19867136 + 1, giving STEAM_0:1:19867136.
        using var next = Vm(backgroundWork: true);
        Assert.Equal((SteamId, password, true), (next.SteamId, next.Password, next.RememberMe));
        next.RememberMe = false;
        // Unticking alone deletes the saved credential, with no login needed.
        Assert.Null(CredentialStore.Load());
    });

    [Fact]
    public async Task LoggedBundleFailures_AreReportedAfterLogin_OnceEach_WithoutPaths()
    {
        var log = Path.Combine(_dir, "ZalvaDex.exe.bundle-failures.jsonl");
        BundleFailureLog.AppendTo(log, BundleFailureStage.Packaging, "1.0.0", Path.Combine(_dir, "s.zip"),
            new FileNotFoundException("gone", Path.Combine(_dir, "frame.PNG")));
        BundleFailureLog.AppendTo(log, BundleFailureStage.StagedBundleExpired, "1.0.0", null);
        var token = (await _auth.FirstLoginAsync(SteamId)).SessionToken!;
        // As the view model flushes after login, without the gap between sends.
        Task<int> Flush() => BundleFailureReporter.FlushAsync(log,
            (report, ct) => _auth.ReportBundleFailureAsync(token, report, ct), (_, _) => Task.CompletedTask);

        // Two entries go out on the first flush. A second flush sends nothing, so an entry is
        // reported once.
        Assert.Equal(2, await Flush());
        Assert.Equal(0, await Flush());

        var events = File.ReadAllLines(Path.Combine(_dir, "events.jsonl"));
        Assert.DoesNotContain(events, e => e.Contains(_dir));
        var reports = events.Select(e => JsonDocument.Parse(e).RootElement.GetProperty("body")).ToList();
        Assert.Equal(["packaging", "staged_bundle_expired"], reports.Select(r => r.GetProperty("stage").GetString()));
        Assert.Equal(".png", reports[0].GetProperty("missingFileExtension").GetString());
        Assert.True(reports[0].GetProperty("zipPathKnown").GetBoolean());
    }

    [Fact]
    public async Task Login_BelowTheMinimumVersion_ShowsTheForcedUpdateBanner_AndHoldsLoginBack()
    {
        // Disposed at the end of the test. The fixture's app is left running.
        await using var strict = await StartAsync("--min-version", "99.0.0");
        var vm = Vm(app: strict);
        (vm.SteamId, vm.Password) = (SteamId, "any");

        await ((IAsyncRelayCommand)vm.LoginCommand).ExecuteAsync(null);

        Assert.True(vm.IsUpdateAvailable);
        Assert.Contains("99.0.0", vm.ForcedUpdateBannerText);
        // Login is held back: not authenticated, with both the auth and input controls disabled.
        Assert.False(vm.IsAuthenticated || vm.IsAuthEnabled || vm.IsInputEnabled);
    }

    [Fact]
    public Task OptionalUpdate_ShowsItsBannerAtStart_AndDismissingIt_IsRememberedForThatVersion() => HeadlessApp.Run(async () =>
    {
        using var vm = Vm(backgroundWork: true);
        await Changed(vm, nameof(vm.IsOptionalUpdateAvailable));
        Assert.True(vm.IsOptionalUpdateAvailable);
        Assert.Equal("99.0.0", vm.OptionalUpdateVersion);

        // The dismissed version is saved to the preferences file under _dir.
        vm.DismissOptionalUpdateCommand.Execute(null);

        Assert.False(vm.IsOptionalUpdateAvailable);
        Assert.Equal("99.0.0", UserPreferences.GetDismissedUpdateVersion());
        using var next = Vm(backgroundWork: true);
        // The check is run directly rather than waiting for the hourly one. Its single logged
        // outcome must be Dismissed.
        await CheckForUpdate(next);
        Assert.False(next.IsOptionalUpdateAvailable || next.IsUpdateFailureVisible);
        Assert.Equal(UpdateOutcome.Dismissed, UpdateEventLog.DrainAndTruncate().Single().Outcome);
    });

    [Fact]
    public Task CursorCapture_IsOffByDefault_AndTheChoiceIsKeptForTheNextStart() => HeadlessApp.Run(() =>
    {
        using var vm = Vm(backgroundWork: true);
        // Off by default on a fresh preferences file.
        Assert.True(vm.DisableCursorCapture);
        vm.DisableCursorCapture = false;

        // Saved as soon as the property is set.
        Assert.False(UserPreferences.GetDisableCursorCapture());
        using var next = Vm(backgroundWork: true);
        Assert.False(next.DisableCursorCapture);
    });

    [Fact]
    public async Task Profile_EnablesWithTheTypedName_SavesBioAndAvatar_PublishesUnderOneAccount_AndGoesPrivate()
    {
        var token = (await _auth.FirstLoginAsync(SteamId)).SessionToken!;
        var otherToken = (await _auth.FirstLoginAsync(OtherId)).SessionToken!;
        var profile = await _auth.GetProfileAsync(token);
        Assert.Equal(("Alice", false), (profile.DisplayName, profile.Consented));

        // The confirmation must match the display name. "alice" passing shows that case is
        // ignored.
        Assert.Equal("confirmation_mismatch", (await _auth.SetProfileConsentAsync(token, "Bob", profile.CurrentConsentVersion)).Error);
        Assert.True((await _auth.SetProfileConsentAsync(token, "alice", profile.CurrentConsentVersion)).Success);
        profile = await _auth.GetProfileAsync(token);
        Assert.True(profile.Consented && profile.Publishes);
        Assert.True((await _auth.SetBioAsync(token, "Rifle main.")).Success);
        Assert.True((await _auth.UploadAvatarAsync(token, [1, 2, 3], "me.png")).Success);
        // The avatar is stored as raw bytes under avatars/<SteamId> in the data dir.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(_dir, "avatars", SteamId)));

        // The owner's other account cannot publish while this one's profile is public.
        var other = await _auth.GetProfileAsync(otherToken);
        Assert.True(other.CanMakeMain && other.BlockedByOtherProfile);
        Assert.False((await _auth.SetProfileMainAsync(otherToken)).Success);
        Assert.True((await _auth.RevokeProfileAsync(token)).Success);
        Assert.False((await _auth.GetProfileAsync(token)).Consented);
        // Once the first profile is revoked, the other account may become the publishing one.
        Assert.True((await _auth.SetProfileMainAsync(otherToken)).Success);
        Assert.True((await _auth.GetProfileAsync(otherToken)).Publishes);
    }

    [Fact]
    public Task DismissCommands_HideTheirBanners_AndTheSnapTapDismissalHoldsUntilTheStateRises() => HeadlessApp.Run(() =>
    {
        using var vm = Vm(backgroundWork: true);
        Assert.True(vm.IsSnapTapAdvisoryVisible);
        vm.DismissSnapTapAdvisoryCommand.Execute(null);
        Assert.False(vm.IsSnapTapAdvisoryVisible);
        // The dismissal persists to the next start while the advisory state stays as it was.
        using (var next = Vm(backgroundWork: true)) Assert.False(next.IsSnapTapAdvisoryVisible);
        UserPreferences.SetSnapTapAdvisoryState(nameof(SnapTapAdvisoryState.Capable));
        using (var risen = Vm(backgroundWork: true)) Assert.True(risen.IsSnapTapAdvisoryVisible);

        // Setting a generated password alone is enough to show the banner.
        vm.GeneratedPasswordDisplay = "generated";
        Assert.True(vm.IsPasswordBannerVisible);
        vm.DismissPasswordCommand.Execute(null);
        Assert.False(vm.IsPasswordBannerVisible);

        // No loss notice was loaded, so dismissing acknowledges nothing.
        vm.IsBundleLossVisible = true;
        vm.DismissBundleLossCommand.Execute(null);
        Assert.False(vm.IsBundleLossVisible);
        Assert.Null(UserPreferences.GetAcknowledgedBundleLossUtc());
    });

    [Fact]
    public Task Close_WhileBundleWorkIsPending_WaitsForIt_ThenCloses() => HeadlessApp.Run(async () =>
    {
        var vm = Vm();
        var window = Open(vm);
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        // The returned handle holds the bundle work. Disposing it releases the claim and lets the
        // close go ahead.
        var upload = vm.ClaimBundleWork();

        window.Close();
        // A second Close while waiting must not close the window either.
        window.Close();

        Assert.True(window.IsVisible);
        Assert.True(vm.IsClosing);
        Assert.StartsWith("Finishing upload", vm.StatusText);
        upload.Dispose();
        // Closed must fire only after the claim is released. 20 s bounds the wait.
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(20));
    });
}
