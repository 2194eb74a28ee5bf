using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;
using Zensalin.CommandCenter.App.ViewModels;
using Zensalin.CommandCenter.App.Views;

namespace Zensalin.CommandCenter.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void MainWindow_ListsSixModules_AndShowsTheFirst()
    {
        using var server = new UpdateServer();
        var shell = new ShellViewModel();
        var window = new MainWindow { DataContext = shell };
        window.Show();

        var list = window.GetVisualDescendants().OfType<ListBox>().Single();
        Assert.Equal(new[] { "Jeehell FMGS Mod", "Flightmodel (MSFS)", "SimConnect Bridge", "WXR Writer", "NAVDATA", "Door Overlay" },
            list.Items.Cast<App.Models.ModuleInfo>().Select(m => m.DisplayName));
        Assert.Equal(0, list.SelectedIndex);
        var detail = window.GetVisualDescendants().OfType<ModuleDetailView>().Single();
        Assert.Contains("Jeehell FMGS Mod", detail.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        Assert.Equal("Ready", shell.StatusText);
        Assert.StartsWith("Zensalin-Simulation Command Center v", window.Title);

        list.SelectedIndex = 4;
        Assert.Equal("NAVDATA", shell.ModuleDetail.Selected!.DisplayName);
        window.Close();
    }
}
