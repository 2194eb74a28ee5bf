/*
 * Checks that ConfigService keeps one folder per module in the user settings file and merges
 * legacy ModuleDefaults. Each UpdateServer points LOCALAPPDATA and HOME at a fresh folder, so no
 * settings carry over between tests.
 */
using System.IO;
using Xunit;
using Zensalin.CommandCenter.App.Models;
using Zensalin.CommandCenter.App.Services;

namespace Zensalin.CommandCenter.Tests;

public class ConfigServiceTests
{
    [Fact]
    public void ModulePath_IsSavedPerModule_AndReadBackByANewService()
    {
        using var server = new UpdateServer();
        new ConfigService().SetModulePath(ModuleId.Navdata, "/games/navdata");

        var again = new ConfigService();
        Assert.Equal("/games/navdata", again.GetModulePath(ModuleId.Navdata));
        Assert.Equal("", again.GetModulePath(ModuleId.FmgsMod));
        // The uppercase lookup works because modulePaths ignores case.
        Assert.Equal("/games/navdata", again.Load().modulePaths!["NAVDATA"]);
    }

    [Fact]
    public void LegacyModuleDefaults_MigrateIntoModulePaths_WithoutOverwriting()
    {
        using var server = new UpdateServer();
        var cfg = new ConfigService();
        // Both blocks are saved, so a new service must merge them. fmgs-mod already has a path,
        // Flightmodel has only a legacy one, and Simconnect has neither.
        cfg.Save(new AppConfig
        {
            modulePaths = new() { ["fmgs-mod"] = "/new/fmgs" },
            moduleDefaults = new ModuleDefaults { fmgs_mod = "/old/fmgs", msfs_flightmodel = "/old/community" }
        });

        var again = new ConfigService();
        Assert.Equal("/new/fmgs", again.GetModulePath(ModuleId.FmgsMod));
        Assert.Equal("/old/community", again.GetModulePath(ModuleId.Flightmodel));
        Assert.Equal("", again.GetModulePath(ModuleId.Simconnect));
    }
}
