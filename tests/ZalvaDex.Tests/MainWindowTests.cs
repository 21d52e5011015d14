using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using ZalvaDex.Core.Config;
using ZalvaDex.Desktop;
using ZalvaDex.Desktop.ViewModels;
using ZalvaDex.Desktop.Views;

namespace ZalvaDex.Tests;

public class MainWindowTests
{
    private sealed class HeadlessApp
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    [Fact]
    public async Task MainWindow_OpensWithItsViewModel_AndEveryButtonReachesItsCommand()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
        await session.Dispatch(() =>
        {
            var settings = new AppSettings { ApiBaseUrl = "http://127.0.0.1:1" };
            var window = new MainWindow { DataContext = new MainWindowViewModel(settings, backgroundWork: false) };
            window.Show();

            var buttons = window.GetLogicalDescendants().OfType<Button>().Where(b => b is not ToggleButton).ToList();
            Assert.Contains(buttons, b => Equals(b.Content, "Login"));
            // Every button but the two that open a window by click handler is bound to a command.
            Assert.Equal(2, buttons.Count(b => b.Command is null));
            Assert.True(window.GetLogicalDescendants().OfType<TextBox>().Count() >= 2);
            window.Close();
        }, CancellationToken.None);
    }
}
