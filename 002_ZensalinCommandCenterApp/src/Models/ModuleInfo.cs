using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zensalin.CommandCenter.App.Models
{
    /// <summary>
    /// A mutable model shared by the list and detail views. The values they show raise
    /// PropertyChanged, so both views follow every change.
    /// </summary>
    public sealed class ModuleInfo : INotifyPropertyChanged
    {
        public ModuleId Id { get; init; }
        public string DisplayName { get; init; } = "";

        // Installationspfad
        public string InstallPath { get; set; } = "—";

        // Installationsstatus-Flag
        public bool IsInstalled { get; set; }

        // Version lokal/Datei
        public string LocalVersion { get; set { field = value; OnChanged(); } } = "—";

        // Version aus Index (Anzeige als „Version (remote): x“)
        public string? RemoteVersion { get; set { field = value; OnChanged(); } } = "—";

        // Detailzeile
        public string StatusText { get; set { field = value; OnChanged(); } } = "Not installed";

        // Mini-Zeile in der linken Spalte
        public string? MiniStatus { get; set { field = value; OnChanged(); } } = "Not installed";

        public event PropertyChangedEventHandler? PropertyChanged;
        void OnChanged([CallerMemberName] string? name = null) 
            => PropertyChanged?.Invoke(this, new(name));

        public string? IconPath { get; set; }
        public string? HeaderImagePath { get; set { field = value; OnChanged(); OnChanged(nameof(HeaderOrIconPath)); } }

        public string? StatusBadgeText { get; set; }
        public string StatusBadgeBackground { get; set; } = "#E5E7EB"; // Fallback-Grau
        public string SourceHost { get; set { field = value; OnChanged(); } } = "updates.example";

        public string Sha256 { get; set; } = "";                   // aus manifest
        public string AssetUrl { get; set; } = "";                 // aus manifest
        public string Channel { get; set; } = "stable";            // aus manifest
        public string ReleaseNotes { get; set { field = value; OnChanged(); } } = "";	           // aus manifest
        public long   SizeBytes { get; set; }                      // aus manifest

        // Empfohlener Pfad (UI)
        public string? RecommendedPath { get; set; }
        public string? RecommendedText { get; set; }

        // Anzeige: bevorzugt RecommendedPath, sonst RecommendedText
        public string RecommendedDisplay =>
            string.IsNullOrWhiteSpace(RecommendedPath) ? (RecommendedText ?? "") : RecommendedPath!;

        // Für Templates: HeaderImagePath hat Vorrang, sonst IconPath
        public string HeaderOrIconPath =>
            string.IsNullOrWhiteSpace(HeaderImagePath) ? (IconPath ?? "") : HeaderImagePath!;
    }
}
