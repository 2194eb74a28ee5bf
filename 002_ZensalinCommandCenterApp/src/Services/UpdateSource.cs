/*
 * Fetches the update index and module manifests as JSON over HTTP. Each call builds its own
 * HttpClient and adds a Basic Authorization header when basic auth is enabled and the username is
 * not blank. Any fetch or parse failure returns null instead of throwing.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Zensalin.CommandCenter.App.Models;

namespace Zensalin.CommandCenter.App.Services;

public class UpdateSource : IUpdateSource
{
    public HttpClient CreateHttpClient(AppConfig cfg)
    {
        var http = new HttpClient();
        if (cfg.auth?.useBasicAuth == true && !string.IsNullOrWhiteSpace(cfg.auth.username))
        {
            // The header value is the Base64 form of the UTF-8 text "username:password".
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{cfg.auth.username}:{cfg.auth.password}"));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
        }
        // Callers own the returned client and dispose it, as GetIndexAsync and Installer both do
        // with using.
        return http;
    }

    public async Task<IndexRoot?> GetIndexAsync(AppConfig cfg)
    {
        try
        {
            using var http = CreateHttpClient(cfg);
            // A blank updateSource falls back to the same default address that ConfigService.Load
            // fills in.
            var url = string.IsNullOrWhiteSpace(cfg.updateSource)
                ? "https://updates.example/updates/index.json"
                : cfg.updateSource!;
            var json = await http.GetStringAsync(url);
            return JsonSerializer.Deserialize<IndexRoot>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch { return null; }
    }

    public async Task<ModuleManifest?> GetManifestAsync(string url, AppConfig cfg)
    {
        try
        {
            using var http = CreateHttpClient(cfg);
            var json = await http.GetStringAsync(url);
            return JsonSerializer.Deserialize<ModuleManifest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch { return null; }
    }
}
