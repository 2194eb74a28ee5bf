namespace Zensalin.CommandCenter.App.Updates;

/// <summary>Update-Manifest der App (JSON).</summary>
public class AppUpdateManifest
{
    public string LatestVersion { get; set; } = "";
    public string[]? Notes { get; set; }
    /// <summary>URL des Installers, der heruntergeladen und gestartet wird.</summary>
    public string DownloadUrl { get; set; } = "";
}
