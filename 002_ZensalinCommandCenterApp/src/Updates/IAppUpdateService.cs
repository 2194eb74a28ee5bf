using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zensalin.CommandCenter.App.Updates;

/// <summary>App-Self-Updater.</summary>
public interface IAppUpdateService
{
    /// <summary>Fetches the update manifest.</summary>
    Task<AppUpdateManifest?> FetchManifestAsync(CancellationToken ct = default);

    /// <summary>Returns the currently running app version.</summary>
    Version GetCurrentVersion();

    /// <summary>Downloads the update asset with progress reporting.
    /// Returns the local path to the downloaded file.</summary>
    Task<string> DownloadAsync(string url, IProgress<double>? progress, CancellationToken ct = default);
}
