using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalvaDex.Desktop.ViewModels;

namespace ZalvaDex.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Upper bound on how long a close waits for bundle work before the window goes anyway.
    /// </summary>
    private static readonly TimeSpan CloseGrace = TimeSpan.FromSeconds(45);

    private bool _closeApproved;

    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Runs on every open, before the window sizes itself.
        Program.CommitPendingSwap();
        // Cap the window to the monitor work area so SizeToContent still grows with
        // content yet never overflows on a small screen. WorkingArea is in physical
        // pixels; RenderScaling converts it to logical units.
        if (Screens?.Primary?.WorkingArea is { } work && RenderScaling > 0)
            MaxHeight = work.Height / RenderScaling - 8;
        // Let the view model ask for the set-password dialog.
        if (DataContext is MainWindowViewModel vm)
            vm.SetPasswordRequested += OnSetPasswordRequested;
    }

    /// <summary>
    /// Opens the set-password dialog for the current login session. No-op when
    /// there is no view model or no session token.
    /// </summary>
    private void OnSetPasswordRequested(string currentPassword)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var token = vm.SessionToken;
        if (string.IsNullOrEmpty(token)) return;
        var win = new SetPasswordWindow(vm.AuthService, token, currentPassword ?? "", vm.ApplyNewPassword);
        win.ShowDialog(this);
    }

    /// <summary>
    /// While bundle work is unfinished, closing waits for it (bounded by
    /// CloseGrace) and then closes the window; otherwise it closes immediately.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_closeApproved && DataContext is MainWindowViewModel vm)
        {
            if (vm.HasUnfinishedBundleWork || vm.IsClosing)
            {
                // Cancels this close so the window stays open while FinishThenCloseAsync drains
                // work, and a second close during the drain too; the dispose below runs only on
                // the later, approved close.
                e.Cancel = true;
                if (!vm.IsClosing) _ = FinishThenCloseAsync(vm);
                return;
            }
        }
        (DataContext as IDisposable)?.Dispose();
        base.OnClosing(e);
    }

    private async Task FinishThenCloseAsync(MainWindowViewModel vm)
    {
        // Bounded, so a hang can't keep the window open forever.
        try { await vm.FinishBundleWorkAsync(CloseGrace); }
        catch { }
        // Set after the wait, so a close pressed during it is cancelled, and before Close() so
        // that close skips the unfinished-work check instead of cancelling itself again.
        _closeApproved = true;
        Close();
    }

    private void OnPrivacyClick(object? sender, RoutedEventArgs e)
    {
        new DisclosureWindow().ShowDialog(this);
    }

    private void OnProfileClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var token = vm.SessionToken;
        if (string.IsNullOrEmpty(token)) return;
        new ProfileConsentWindow(vm.AuthService, token).ShowDialog(this);
    }
}
