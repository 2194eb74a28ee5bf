/*
 * Decides whether an app update exists by comparing the fetched manifest's version with the
 * running version. To install, it downloads the installer through IAppUpdateService and launches
 * it.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Zensalin.CommandCenter.App.Updates;

public class AppUpdateManager
{
    private readonly IAppUpdateService _svc;
    public AppUpdateManager(IAppUpdateService svc) { _svc = svc; }

    /// <summary>available nur, wenn die Manifest-Version neuer ist als die laufende (Versionsvergleich, kein Stringvergleich).</summary>
    public async Task<(bool available, AppUpdateManifest? manifest)> CheckAsync()
    {
        var manifest = await _svc.FetchManifestAsync();
        // A missing manifest, or a version that does not parse, means no update. For example, "2"
        // fails because Version.TryParse needs at least two parts.
        if (manifest is null || !Version.TryParse(manifest.LatestVersion, out var latest))
            return (false, manifest);
        return (Normalize(latest) > Normalize(_svc.GetCurrentVersion()), manifest);
    }

    public async Task DownloadAndInstallAsync(AppUpdateManifest manifest, IProgress<double> progress)
    {
        var file = await _svc.DownloadAsync(manifest.DownloadUrl, progress);
        // Installer mit dem System-Handler starten
        Process.Start(new ProcessStartInfo { FileName = file, UseShellExecute = true });
    }

    // "1.2" und "1.2.0.0" gelten als gleich
    private static Version Normalize(Version v)
        => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
