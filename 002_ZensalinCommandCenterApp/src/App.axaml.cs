/*
 * Loads the app's XAML. Under a classic desktop lifetime, it creates one ShellViewModel as the
 * main window's DataContext and disposes it when that window closes. Any other lifetime gets
 * neither a window nor a shell.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Zensalin.CommandCenter.App.ViewModels;
using Zensalin.CommandCenter.App.Views;

namespace Zensalin.CommandCenter.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var shell = new ShellViewModel();
            desktop.MainWindow = new MainWindow { DataContext = shell };
            // Nur hier wird die Shell wieder freigegeben
            desktop.MainWindow.Closed += (_, _) => shell.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
