/*
 * Loads the signed-in player's profile state from AuthenticationService using the session token,
 * shows a preview of the JSON that would be published, and offers actions to enable consent, make
 * the profile private, choose the publishing account, upload an avatar and save a bio. The Opened
 * event triggers RefreshAsync, which stores the display name and consent version and sets which
 * areas and buttons are visible. Each action handler returns early while _busy is set, wraps its
 * service call in SetBusy(true)/SetBusy(false), and on success calls RefreshAsync again before
 * showing its own status. That order matters because RefreshAsync ends by hiding the status.
 * SetBusy reads _displayName and _mainBlocked, so both must stay current with the last load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Views
{
    /// <summary>
    /// Per-user public profile consent. Shows exactly what WOULD be published from the player's
    /// most recent session upload, and lets them explicitly type their registered ELLEREL name to enable it.
    /// </summary>
    public partial class ProfileConsentWindow : Window
    {
        /// <summary>
        /// Assigned only by the two-argument constructor, and every load and action goes through
        /// it.
        /// </summary>
        private readonly AuthenticationService _auth;
        private readonly string _sessionToken = "";
        private string _displayName = "";
        /// <summary>
        /// Overwritten on each successful load and sent back unchanged with the consent request; it
        /// stays 1 until a load succeeds.
        /// </summary>
        private int _currentConsentVersion = 1;
        /// <summary>
        /// True while a service call is in flight; every action handler returns immediately when it
        /// is set, so repeated clicks cannot start overlapping calls.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Cached from the last RenderMainAccount so SetBusy can restore MainAccountButton's
        /// enabled state without the ProfileInfo.
        /// </summary>
        private bool _mainBlocked;

        public ProfileConsentWindow()
        {
            InitializeComponent();
        }

        public ProfileConsentWindow(AuthenticationService auth, string sessionToken)
        {
            _auth = auth;
            _sessionToken = sessionToken;
            InitializeComponent();

            // Loading starts only once the window has opened, so the controls exist before
            // RefreshAsync sets their visibility and text.
            Opened += async (_, _) => await RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            SetBusy(true);
            var info = await _auth.GetProfileAsync(_sessionToken);
            SetBusy(false);

            // On failure every action area is hidden, so nothing can be enabled or revoked for a
            // name that the current session has not confirmed.
            if (!info.Success)
            {
                ShowStatus(info.Error == "not_logged_in"
                    ? "You must be logged in to manage your profile."
                    : $"Couldn't load your profile: {info.Error}");
                // Logged out (or the lookup genuinely failed) -- don't offer actions for a cached
                // name we can no longer confirm ownership of.
                EnableButton.IsVisible = false;
                RevokeButton.IsVisible = false;
                ConsentArea.IsVisible = false;
                MainAccountArea.IsVisible = false;
                return;
            }

            _displayName = info.DisplayName;
            _currentConsentVersion = info.CurrentConsentVersion;

            RenderPreview(info.Preview);

            // Consent toggles two exclusive sets: the consented area with Revoke, or the consent
            // area with Enable.
            var consented = info.Consented;
            ConsentedArea.IsVisible = consented;
            ConsentArea.IsVisible = !consented;
            EnableButton.IsVisible = !consented;
            RevokeButton.IsVisible = consented;

            RenderMainAccount(info);

            ConfirmPrompt.Text = string.IsNullOrEmpty(_displayName)
                ? "No registered ELLEREL name is on file, so a profile can't be created yet."
                : $"To confirm, type your registered name exactly:  {_displayName}";
            // With no display name on file the typed confirmation could never match, so Enable
            // stays disabled.
            EnableButton.IsEnabled = !string.IsNullOrEmpty(_displayName);
            // Clears any earlier message; handlers call ShowStatus after this refresh so their
            // result remains visible.
            HideStatus();
        }

        private void RenderMainAccount(ProfileInfo info)
        {
            _mainBlocked = info.BlockedByOtherProfile;
            MainAccountArea.IsVisible = info.CanMakeMain;
            if (info.Consented)
            {
                ConsentedBannerText.Text = info.Publishes
                    ? "✔ Your public profile is ON. It updates from each session upload. Use \"Make Private\" below to remove it."
                    : "Your public profile is enabled, but it isn't set to publish from this account, so nothing is shown for it yet.";
            }

            // When this account cannot become the publishing account the area is already hidden,
            // so its text and button are left untouched.
            if (!info.CanMakeMain)
                return;
            MainAccountText.Text = info.BlockedByOtherProfile
                ? "Another of your accounts has a public profile. Make that one private first, then set this one — or ask an admin to move it."
                : "Your public profile isn't set to publish from this account, so nothing is shown for it. Set it here if this is the one you want people to see.";
            // Applies the same rule SetBusy uses, so the button state agrees whichever method ran
            // last.
            MainAccountButton.IsEnabled = !info.BlockedByOtherProfile && !_busy;
        }

        private async void OnSetMainClick(object? sender, RoutedEventArgs e)
        {
            if (_busy)
                return;
            try
            {
                SetBusy(true);
                var result = await _auth.SetProfileMainAsync(_sessionToken);
                SetBusy(false);

                if (!result.Success)
                {
                    ShowStatus(result.Message ?? $"Couldn't set your publishing account: {result.Error}");
                    return;
                }
                // Refreshes first, because RefreshAsync hides the status; showing the message
                // afterwards keeps it on screen.
                await RefreshAsync();
                ShowStatus(result.Message ?? "This account will publish from your next session upload.", ok: true);
            }
            catch (Exception ex)
            {
                SetBusy(false);
                ShowStatus($"Something went wrong: {ex.Message}");
            }
        }

        private void RenderPreview(JsonElement? preview)
        {
            PreviewPanel.Children.Clear();
            // A missing or non-object preview shows the placeholder text instead of an empty
            // panel.
            if (!preview.HasValue || preview.Value.ValueKind != JsonValueKind.Object)
            {
                PreviewPanel.IsVisible = false;
                NoPreviewText.IsVisible = true;
                return;
            }
            PreviewPanel.IsVisible = true;
            NoPreviewText.IsVisible = false;

            var el = preview.Value;
            // Fields that are missing or of the wrong JSON type yield null, and AddRow silently
            // skips them.
            AddRow("In-game resolution", GetStr(el, "gameResolution"));
            AddRow("Monitor resolution", GetStr(el, "resolution"));
            AddRow("Desktop", GetStr(el, "desktop"));
            AddRow("Display mode", GetStr(el, "displayMode"));
            AddRow("Scaling", GetStr(el, "gameScaling"));
            if (el.TryGetProperty("mouse", out var mouse) && mouse.ValueKind == JsonValueKind.Object)
            {
                AddRow("Mouse", Join(GetStr(mouse, "vendor"), GetStr(mouse, "model")));
                AddRow("DPI", GetNum(mouse, "dpi"));
                // The `is { }` pattern only matches a non-null string, so a pollingHz of 1000
                // becomes "1000 Hz" and an absent value adds no row.
                AddRow("Polling", GetNum(mouse, "pollingHz") is { } hz ? $"{hz} Hz" : null);
                AddRow("Lift-off", GetNum(mouse, "liftOffMm") is { } lift ? $"{lift} mm" : null);
            }
            AddRow("Keyboard", GetStr(el, "keyboard"));
            if (el.TryGetProperty("computed", out var computed) && computed.ValueKind == JsonValueKind.Object)
            {
                AddRow("eDPI", GetNum(computed, "edpi"));
                AddRow("cm/360", GetNum(computed, "cm360"));
            }
            if (el.TryGetProperty("cvars", out var cvars) && cvars.ValueKind == JsonValueKind.Object)
            {
                // Every cvar becomes a row named after its key; string values are shown unquoted,
                // and any other kind appears as its JSON text, for example true becomes "true".
                foreach (var prop in cvars.EnumerateObject())
                    AddRow(prop.Name, prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.ToString());
            }
            // An object preview that yielded no usable rows still falls back to the placeholder.
            if (PreviewPanel.Children.Count == 0)
            {
                PreviewPanel.IsVisible = false;
                NoPreviewText.IsVisible = true;
            }
        }

        private void AddRow(string label, string? value)
        {
            // Null, empty or whitespace values add nothing, which keeps partial previews compact.
            if (string.IsNullOrWhiteSpace(value))
                return;
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock { Text = label, Width = 130, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#7a8090")) });
            row.Children.Add(new TextBlock { Text = value, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#d0d0d0")), TextWrapping = TextWrapping.Wrap });
            PreviewPanel.Children.Add(row);
        }

        private async void OnEnableClick(object? sender, RoutedEventArgs e)
        {
            if (_busy)
                return;
            var typed = (ConfirmBox.Text ?? "").Trim();
            // The comparison trims both sides and ignores case, so "  alice " matches a stored
            // "Alice"; the value sent to the server is the trimmed typed text, not the stored
            // name.
            if (!string.Equals(typed, _displayName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                ShowStatus($"That doesn't match. Type your registered name exactly: {_displayName}");
                return;
            }

            try
            {
                SetBusy(true);
                var result = await _auth.SetProfileConsentAsync(_sessionToken, typed, _currentConsentVersion);
                SetBusy(false);

                if (!result.Success)
                {
                    ShowStatus(result.Message ?? $"Couldn't enable your profile: {result.Error}");
                    return;
                }
                await RefreshAsync();
                ShowStatus(result.Message ?? "Profile enabled. It appears after your next session upload.", ok: true);
            }
            catch (Exception ex)
            {
                SetBusy(false);
                ShowStatus($"Something went wrong: {ex.Message}");
            }
        }

        private async void OnRevokeClick(object? sender, RoutedEventArgs e)
        {
            if (_busy)
                return;
            try
            {
                SetBusy(true);
                var result = await _auth.RevokeProfileAsync(_sessionToken);
                SetBusy(false);

                if (!result.Success)
                {
                    ShowStatus(result.Message ?? $"Couldn't make your profile private: {result.Error}");
                    return;
                }
                await RefreshAsync();
                // The success text here is fixed and ignores result.Message, unlike the other
                // handlers.
                ShowStatus("Your profile is now private and has been deleted.", ok: true);
            }
            catch (Exception ex)
            {
                SetBusy(false);
                ShowStatus($"Something went wrong: {ex.Message}");
            }
        }

        /// <summary>
        /// Own avatar upload. Reads the file from an open-file picker (Avalonia abstracts paths,
        /// so the bytes come from the picked stream).
        /// </summary>
        private async void OnChooseAvatar(object? sender, RoutedEventArgs e)
        {
            if (_busy)
                return;
            // The storage provider hangs off the TopLevel; when the window has no TopLevel the
            // click does nothing.
            var top = TopLevel.GetTopLevel(this);
            if (top is null)
                return;

            IReadOnlyList<IStorageFile> picked;
            try
            {
                picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Choose an avatar image",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("Images") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp", "*.gif" } },
                    },
                });
            }
            catch (Exception ex)
            {
                ShowStatus($"Couldn't open the file picker: {ex.Message}");
                return;
            }
            // Cancelling the picker returns an empty list, which ends the handler without a
            // message.
            if (picked.Count == 0)
                return;

            var file = picked[0];
            byte[] bytes;
            try
            {
                // The whole file is buffered in memory, because the upload call takes a byte array
                // rather than a stream.
                await using var s = await file.OpenReadAsync();
                using var ms = new MemoryStream();
                await s.CopyToAsync(ms);
                bytes = ms.ToArray();
            }
            catch (Exception ex)
            {
                ShowStatus($"Couldn't read that image: {ex.Message}");
                return;
            }
            if (bytes.Length == 0)
            {
                ShowStatus("That file is empty.");
                return;
            }
            // The limit is 8 × 1024 × 1024 = 8,388,608 bytes; a file of exactly that size is
            // accepted and one more byte is rejected.
            if (bytes.Length > 8 * 1024 * 1024)
            {
                ShowStatus("That image is over 8 MB — pick a smaller one.");
                return;
            }

            try
            {
                SetBusy(true);
                var result = await _auth.UploadAvatarAsync(_sessionToken, bytes, file.Name);
                SetBusy(false);
                // A server message takes priority on both success and failure; the local text is
                // used only when Message is null.
                ShowStatus(result.Message ?? (result.Success
                    ? "Avatar updated."
                    : $"Avatar upload failed: {result.Error}"), ok: result.Success);
            }
            catch (Exception ex)
            {
                SetBusy(false);
                ShowStatus($"Something went wrong: {ex.Message}");
            }
        }

        /// <summary>Own bio save — empty text clears it.</summary>
        private async void OnSaveBio(object? sender, RoutedEventArgs e)
        {
            if (_busy)
                return;
            try
            {
                SetBusy(true);
                // Null text is sent as an empty string, which clears the saved bio.
                var result = await _auth.SetBioAsync(_sessionToken, BioBox.Text ?? "");
                SetBusy(false);
                ShowStatus(result.Message ?? (result.Success ? "Bio saved." : $"Bio save failed: {result.Error}"), ok: result.Success);
            }
            catch (Exception ex)
            {
                SetBusy(false);
                ShowStatus($"Something went wrong: {ex.Message}");
            }
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // Enable also requires a display name, matching the rule RefreshAsync applies, so
            // leaving busy never re-enables an unusable button.
            EnableButton.IsEnabled = !busy && !string.IsNullOrEmpty(_displayName);
            RevokeButton.IsEnabled = !busy;
            AvatarButton.IsEnabled = !busy;
            BioButton.IsEnabled = !busy;
            // Uses the cached _mainBlocked so a blocked account stays disabled after any action
            // finishes.
            MainAccountButton.IsEnabled = !busy && !_mainBlocked;
        }

        private void ShowStatus(string msg, bool ok = false)
        {
            StatusText.Text = msg;
            // The ok flag only chooses between the success colour and the warning colour; the
            // message is always made visible.
            StatusText.Foreground = new SolidColorBrush(Color.Parse(ok ? "#8fe0a0" : "#f4ad5a"));
            StatusText.IsVisible = true;
        }

        private void HideStatus() => StatusText.IsVisible = false;

        private static string? GetStr(JsonElement el, string prop)
        {
            if (!el.TryGetProperty(prop, out var p))
                return null;
            // Returns null for any non-string value, so a numeric "resolution" produces no row
            // rather than a number.
            return p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        }

        private static string? GetNum(JsonElement el, string prop)
        {
            if (!el.TryGetProperty(prop, out var p))
                return null;
            // Returns the number's JSON text instead of converting it, so the value is displayed
            // exactly as the server wrote it.
            return p.ValueKind == JsonValueKind.Number ? p.ToString() : null;
        }

        /// <summary>
        /// Skips blank parts, so a vendor with no model yields just the vendor; both blank yields
        /// an empty string, which AddRow then drops.
        /// </summary>
        private static string Join(string? a, string? b) =>
            string.Join(" ", new[] { a, b }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }
}
