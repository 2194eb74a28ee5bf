/*
 * Opens Door Overlay's release notes twice. Without an index the status reports the load error;
 * after the door module is published, its notes fill the selected module.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Xunit;
using Zensalin.CommandCenter.App.Models;
using Zensalin.CommandCenter.App.ViewModels;

namespace Zensalin.CommandCenter.Tests;

public class ReleaseNotesTests
{
    [AvaloniaFact]
    public async Task ReleaseNotes_FillTheCard_OrSayWhyNot()
    {
        using var server = new UpdateServer();
        using var shell = new ShellViewModel();
        shell.ModuleList.SelectedModule = shell.ModuleList.Modules.Single(m => m.Id == ModuleId.DoorOverlay);

        await shell.ModuleDetail.OpenReleaseNotesCommand.ExecuteAsync(null);
        Assert.Equal("Error: Update index could not be loaded (check updateSource).", shell.StatusText);

        // The notes travel in the manifest's releaseNotes field.
        server.AddModule("door", "1.1.0", new() { ["readme.txt"] = "r" }, notes: "- Cargo doors shown");
        await shell.ModuleDetail.OpenReleaseNotesCommand.ExecuteAsync(null);
        Assert.Equal("- Cargo doors shown", shell.ModuleDetail.Selected!.ReleaseNotes);
    }
}
