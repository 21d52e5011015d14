using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Views
{
    /// <summary>
    /// Simple read-only disclosure window — what the AC collects, what it doesn't,
    /// who can see what, and how to ask questions.
    /// </summary>
    public partial class DisclosureWindow : Window
    {
        public DisclosureWindow()
        {
            InitializeComponent();
            // VersionChip is generated from x:Name in the XAML, so it exists only after
            // InitializeComponent; setting it earlier would throw.
            VersionChip.Text = "Disclosure · " + AuthenticationService.ClientVersion;
        }

        /// <summary>
        /// Wired by name from the Close button's Click attribute.
        /// </summary>
        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
