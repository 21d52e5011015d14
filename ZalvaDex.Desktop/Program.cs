using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop;

internal sealed class Program
{
    // Global mutex so only one wrapper instance runs at a time.
    private static System.Threading.Mutex? s_singleInstance;

    // Guards the one-shot crash handler against concurrent unhandled-exception bursts.
    private static int s_fatalCrashHandled;

    // P/Invoke for the last-resort crash dialog. User32.MessageBoxW works even
    // if Avalonia itself never initialized.
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    private const uint MB_OK            = 0x00000000;
    private const uint MB_ICONERROR     = 0x00000010;
    private const uint MB_SETFOREGROUND = 0x00010000;
    private const uint MB_TOPMOST       = 0x00040000;

    // After File.Replace swaps the binaries, the relaunched process is
    // marked with this argument; if a later launch finds the pending-swap
    // marker without it, the backup is restored and a failure entry is
    // written to the update log.
    private const string PostSwapArg = "--ellerel-post-swap";

    [STAThread]
    public static void Main(string[] args)
    {
        // Install the top-level crash handler before any other code runs.
        // The handler logs every fatal exception to the same swap-failures.log
        // used by the updater and shows a modal Win32 dialog.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject can be a non-Exception object. The as-cast then yields null, which
            // HandleFatalCrash replaces with a placeholder.
            HandleFatalCrash(e.ExceptionObject as Exception);
        };

        if (OperatingSystem.IsWindows())
        {
            // Global\ scope makes the name shared across sessions, so a second user session also
            // gets createdNew false and exits.
            s_singleInstance = new System.Threading.Mutex(true,
                @"Global\ZalvaDex.SingleInstance", out bool createdNew);
            if (!createdNew)
                return;
        }

        try { RollBackFailedSwapIfNeeded(args); }
        catch (Exception ex) { LogSwapFailure(ex); }

        // Strip the post-swap flag once it has been checked, so it is never passed to Avalonia or
        // forwarded when ApplyPendingUpdate relaunches with its own copy.
        args = args.Where(a => a != PostSwapArg).ToArray();

        try { ApplyPendingUpdate(args); }
        catch (Exception ex) { LogSwapFailure(ex); }

        if (OperatingSystem.IsWindows())
        {
            try { ZalvaDex.Desktop.Services.PendingUploadStore.RecoverCrashedSessions(); }
            catch { }

            try { ZalvaDex.Desktop.Services.SessionManager.PlanExpiredZips(); }
            catch { }
        }

        // Not wrapped in try, unlike the Windows-only recovery steps above. An exception here
        // reaches the UnhandledException handler.
        ZalvaDex.Desktop.Services.SessionManager.SweepOrphanTempDirs();

        // Load cheat and driver signatures from the install directory.
        try
        {
            CheatSignatureDatabase.LoadSignatures(System.IO.Path.Combine(AppContext.BaseDirectory, "cheat_signatures.txt"));
            CheatSignatureDatabase.LoadDriverSignatures(System.IO.Path.Combine(AppContext.BaseDirectory, "driver_signatures.txt"));
        }
        catch { /* File missing; continue without signatures */ }

