using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zensalin.CommandCenter.App.Models
{
    /// <summary>
    /// A mutable model shared by the list and detail views. Its setters raise no PropertyChanged,
    /// so views refresh only when the owning view model re-raises SelectedModule.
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
        public string LocalVersion { get; set; } = "—";

        // Version aus Index (Anzeige als „Version (remote): x“)
        public string? RemoteVersion { get; set; } = "—";

        // Detailzeile
        public string StatusText { get; set; } = "Not installed";

        // Mini-Zeile in der linken Spalte
        public string? MiniStatus { get; set; } = "Not installed";

        public event PropertyChangedEventHandler? PropertyChanged;
        void OnChanged([CallerMemberName] string? name = null) 
            => PropertyChanged?.Invoke(this, new(name));

        public string? IconPath { get; set; }
        public string? HeaderImagePath { get; set; }

        public string? StatusBadgeText { get; set; }
        public string StatusBadgeBackground { get; set; } = "#E5E7EB"; // Fallback-Grau
        public string SourceHost { get; set; } = "updates.example";

        public string Sha256 { get; set; } = "";                   // aus manifest
        public string AssetUrl { get; set; } = "";                 // aus manifest
        public string Channel { get; set; } = "stable";            // aus manifest
        public string ReleaseNotes { get; set; } = "";	           // aus manifest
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
