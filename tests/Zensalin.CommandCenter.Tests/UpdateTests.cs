/*
 * Checks the app self-update against UpdateServer. A newer release is offered with its notes and
 * downloads with progress, and an equal version is not offered. The shell's update check still
 * reloads the module index when no app manifest exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Xunit;
using Zensalin.CommandCenter.App.Models;
using Zensalin.CommandCenter.App.Updates;
using Zensalin.CommandCenter.App.ViewModels;

namespace Zensalin.CommandCenter.Tests;

public class UpdateTests
{
    private static AppUpdateService Release(UpdateServer server, string version)
    {
        // 300,000 bytes need at least four reads of up to 81,920 bytes, so several progress
        // reports arrive.
        File.WriteAllBytes(Path.Combine(server.Root, "Setup.exe"), new byte[300_000]);
        // The camelCase keys are read through the service's case-insensitive options.
        File.WriteAllText(Path.Combine(server.Root, "app.json"), JsonSerializer.Serialize(new
        {
            latestVersion = version, notes = new[] { "Faster installs" }, downloadUrl = server.Prefix + "Setup.exe"
        }));
        return new AppUpdateService(server.Prefix + "app.json");
    }

    [Fact]
    public async Task NewerRelease_IsOfferedWithNotes_AndDownloadsWithProgress()
    {
        using var server = new UpdateServer();
        var current = new AppUpdateService("").GetCurrentVersion();
        var service = Release(server, $"{current.Major}.{current.Minor + 1}.0");

        var (available, manifest) = await new AppUpdateManager(service).CheckAsync();

        Assert.True(available);
        Assert.Equal(new[] { "Faster installs" }, manifest!.Notes);
        var reports = new List<double>();
        var file = await service.DownloadAsync(manifest.DownloadUrl, new SyncProgress(reports.Add));
        Assert.Equal(300_000, new FileInfo(file).Length);
        Assert.Equal(100, reports.Last());
        Assert.True(reports.Count > 1 && reports.All(p => p is >= 0 and <= 100));
    }

    [Fact]
    public async Task SameVersion_IsNotOffered()
    {
        using var server = new UpdateServer();
        var current = new AppUpdateService("").GetCurrentVersion();
        // "Major.Minor" equals the current version once missing parts count as 0.
        var (available, _) = await new AppUpdateManager(Release(server, $"{current.Major}.{current.Minor}")).CheckAsync();
        Assert.False(available);
    }

    [AvaloniaFact]
    public async Task CheckUpdates_WithoutAManifest_ReloadsTheIndex()
    {
        // No manifest name is passed, so the app manifest URL answers 404.
        using var server = new UpdateServer();
        server.AddModule("navdata", "2612.1", new() { ["cycle.txt"] = "2612" });
        using var shell = new ShellViewModel();

        await shell.CheckUpdatesCommand.ExecuteAsync(null);

        Assert.Equal("Update information loaded", shell.StatusText);
        Assert.Equal("2612.1", shell.ModuleList.Modules.Single(m => m.Id == ModuleId.Navdata).RemoteVersion);
    }

    /// <summary>
    /// Reports synchronously. Progress&lt;T&gt; would post to a captured context, so the list could
    /// still be incomplete when DownloadAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
