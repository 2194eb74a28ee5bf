/*
 * Talks to the update host over HTTP. FetchManifestAsync loads and parses the manifest, and
 * GetCurrentVersion reads the entry assembly's version. DownloadAsync streams the installer into a
 * fixed temp folder while reporting percent done.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Zensalin.CommandCenter.App.Updates;

public class AppUpdateService : IAppUpdateService
{
    private readonly string _manifestUrl;
    public AppUpdateService(string manifestUrl) { _manifestUrl = manifestUrl; }

    public async Task<AppUpdateManifest?> FetchManifestAsync(CancellationToken ct = default)
    {
        // Any failure yields null, which AppUpdateManager treats as no update. Failures include a
        // network error, a non-success status thrown by GetStringAsync, or malformed JSON.
        try
        {
            using var http = new HttpClient();
            var json = await http.GetStringAsync(_manifestUrl, ct);
            // Case-insensitive, so camelCase keys such as latestVersion fill LatestVersion.
            return JsonSerializer.Deserialize<AppUpdateManifest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch { return null; }
    }

    public Version GetCurrentVersion()
        => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);

    public async Task<string> DownloadAsync(string url, IProgress<double>? progress, CancellationToken ct = default)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ZensalinCommandCenter", "app-update");
        Directory.CreateDirectory(dir);
        var fileName = Path.GetFileName(new Uri(url).LocalPath);
        var target = Path.Combine(dir, string.IsNullOrWhiteSpace(fileName) ? "CommandCenterSetup.exe" : fileName);

        using var http = new HttpClient();
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        var total = resp.Content.Headers.ContentLength ?? 0;
        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(target))
        {
            var buffer = new byte[81920];
            long readTotal = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                readTotal += read;
                // Percent is reported only when Content-Length is known. With 300000 bytes, the
                // first full 81920-byte read reports 27.3.
                if (total > 0) progress?.Report(readTotal * 100.0 / total);
            }
        }
        // 100 is reported at the end even when no length was sent.
        progress?.Report(100);
        return target;
    }
}
