/*
 * Contract for fetching the update index and module manifests over HTTP, using the connection
 * settings from AppConfig.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Zensalin.CommandCenter.App.Models;

namespace Zensalin.CommandCenter.App.Services;

public interface IUpdateSource
{
    HttpClient CreateHttpClient(AppConfig cfg);
    Task<IndexRoot?>   GetIndexAsync(AppConfig cfg);
    Task<ModuleManifest?> GetManifestAsync(string url, AppConfig cfg);
}
