namespace Zensalin.CommandCenter.App.Models;

public class ModuleInfo
{
    public ModuleId Id { get; set; }
    public string DisplayName { get; set; } = "";
    public string IconPath { get; set; } = "";          // z.B. /Assets/Icons/modules.svg
    public string? HeaderImagePath { get; set; }        // z.B. /Assets/Icons/cockpit.png

    public string LocalVersion { get; set; } = "—";
    public string RemoteVersion { get; set; } = "—";
    public bool   IsInstalled   { get; set; }

    public string StatusText { get; set; } = "Not installed";
    public string MiniStatus { get; set; } = "—";

    public string StatusBadgeText { get; set; } = "";           // z.B. "Installed · 1.2.3"
    public string StatusBadgeBackground { get; set; } = "#E5E7EB"; // Fallback-Grau
    public string SourceHost { get; set; } = "updates.example";

    public string InstallPath { get; set; } = "";              // Zielordner
    public string Sha256 { get; set; } = "";                   // aus manifest
    public string AssetUrl { get; set; } = "";                 // aus manifest
    public string Channel { get; set; } = "stable";            // aus manifest
    public string ReleaseNotes { get; set; } = "";	           // aus manifest
    public long   SizeBytes { get; set; }                      // aus manifest

    // Empfohlener Pfad (UI)
    public string? RecommendedPath { get; set; }
    public string? RecommendedText { get; set; }    // Fallback

    // Anzeige: bevorzugt RecommendedPath, sonst RecommendedText
    public string RecommendedDisplay =>
        string.IsNullOrWhiteSpace(RecommendedPath) ? (RecommendedText ?? "") : RecommendedPath!;

    // Für Templates: HeaderImagePath hat Vorrang, sonst IconPath
    public string HeaderOrIconPath =>
        string.IsNullOrWhiteSpace(HeaderImagePath) ? IconPath : HeaderImagePath!;
}
