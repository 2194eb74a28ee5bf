/*
 * Builds a fixed list of six modules and keeps each one's install state current on the shared
 * ModuleInfo objects. Each refresh reads the saved path from the config service, then looks for a
 * marker JSON file in the module folder to decide whether the module is installed and which
 * version it has. A refresh runs at construction, every ten seconds from a timer, and whenever a
 * ModuleStateChangedMessage arrives. The timer and the messenger go through RefreshAllSafe, so
 * RefreshAll itself runs on the UI thread. Dispose stops the timer and the messenger registration.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Zensalin.CommandCenter.App.Services;
using Zensalin.CommandCenter.App.Models;
using Avalonia.Threading;

namespace Zensalin.CommandCenter.App.ViewModels
{
    /// <summary>
    /// Any code that sends this message through the default messenger makes this list refresh every
    /// module; the module id it carries is not read here.
    /// </summary>
    public sealed record ModuleStateChangedMessage(ModuleId ModuleId);

    public partial class ModuleListViewModel : ObservableObject, IDisposable
    {
        private readonly IConfigService _cfg;
        /// <summary>
        /// Timer callbacks run on a thread-pool thread, which is why they go through
        /// RefreshAllSafe.
        /// </summary>
        private Timer? _timer;
  


        public ObservableCollection<ModuleInfo> Modules { get; } = new();

        [ObservableProperty] private ModuleInfo? selectedModule;

        // DI-Variante (kann von Shell genutzt werden; Param-less-Ctor existiert schon)
        public ModuleListViewModel(IConfigService cfg)
        {
            // Modules must exist before the first refresh, and SelectFirst comes last so that it
            // selects an already refreshed item. If this runs off the UI thread, the refresh is
            // only posted and may run after the selection.
            _cfg = cfg;
            BuildModules();
            RefreshAllSafe();
            SelectFirst();

            // The first tick comes ten seconds after construction, then one every ten seconds
            // until Dispose.
            _timer = new Timer(_ => RefreshAllSafe(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));

            // Both handler arguments are ignored: any such message triggers a full refresh.
            WeakReferenceMessenger.Default.Register<ModuleStateChangedMessage>(this, (_, __) => RefreshAllSafe());
        }

        // Bestehender Param-less-Ctor — delegiert an DI-Ctor
        public ModuleListViewModel()
            : this(new ConfigService()) { }

        public void Dispose()
        {
            _timer?.Dispose();
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }

        private void BuildModules()
        {
            // Clearing first means a repeated call replaces the six entries instead of adding
            // duplicates.
            Modules.Clear();

            // Jeehell 
            Modules.Add(new ModuleInfo
            {
                Id = ModuleId.FmgsMod,
                DisplayName = "Jeehell FMGS Mod",
                IconPath = "Assets/icons/fmgs.png",
                StatusBadgeText = "Ready",
                RecommendedText = "FMGS Main Installation Folder -- FMGSA320---"
                
            });

            // Flightmodel
            Modules.Add(new ModuleInfo
            {
                Id = ModuleId.Flightmodel,
                DisplayName = "Flightmodel (MSFS)",
                IconPath = "Assets/icons/flightmodel.png",
                HeaderImagePath = "Assets/headers/flightmodel_header.png",
                StatusBadgeText = "Ready",
                RecommendedText ="MSFS Community Folder"
            });

            // SimConnect
            Modules.Add(new ModuleInfo
            {
                Id = ModuleId.Simconnect,
                DisplayName = "SimConnect Bridge",
                IconPath = "Assets/icons/simconnect.png",
                StatusBadgeText = "Ready",
                RecommendedText = "Chosse you FMGS Server Folder"
            });

            // WXR Writer
            Modules.Add(new ModuleInfo
            {
                Id = ModuleId.Wxr,
                DisplayName = "WXR Writer",
                IconPath = "Assets/icons/wxr.png",
                StatusBadgeText = "Ready"
            });

            // NAVDATA
            Modules.Add(new ModuleInfo
            {
                Id = ModuleId.Navdata,
                DisplayName = "NAVDATA",
                IconPath = "Assets/icons/mcdu.png",
                StatusBadgeText = "Ready",
                RecommendedText ="Choose your NAVDATA folder"

            });

            // Door Overlay
            Modules.Add(new ModuleInfo
            {
                Id = ModuleId.DoorOverlay,
                DisplayName = "Door Overlay",
                IconPath = "Assets/icons/dooroverlay.png",
                StatusBadgeText = "Ready",
                RecommendedText = "Place it wherever you want"

              
            });

           

        }

            
            

        public void SelectFirst()
        {
            // With an empty list, SelectedModule keeps its current value, null at first.
            if (Modules.Count > 0)
                SelectedModule = Modules[0];
        }

       
        public void RefreshAll()
        {
            foreach (var m in Modules)
            {
                // A blank saved path leaves the previous InstallPath in place, which is "—" until
                // a path has been saved.
                var savedPath = _cfg.GetModulePath(m.Id);
                if (!string.IsNullOrWhiteSpace(savedPath))
                    m.InstallPath = savedPath;

                var (installed, localVer) = TryReadInstalledVersion(m);
                m.IsInstalled = installed;
                // TryReadInstalledVersion returns "—" rather than a blank string, so this check
                // always passes. A module that loses its marker or version is reset to "—" here.
                if (!string.IsNullOrWhiteSpace(localVer))
                    m.LocalVersion = localVer;

                UpdateStatusTexts(m);
            }
            // Tells listeners of SelectedModule that the selected item was refreshed.
            OnPropertyChanged(nameof(SelectedModule));
        }

    
        /// <summary>
        /// Repeats the RefreshAll steps for the selected module only. It runs on the caller's
        /// thread without the catch-all of RefreshAllSafe, so exceptions from the config calls
        /// reach the caller.
        /// </summary>
        public void RefreshSelected()
        {
            if (SelectedModule is null) return;

            var m = SelectedModule;

            var savedPath = _cfg.GetModulePath(m.Id);
            if (!string.IsNullOrWhiteSpace(savedPath))
                m.InstallPath = savedPath;

            var (installed, localVer) = TryReadInstalledVersion(m);
            m.IsInstalled = installed;
            if (!string.IsNullOrWhiteSpace(localVer))
                m.LocalVersion = localVer;

            UpdateStatusTexts(m);
            // The selected reference itself is unchanged, so this explicit notification is what
            // makes listeners re-read it.
            OnPropertyChanged(nameof(SelectedModule));
        }



      
        /// <summary>
        /// installed means the marker file exists. The version is "—" when the marker file is
        /// unreadable, unparsable or has no version. Any other exception counts as not installed.
        /// </summary>
        private (bool installed, string version) TryReadInstalledVersion(ModuleInfo m)
        {
            // The outer catch also covers exceptions from GetAppRoot and ResolvePath, which then
            // count as not installed.
            try
            {
                string dir;

                // WICHTIG: WXR Writer liegt unter <root>/tools/wxr-writer
                if (m.Id == ModuleId.Wxr)
                {
                    // The WXR Writer location is fixed under the app root, so its saved
                    // InstallPath is never used for this check.
                    dir = Path.Combine(_cfg.GetAppRoot(), "tools", "wxr-writer");
                }
                else
                {
                    // Nutze den konfigurierten/abgespeicherten Pfad
                    dir = _cfg.ResolvePath(m.InstallPath);
                }

                // A path that cannot be resolved is treated as an empty folder rather than raising
                // an error.
                if (!IsLikelyPathValid(dir))
                    return (false, "—");

                if (!Directory.Exists(dir))
                    return (false, "—");

                var jsonPath = Path.Combine(dir, ".hcc-module.json");
                // Without a marker file nothing is installed there, as in the detail view.
                if (!File.Exists(jsonPath))
                    return (false, "—");

                string json;
                // The marker file exists, so a read failure still reports the module as installed,
                // just without a version.
                try { json = File.ReadAllText(jsonPath); } catch { return (true, "—"); }

                try
                {
                    var node = JsonNode.Parse(json);
                    // For {"version":"1.2.0"} this returns (true, "1.2.0"). A numeric value such
                    // as {"version":3} makes GetValue<string> throw, and the catch below gives
                    // (true, "—").
                    var ver = node?["version"]?.GetValue<string>();
                    return (true, string.IsNullOrWhiteSpace(ver) ? "—" : ver!);
                }
                catch
                {
                    return (true, "—");
                }
            }
            catch
            {
                return (false, "—");
            }
        }




        private static void UpdateStatusTexts(ModuleInfo m)
        {
            if (m.IsInstalled)
            {
                // With LocalVersion "1.2.0" the detail line becomes "Installed (v1.2.0)" and the
                // mini line becomes "Installed v1.2.0". With "—" both lines show just "Installed".
                m.StatusText = m.LocalVersion != "—" ? $"Installed (v{m.LocalVersion})" : "Installed";
                m.MiniStatus = m.LocalVersion != "—" ? $"Installed v{m.LocalVersion}" : "Installed";
            }
            else
            {
                m.StatusText = "Not installed";
                m.MiniStatus = "Not installed";
            }
        }



  
        private void RefreshAllSafe()
        {
            // On the UI thread, which is the case during construction, it refreshes at once. Calls
            // from the timer or the messenger on other threads are queued instead.
            if (Dispatcher.UIThread.CheckAccess())
            {
                // Exceptions are swallowed so that neither the timer callback nor the messenger
                // handler can crash the app. A failed refresh simply leaves the old values.
                try { RefreshAll(); } catch { }
            }
            else
            {
                // Post queues the work without waiting, so the timer thread returns right away.
                Dispatcher.UIThread.Post(() =>
                {
                    try { RefreshAll(); } catch { }
                });
            }
        }

        private static bool IsLikelyPathValid(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                // Invalid characters, or a GetFullPath failure on a malformed path, give false
                // instead of an exception.
                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
                _ = Path.GetFullPath(path);
                return true;
            }
            catch { return false; }
        }




        /// <summary>
        /// The toolkit generates OpenSettingsCommand from this method.
        /// </summary>
        [RelayCommand]
        private void OpenSettings()
        {
            // If the user settings file does not exist yet, it is first written from the loaded
            // settings, so there is always a file to open.
            var path = _cfg.UserSettingsPath;
            // Noch keine User-Datei: aus den aktuellen Einstellungen anlegen
            if (!File.Exists(path))
                _cfg.Save(_cfg.Load());

            // Shell execution opens the file with its default handler. Process.Start can return
            // null in that mode, hence the null-conditional Dispose.
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            })?.Dispose();
        }
    }
}