        // Wrap the Avalonia runtime in try/catch so init-time crashes get
        // logged + a clear error dialog instead of vanishing.
        try
        {
            // StartWithClassicDesktopLifetime blocks until the desktop lifetime ends.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            HandleFatalCrash(ex);
        }
    }

    // The running .exe is still loaded in this very process, so File.Replace
    // on it from inside the updater would fail. Instead the verified build is
    // dropped as a `.new` SIBLING. On startup we swap: current -> .bak,
    // .new -> current, then relaunch and exit. The superseded .bak is kept as
    // a rollback copy.
    private static void ApplyPendingUpdate(string[] args)
    {
        var current = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(current)) return;
        var next = current + ".new";
        if (!File.Exists(next)) return;
        // Re-verify the staged binary's Authenticode signature right before
        // promoting it.
        if (AuthenticodeVerifier.Verify(next) == AuthenticodeStatus.Invalid)
        {
            try { File.Delete(next); } catch { }
            LogSwapFailure(new InvalidOperationException(
                "Staged update failed Authenticode re-verification at swap; discarded, keeping current binary."));
            return;
        }
        var backup = current + ".bak." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        // The 17-digit UTC timestamp keeps each backup unique, and it is the only suffix that
        // IsOwnBackupPath and the retention sweep accept. The final true ignores metadata merge
        // errors.
        File.Replace(next, current, backup, true);

        // Mark the swap as pending-commit so the relaunched process can
        // detect a failed-to-start build and roll back.
        // The marker is a plain file containing the backup path; the
        // commit point (called from a later phase) removes it.
        try
        {
            // Written after File.Replace, so the marker only ever names a backup that exists. If
            // this write fails, the new binary runs with no rollback safety net.
            File.WriteAllText(SwapPendingMarkerPath(current), backup);
        }
        catch { /* marker failures fall through; rollback just won't fire */ }

        // Retention sweep: delete .bak.<ts> copies whose UTC stamp is older
        // than 30 days (a backup keeps the old binary's write time). Runs after
        // the marker is written and never throws into the swap.
        try
        {
            var dir = Path.GetDirectoryName(current);
            var bakPrefix = Path.GetFileName(current) + ".bak.";
            if (!string.IsNullOrEmpty(dir))
            {
                var cutoff = DateTime.UtcNow.AddDays(-30);
                foreach (var f in Directory.EnumerateFiles(dir, bakPrefix + "*"))
                {
                    // Sweep ONLY true yyyyMMddHHmmssfff siblings.
                    var ts = Path.GetFileName(f)[bakPrefix.Length..];
                    // Skips names like ".bak.old" or hand-made copies, so the sweep deletes only
                    // files that this method produced.
                    if (ts.Length != 17 || !ts.All(char.IsAsciiDigit)) continue;
                    try
                    {
                        if (DateTime.ParseExact(ts, "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal) < cutoff)
                            File.Delete(f);
                    }
                    catch { /* locked / racing relaunch — skip, never break startup */ }
                }
            }
        }
        catch { /* retention is best-effort */ }

        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = current,
            WorkingDirectory = Path.GetDirectoryName(current) ?? string.Empty,
            UseShellExecute = false,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Appended last so the relaunched process skips rollback while the marker is still
        // present.
        psi.ArgumentList.Add(PostSwapArg);

        // Release the single-instance mutex before Process.Start +
        // Environment.Exit so the relaunched process can claim it.
        ReleaseSingleInstanceForRelaunch();

        System.Diagnostics.Process.Start(psi);
        Environment.Exit(0);
    }

    // Release the single-instance mutex BEFORE any process-replacing
    // Environment.Exit(0), so the next process does not see the mutex
    // owned and exit silently. Idempotent: the second call is a no-op
    // because s_singleInstance is set to null after the first release.
    internal static void ReleaseSingleInstanceForRelaunch()
    {
        try
        {
            // ReleaseMutex throws when the calling thread does not own the mutex. The catch covers
            // that, and finally still clears the field so the call can be repeated.
            s_singleInstance?.ReleaseMutex();
            s_singleInstance?.Dispose();
        }
        catch { /* best-effort release; exit anyway */ }
        finally
        {
            s_singleInstance = null;
        }
    }

    // Relaunch helper: reads the current executable path via
    // Environment.ProcessPath, releases the singleton mutex, starts the new
    // process and exits this one.
    internal static void RelaunchSelf()
    {
        var currentExe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(currentExe)) return;

        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = currentExe,
            WorkingDirectory = Path.GetDirectoryName(currentExe) ?? string.Empty,
            UseShellExecute = false,
        };
        ReleaseSingleInstanceForRelaunch();
        System.Diagnostics.Process.Start(psi);
        Environment.Exit(0);
    }

    // Marker filename relative to the current executable.
    // The marker stores the backup path that was just installed by
    // ApplyPendingUpdate; a clean startup clears it via CommitPendingSwap
    // and a failure (process exits before commit) gets the backup
    // restored on the next launch by RollBackFailedSwapIfNeeded.
    private static string SwapPendingMarkerPath(string currentExe) => currentExe + ".swap-pending";

    // A backup path may only be used for rollback if it is a bare
    // sibling of the current exe with the exact ".bak.<17 digits>" suffix that
    // ApplyPendingUpdate writes. The marker file is plain text a local actor
    // can rewrite, so any other destination must never be restored.
    private static bool IsOwnBackupPath(string current, string backup)
    {
        if (string.IsNullOrEmpty(backup)) return false;
        var dir = Path.GetDirectoryName(current);
        if (dir == null || !string.Equals(Path.GetDirectoryName(backup), dir, StringComparison.OrdinalIgnoreCase))
            return false;
        var prefix = Path.GetFileName(current) + ".bak.";
        var name = Path.GetFileName(backup);
        // Ordinal here but OrdinalIgnoreCase for the directory, so the file name must match case
        // exactly.
        if (!name.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var ts = name[prefix.Length..];
        // 17 digits is the length of the "yyyyMMddHHmmssfff" stamp, for example 20240101120000000.
        return ts.Length == 17 && ts.All(char.IsAsciiDigit);
    }

    // Authenticode trust check for rollback gating. Reports failure only
    // when the verifier returns Invalid.
    private static bool AuthenticodeVerifierFailed(string path)
        => AuthenticodeVerifier.Verify(path) == AuthenticodeStatus.Invalid;

    // On launch, if a marker file exists alongside the current exe AND the
    // process was not relaunched via the swap path (no --ellerel-post-swap),
    // restore the backup named in the marker.
    //
    // Normal flow:
    //   ApplyPendingUpdate -> File.WriteAllText(marker) -> Process.Start(--ellerel-post-swap) -> Environment.Exit
    // The new process sees the marker, but with --ellerel-post-swap, so rollback is skipped. CommitPendingSwap
    // removes the marker once the new code has run. If the new code crashes before that, the next launch
    // (without --ellerel-post-swap) rolls back.
    private static void RollBackFailedSwapIfNeeded(string[] args)
    {
        var current = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(current)) return;
        var marker = SwapPendingMarkerPath(current);
        if (!File.Exists(marker)) return;

        // Just relaunched after the swap: leave the marker in place; the
        // runtime will commit once it reaches the post-init point.
        if (args.Contains(PostSwapArg))
            return;

        // A backup that is not our own sibling, missing, or failing
        // verification is not restored; only the marker is removed.
        var backup = File.ReadAllText(marker).Trim();
        // The backup path comes from a plain-text file, so it is only restored if it is an exact
        // timestamped sibling, exists, and its signature has not been rejected. Otherwise the
        // marker is dropped so the same check does not run on every launch.
        if (!IsOwnBackupPath(current, backup) || !File.Exists(backup) || AuthenticodeVerifierFailed(backup))
        {
            try { File.Delete(marker); } catch { }
            // The check is repeated because the combined condition above does not say which clause
            // failed. Only a signature rejection is logged.
            if (File.Exists(backup) && AuthenticodeVerifierFailed(backup))
                LogSwapFailure(new InvalidOperationException(
                    "Rollback backup failed Authenticode re-verification; not restored."));
            return;
        }

        // Replace the current binary with the backup. The current (broken) binary moves to ".failed.<timestamp>".
        var failedCopy = current + ".failed." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        // The broken binary is moved aside rather than overwritten, because the running module may
        // still be mapped. It is then deleted on a best-effort basis.
        File.Replace(backup, current, failedCopy, true);

        // The failed copy is then deleted.
        try { File.Delete(failedCopy); } catch { /* best-effort: file may already be gone */ }

        // Clean up the marker so neither this process nor the relaunched one treats the rollback as a pending swap.
        try { File.Delete(marker); } catch { }

        LogSwapFailure(new InvalidOperationException(
            "Update binary failed to start cleanly; rolled back to the previous version."));

        // Relaunch with the rolled-back binary. The singleton mutex is
        // acquired in Main() before this runs, so release it before
        // relaunching.
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = current,
            WorkingDirectory = Path.GetDirectoryName(current) ?? string.Empty,
            UseShellExecute = false,
        };
        // The original arguments never contain the post-swap flag on this path, so the relaunched
        // process treats itself as a normal start.
        foreach (var a in args) psi.ArgumentList.Add(a);
        ReleaseSingleInstanceForRelaunch();
        System.Diagnostics.Process.Start(psi);
        Environment.Exit(0);
    }

    // Called once the new build has demonstrated itself. Removing the
    // marker tells the next launch that the move to the new build is
    // confirmed, so it won't roll back later. Idempotent.
    public static void CommitPendingSwap()
    {
        try
        {
            var currentExe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(currentExe)) return;
            var marker = SwapPendingMarkerPath(currentExe);
            if (File.Exists(marker)) File.Delete(marker);
        }
        catch { /* marker missing or locked; not critical */ }
    }

    // Persistent file log of every swap-attempt failure, stored alongside
    // the executable. Each line is `<utc-ts>\t<exception-type>\t<message>`.
    public static string SwapFailureLogPath()
    {
        var currentExe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        if (!string.IsNullOrEmpty(currentExe))
            return currentExe + ".swap-failures.log";
        return string.Empty;
    }

    private static void LogSwapFailure(Exception ex)
    {
        try
        {
            var path = SwapFailureLogPath();
            if (string.IsNullOrEmpty(path)) return;
            // Tab-separated fields: the message is not stripped of newlines, so a multi-line
            // message spans several log lines.
            var line = $"{DateTime.UtcNow:O}\t{ex.GetType().Name}\t{ex.Message}\n";
            File.AppendAllText(path, line);
        }
        catch { /* disk full / locked / permissions — never break startup */ }

        // Also write to the update event log.
        try
        {
            // Every failure is recorded with the DownloadFailed outcome, whatever the exception
            // type, including rollback notices.
            Core.Services.UpdateEventLog.Append(
                Core.Models.UpdateOutcome.DownloadFailed,
                Core.Services.AuthenticationService.ClientVersion,
                targetVersion: null,
                detail: ex.GetType().Name + ": " + ex.Message);
        }
        catch { /* nothing we can do if both log paths break */ }
    }

    // Top-level crash handler. Wired into AppDomain.UnhandledException
    // at the top of Main() and also invoked from the try/catch around
    // StartWithClassicDesktopLifetime.
    //
    // Behaviour:
    //   1. Append a tab-separated line to the same swap-failures.log used by
    //      the updater.
    //   2. Show a Win32 MessageBoxW so the operator sees the crash.
    //   3. Exit with code 1.
    //
    // Only the first call does anything, because the fired flag is
    // Interlocked.Exchange'd before any I/O.
    private static void HandleFatalCrash(Exception? ex)
    {
        // Exchange returns the previous value, so exactly one thread sees 0 and proceeds. Later
        // callers return without logging or exiting.
        if (System.Threading.Interlocked.Exchange(ref s_fatalCrashHandled, 1) != 0)
            return; // already handled on another thread

        if (ex == null)
            ex = new InvalidOperationException("Unhandled non-CLR exception (no details available).");

        try
        {
            var path = SwapFailureLogPath();
            if (!string.IsNullOrEmpty(path))
            {
                // The trace is flattened onto one line so each crash stays a single tab-separated
                // record in the shared log.
                var msg = ex.ToString().Replace("\r", "").Replace("\n", " | ");
                var line = $"{DateTime.UtcNow:O}\tFatalCrash:{ex.GetType().Name}\t{msg}\n";
                File.AppendAllText(path, line);
            }
        }
        catch { /* disk full / locked / permissions; fall through to dialog */ }

        TryShowCrashDialog(ex);

        // Exit rather than rethrow (rethrow would re-enter the UnhandledException handler).
        Environment.Exit(1);
    }

    private static void TryShowCrashDialog(Exception ex)
    {
        // MessageBoxW exists only on Windows.
        if (!OperatingSystem.IsWindows()) return;

        // Skip when launched non-interactive.
        if (!Environment.UserInteractive) return;

        // Allow tests / devs to opt out of the modal dialog.
        if (Environment.GetEnvironmentVariable("KTPAC_NO_CRASH_DIALOG") == "1") return;

        try
        {
            var logPath = SwapFailureLogPath();
            var body = "ELLEREL Anti-Cheat failed to start (" + ex.GetType().Name + ").\n\n" +
                       (string.IsNullOrEmpty(logPath)
                            ? "No crash log could be written."
                            : "Details were written to:\n" + logPath + "\n\nPlease send that file to a ELLEREL admin.");
            // MB_TOPMOST and MB_SETFOREGROUND keep the box visible when no application window
            // exists, for example on an early crash. hWnd zero means no owner window.
            MessageBoxW(IntPtr.Zero, body, "ELLEREL Anti-Cheat", MB_OK | MB_ICONERROR | MB_SETFOREGROUND | MB_TOPMOST);
        }
        catch { /* MessageBoxW can fail during sessions without a working desktop; ignore. */ }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
