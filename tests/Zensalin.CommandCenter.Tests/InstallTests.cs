/*
 * Drives module installs through ShellViewModel the way the UI does: select a module, optionally
 * set its folder, run PrimaryActionCommand, then read StatusText and the detail state. Each test's
 * UpdateServer serves the module zip, manifest and index. It also puts settings, temp folder and
 * Desktop into a fresh home folder. The tests cover a normal install and removal, copying one
 * subfolder, failure messages, and the WXR tool with its desktop shortcut.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Xunit;
using Zensalin.CommandCenter.App.Models;
using Zensalin.CommandCenter.App.Services;
using Zensalin.CommandCenter.App.ViewModels;

namespace Zensalin.CommandCenter.Tests;

public class InstallTests
{
    /// <summary>
    /// Selecting through ModuleList is what moves ModuleDetail to that module; the path is set
    /// afterwards on the selected module. The shell is returned so callers can hold it in using.
    /// </summary>
    private static ShellViewModel Select(ShellViewModel shell, ModuleId id, string? path = null)
    {
        shell.ModuleList.SelectedModule = shell.ModuleList.Modules.Single(m => m.Id == id);
        if (path != null) shell.ModuleDetail.InstallPath = path;
        return shell;
    }

    [AvaloniaFact]
    public async Task Flightmodel_InstallsUnderItsFolder_AndUninstallRemovesWhatItPut()
    {
        using var server = new UpdateServer();
        server.AddModule("msfs-flightmodel", "1.3.0", new() { ["fmgs_a320_neo/layout.json"] = "{}", ["fmgs_a320_neo/SimObjects/fm.cfg"] = "x" });
        var community = Directory.CreateTempSubdirectory("community").FullName;
        // This file is not part of the module; removal must leave it in place.
        File.WriteAllText(Path.Combine(community, "other.txt"), "not ours");
        using var shell = Select(new ShellViewModel(), ModuleId.Flightmodel, community);

        await shell.ModuleDetail.PrimaryActionCommand.ExecuteAsync(null);

        Assert.Equal("Flightmodel (MSFS) installed successfully.", shell.StatusText);
        Assert.True(File.Exists(Path.Combine(community, "fmgs_a320_neo", "SimObjects", "fm.cfg")));
        Assert.True(File.Exists(Path.Combine(community, ".hcc-module.json")));
        Assert.Equal("Installed v1.3.0", shell.ModuleList.SelectedModule!.MiniStatus);
        Assert.Equal("Reinstall", shell.ModuleDetail.PrimaryActionText);
        Assert.Equal(community, new ConfigService().GetModulePath(ModuleId.Flightmodel));

        shell.ModuleDetail.RemoveCommand.Execute(null);

        Assert.Equal("Flightmodel (MSFS) removed.", shell.StatusText);
        // Only other.txt remains. Removal took away the fmgs_a320_neo tree and the
        // .hcc-module.json marker, and nothing else.
        Assert.Equal(new[] { "other.txt" }, Directory.GetFileSystemEntries(community).Select(Path.GetFileName));
        Assert.False(shell.ModuleDetail.IsInstalled);
        Assert.Equal("Not installed", shell.ModuleList.SelectedModule!.MiniStatus);
    }

    [AvaloniaFact]
    public async Task SimconnectShim_CopiesOnlyTheDllFoldersFiles_AndKeepsTheDownloadInTheTempFolder()
    {
        using var server = new UpdateServer();
        // tweak runs after the hash is computed. It only changes the name the manifest gives the
        // download, to one that points one folder up.
        server.AddModule("simconnect-shim", "1.0.2", new() { ["readme.txt"] = "r", ["bin/SimConnect.dll"] = "d", ["bin/SimConnect.xml"] = "x" },
            tweak: m => m.fileName = "../simconnect-shim.zip");
        var target = Directory.CreateTempSubdirectory("fmgs-server").FullName;
        using var shell = Select(new ShellViewModel(), ModuleId.Simconnect, target);

        await shell.ModuleDetail.PrimaryActionCommand.ExecuteAsync(null);

        // readme.txt is absent: only the files under bin/ are copied, flattened into the target.
        Assert.Equal(new[] { ".hcc-module.json", "SimConnect.dll", "SimConnect.xml" },
            Directory.GetFiles(target).Select(Path.GetFileName).Order());
        // The download stays in the temp folder, whatever folder the manifest's file name names.
        Assert.False(File.Exists(Path.Combine(server.Home, "simconnect-shim.zip")));
        Assert.True(File.Exists(Path.Combine(server.Home, "tmp", "simconnect-shim.zip")));
    }

    [AvaloniaFact]
    public async Task FailedInstalls_EndInAStatusMessage_AndInstallNothing()
    {
        // No module is added yet, so index.json is missing and the server answers 404.
        using var server = new UpdateServer();
        var target = Directory.CreateTempSubdirectory("navdata").FullName;
        using var shell = Select(new ShellViewModel(), ModuleId.Navdata, target);

        await shell.ModuleDetail.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal("Error: Update index could not be loaded (check updateSource).", shell.StatusText);

        // Re-adding navdata replaces its zip, manifest and index entry. tweak swaps the hash after
        // it was computed, so verification fails.
        server.AddModule("navdata", "2612.1", new() { ["cycle.txt"] = "2612" }, tweak: m => m.sha256 = new string('0', 64));
        await shell.ModuleDetail.PrimaryActionCommand.ExecuteAsync(null);
        Assert.StartsWith("Error: Checksum mismatch", shell.StatusText);

        // The hash is correct this time, but the entry name climbs out of the target folder.
        server.AddModule("navdata", "2612.1", new() { ["../escape.txt"] = "x" });
        await shell.ModuleDetail.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal("Error: Zip entry path traversal attempt.", shell.StatusText);

        // A missing folder gets its own message without the "Error:" prefix.
        shell.ModuleDetail.InstallPath = Path.Combine(target, "missing");
        await shell.ModuleDetail.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal("The selected installation folder does not exist.", shell.StatusText);

        // After all four failures the target is still empty and the module does not count as
        // installed.
        Assert.Empty(Directory.GetFileSystemEntries(target));
        Assert.Equal("Not installed", shell.ModuleList.SelectedModule!.MiniStatus);
    }

    [AvaloniaFact]
    public async Task Wxr_InstallsIntoTheAppsToolsFolder_AndWritesTheDesktopShortcut()
    {
        using var server = new UpdateServer();
        server.AddModule("wxr-radar", "0.9.5", new() { ["WxrWriter.exe"] = "#!/bin/sh\n" });
        // No path is set for Wxr; it installs to tools/wxr-writer under the app root.
        var wxrDir = Path.Combine(new ConfigService().GetAppRoot(), "tools", "wxr-writer");
        using var shell = Select(new ShellViewModel(), ModuleId.Wxr);
        var detail = shell.ModuleDetail;
        detail.ShortcutName = "Radar";
        detail.ShortcutArgs = "--port 49000";
        detail.ShortcutRunAsAdmin = true;
        try
        {
            await detail.PrimaryActionCommand.ExecuteAsync(null);

            Assert.Equal("WXR Writer installed successfully.", shell.StatusText);
            Assert.True(File.Exists(Path.Combine(wxrDir, "WxrWriter.exe")));
            var lnk = File.ReadAllBytes(Path.Combine(server.Home, "Desktop", "Radar.lnk"));
            // Header checks at fixed offsets: HeaderSize at 0, the class ID at 4 to 19, LinkFlags
            // at 20.
            Assert.Equal(0x4C, BitConverter.ToInt32(lnk, 0));
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(lnk.AsSpan(4, 16)));
            var flags = BitConverter.ToUInt32(lnk, 20);
            // The mask also covers HasIconLocation 0x40, which must be clear. 0x20B2 = 0x2000 +
            // 0x80 + 0x20 + 0x10 + 0x02.
            Assert.Equal(0x20B2u, flags & 0x20F2u); // LinkInfo, WorkingDir, Arguments, Unicode, RunAsUser
            Assert.True(lnk.AsSpan().IndexOf(Encoding.Unicode.GetBytes(Path.Combine(wxrDir, "WxrWriter.exe") + "\0")) > 0);
            Assert.True(lnk.AsSpan().IndexOf(Encoding.Unicode.GetBytes("\u000C--port 49000")) > 0); // counted string

            // Reinstalling with the option off rewrites the shortcut without the RunAsUser bit.
            detail.ShortcutRunAsAdmin = false;
            await detail.PrimaryActionCommand.ExecuteAsync(null);
            lnk = File.ReadAllBytes(Path.Combine(server.Home, "Desktop", "Radar.lnk"));
            Assert.Equal(0u, BitConverter.ToUInt32(lnk, 20) & 0x2000u);
        }
        finally
        {
            // Runs even if an assertion fails. Directory.Delete is non-recursive, so it also
            // throws unless removal emptied the folder.
            detail.RemoveCommand.Execute(null);
            Assert.False(File.Exists(Path.Combine(wxrDir, "WxrWriter.exe")));
            Directory.Delete(wxrDir); // empty by now
        }
    }
}
