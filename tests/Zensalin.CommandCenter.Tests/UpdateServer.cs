/*
 * Test fixture and headless Avalonia entry point. Each instance serves a temp folder over HTTP on
 * a free loopback port. It points LOCALAPPDATA and HOME at a second temp folder and writes a
 * settings file there that aims the app at this server. AddModule publishes releases; until its
 * first call, index.json is missing and requests get 404.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Headless;
using Zensalin.CommandCenter.App.Models;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(Zensalin.CommandCenter.Tests.UpdateServer))]

namespace Zensalin.CommandCenter.Tests;

/// <summary>Serves a temp folder on 127.0.0.1 as the update server, and points a fresh
/// LOCALAPPDATA and HOME of this process at it.</summary>
public sealed class UpdateServer : IDisposable
{
    /// <summary>
    /// Found through the AvaloniaTestApplication attribute; builds the real App on the headless
    /// platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private readonly HttpListener _listener = new();
    /// <summary>
    /// Holds one entry per module key across AddModule calls, so index.json lists every published
    /// module. Re-adding a key replaces its entry.
    /// </summary>
    private readonly Dictionary<string, object> _index = new();
    public string Root { get; } = Directory.CreateTempSubdirectory("cc-srv").FullName;
    public string Home { get; } = Directory.CreateTempSubdirectory("cc-home").FullName;
    public string Prefix { get; }

    public UpdateServer(string? appUpdateManifest = null)
    {
        // Port 0 lets the OS pick a free port. The probe is stopped so HttpListener can bind that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Prefix);
        _listener.Start();
        _ = Task.Run(ServeAsync);

        // These variables are process-wide, so concurrent tests would clash; the assembly
        // attribute runs tests one at a time.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
        var settings = Path.Combine(Home, "ZensalinCommandCenter", "appsettings.user.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        // appUpdateManifest names missing.json unless a name is passed, which gives a 404. Module
        // downloads go to Home/tmp.
        File.WriteAllText(settings, JsonSerializer.Serialize(new AppConfig
        {
            updateSource = Prefix + "index.json",
            appUpdateManifest = Prefix + (appUpdateManifest ?? "missing.json"),
            tempDir = Path.Combine(Home, "tmp")
        }));
    }

    /// <summary>Zips the files as one release of a module, writes its manifest and its index entry.</summary>
    public void AddModule(string key, string version, Dictionary<string, string> files,
        string notes = "", Action<ModuleManifest>? tweak = null)
    {
        var zip = Path.Combine(Root, key + ".zip");
        // ZipArchiveMode.Create fails on an existing file, so a re-added key deletes its old zip
        // first.
        File.Delete(zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (name, text) in files)
                using (var w = new StreamWriter(archive.CreateEntry(name).Open()))
                    w.Write(text);
        var manifest = new ModuleManifest
        {
            moduleId = key, version = version, fileName = key + ".zip", assetUrl = Prefix + key + ".zip",
            size = new FileInfo(zip).Length, sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))),
            releaseNotes = notes
        };
        // tweak runs after size and hash are taken, so tests can break the hash or file name
        // without touching the zip.
        tweak?.Invoke(manifest);
        File.WriteAllText(Path.Combine(Root, key + ".json"), JsonSerializer.Serialize(manifest));
        // The shape is {key: {stable: {version, manifest}}}, matching the default channel
        // "stable".
        _index[key] = new { stable = new { version, manifest = Prefix + key + ".json" } };
        File.WriteAllText(Path.Combine(Root, "index.json"), JsonSerializer.Serialize(_index));
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // The URL path maps to a file under Root: GET /navdata.zip reads Root/navdata.zip.
            var file = Path.Combine(Root, ctx.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(file))
            {
                var bytes = await File.ReadAllBytesAsync(file);
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes);
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
