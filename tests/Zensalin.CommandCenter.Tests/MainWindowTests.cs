/*
 * Opens the real MainWindow headless over a ShellViewModel and checks it through the visual tree.
 * It checks the module list order, the first selection and the detail texts once remote data has
 * arrived. It also checks the status and title, and that a new list selection moves
 * ModuleDetail.Selected.
 */
using System.Linq;
using System.Threading.Tasks;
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
    public async Task MainWindow_ListsSixModules_AndShowsTheFirst_WithItsRemoteVersion()
    {
        using var server = new UpdateServer();
        server.AddModule("fmgs-mod", "2.4.1", new() { ["readme.txt"] = "r" });
        using var shell = new ShellViewModel();
        var window = new MainWindow { DataContext = shell };
        window.Show();

        var list = window.GetVisualDescendants().OfType<ListBox>().Single();
        Assert.Equal(new[] { "Jeehell FMGS Mod", "Flightmodel (MSFS)", "SimConnect Bridge", "WXR Writer", "NAVDATA", "Door Overlay" },
            list.Items.Cast<App.Models.ModuleInfo>().Select(m => m.DisplayName));
        Assert.Equal(0, list.SelectedIndex);
        var detail = window.GetVisualDescendants().OfType<ModuleDetailView>().Single();
        string?[] Shown() => detail.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray();
        Assert.Contains("Jeehell FMGS Mod", Shown());
        // Remote data arrives asynchronously, so this polls up to 100 times every 50 ms, about 5
        // s, until the server address shows.
        for (var i = 0; i < 100 && !Shown().Contains("127.0.0.1"); i++) await Task.Delay(50);
        Assert.Contains("2.4.1", Shown());
        Assert.Contains("127.0.0.1", Shown());
        Assert.Equal("Ready", shell.StatusText);
        Assert.StartsWith("Zensalin-Simulation Command Center v", window.Title);

        // Index 4 is NAVDATA in the order asserted above.
        list.SelectedIndex = 4;
        Assert.Equal("NAVDATA", shell.ModuleDetail.Selected!.DisplayName);
        window.Close();
    }
}
