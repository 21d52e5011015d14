/*
 * Starts the Avalonia application: Initialize loads the App's XAML, then
 * OnFrameworkInitializationCompleted calls CertInstaller.Install and, under a classic desktop
 * lifetime, opens the main window bound to a new MainWindowViewModel.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Templates;
using ZalvaDex.Desktop.ViewModels;
using ZalvaDex.Desktop.Views;
using ZalvaDex.Desktop.Services;

namespace ZalvaDex.Desktop;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        CertInstaller.Install();

        // Other lifetime kinds get no main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new Views.MainWindow
            {
                DataContext = new ViewModels.MainWindowViewModel(),
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
