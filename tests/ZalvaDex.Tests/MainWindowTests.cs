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

/// <summary>The one Avalonia app a process may start, shared by every headless test.</summary>
internal static class HeadlessApp
{
    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Runs the body on the UI thread, which keeps dispatching while the body awaits.</summary>
    public static Task Run(Func<Task> body) => Session.Dispatch<bool>(async () => { await body(); return true; }, CancellationToken.None);

    public static Task Run(Action body) => Session.Dispatch(body, CancellationToken.None);
}

public class MainWindowTests
{
    [Fact]
    public async Task MainWindow_OpensWithItsViewModel_AndEveryButtonReachesItsCommand()
    {
        await HeadlessApp.Run(() =>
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
        });
    }
}
