using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Views;

/// <summary>
/// Prompts an account that is logging in with a temporary password to pick its own.
/// </summary>
public partial class SetPasswordWindow : Window
{
    private readonly AuthenticationService? _auth;
    private readonly string _sessionToken = "";
    private readonly string _currentPassword = "";
    private readonly Action<string>? _onSuccess;
    private bool _busy;

    /// <summary>
    /// Parameterless constructor leaves the service and callback null and both strings empty; only
    /// the four-argument constructor sets them.
    /// </summary>
    public SetPasswordWindow() { InitializeComponent(); }

    public SetPasswordWindow(AuthenticationService auth, string sessionToken,
                             string currentPassword, Action<string> onSuccess)
    {
        _auth = auth;
        _sessionToken = sessionToken;
        _currentPassword = currentPassword;
        _onSuccess = onSuccess;
        InitializeComponent();
    }

    private void OnToggleShow(object? sender, RoutedEventArgs e)
    {
        // The null character makes the text show plainly, while the bullet masks it; both boxes
        // always share one setting.
        var ch = ShowBox.IsChecked == true ? '\0' : '•';
        NewBox.PasswordChar = ch;
        ConfirmBox.PasswordChar = ch;
    }

    private async void OnSetClick(object? sender, RoutedEventArgs e)
    {
        // Guards against a second click starting another request while one is still awaited.
        if (_busy) return;

        var password = NewBox.Text ?? "";
        var confirm = ConfirmBox.Text ?? "";

        // Length is checked before the match, so "abc" typed twice reports the length message.
        if (password.Length < 4)
        {
            ShowStatus("Password must be at least 4 characters.");
            return;
        }
        if (password != confirm)
        {
            ShowStatus("The two passwords don't match.");
            return;
        }

        try
        {
            SetBusy(true);
            // The temporary password from login is sent along with the session token and the new
            // password.
            var r = await _auth!.SetPasswordAsync(_sessionToken, _currentPassword, password);
            SetBusy(false);

            if (!r.Success)
            {
                // Message is shown if present; only when it is null does the fallback use Error,
                // e.g. "Couldn't set your password: " plus that text.
                ShowStatus(r.Message ?? "Couldn't set your password: " + r.Error);
                return;
            }

            // The caller receives the new password before the window closes.
            _onSuccess?.Invoke(password);
            Close();
        }
        catch (Exception ex)
        {
            SetBusy(false);
            ShowStatus("Something went wrong: " + ex.Message);
        }
    }

    /// <summary>
    /// Skipping closes without invoking the success callback.
    /// </summary>
    private void OnSkipClick(object? sender, RoutedEventArgs e) => Close();

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SetButton.IsEnabled = !busy;
        SkipButton.IsEnabled = !busy;
    }

    private void ShowStatus(string msg)
    {
        StatusText.Text = msg;
        // Every status message, error or not, uses this same colour.
        StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#f4ad5a"));
        StatusText.IsVisible = true;
    }
}
