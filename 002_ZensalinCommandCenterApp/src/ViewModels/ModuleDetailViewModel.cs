/*
 * Runs the detail pane for one selected module. Selecting a module loads its saved install path,
 * sets the header image and path hint, and reads the local install marker. It then fetches the
 * remote index in the background to show the available version. Comparing the local and remote
 * versions sets the primary button text. The install command reloads the index and manifest at
 * click time, runs the installer with progress mirrored to the shell, and for WXR can create a
 * desktop shortcut. A timer re-reads local state every 10 seconds on the UI thread until Dispose
 * stops it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia.Threading;
using Zensalin.CommandCenter.App.Models;
using Zensalin.CommandCenter.App.Services;
using Zensalin.CommandCenter.App.Utils;

namespace Zensalin.CommandCenter.App.ViewModels;

public partial class ModuleDetailViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Loads AppConfig, saves and resolves per-module install paths, and gives the app root under
    /// which the fixed WXR folder lives.
    /// </summary>
    private readonly IConfigService _cfg;
    /// <summary>
    /// Supplies the update index (module key → channel → entry) and the manifests its entries point
    /// to.
    /// </summary>
    private readonly IUpdateSource _upd;
    private readonly IInstaller _inst;
    /// <summary>
    /// Receives status text, busy flag and progress so they show outside this pane.
    /// </summary>
    private readonly ShellViewModel _shell;

    /// <summary>
    /// Replaced on each install run after the previous one is disposed; Dispose cancels the current
    /// one.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Fires on a thread-pool thread, so its callback only posts work to the UI dispatcher.
    /// </summary>
    private Timer? _timer;

    /// <summary>
    /// Setting this runs OnSelectedChanged, which rebinds the whole pane through BindTo.
    /// </summary>
    [ObservableProperty]
    private ModuleInfo? selected;

    /// <summary>
    /// Raw path as shown and edited; RefreshLocalState and OpenFolder pass it through ResolvePath
    /// before touching the disk.
    /// </summary>
    [ObservableProperty]
    private string installPath = "";

    [ObservableProperty]
    private bool isInstalled;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private double progress;

    /// <summary>
    /// False only for WXR, whose install folder is fixed under the app root.
    /// </summary>
    [ObservableProperty]
    private bool isPathEditable = true;

    [ObservableProperty]
    private string installPathHint = "";

    /// <summary>
    /// One of Install, Install update or Reinstall, chosen by RefreshLocalState.
    /// </summary>
    [ObservableProperty]
    private string primaryActionText = "Install";

    /// <summary>
    /// These computed properties get no automatic change notification, so BindTo and
    /// RefreshLocalState raise it by hand.
    /// </summary>
    public bool CanPrimaryAction => Selected is not null;

    public bool IsWxr => Selected?.Id == ModuleId.Wxr;


    // ---------------- WXR Launcher Optionen (nur für WXR sichtbar) ----------------
    [ObservableProperty]
    private bool shortcutCreate = true;

    [ObservableProperty]
    private string shortcutName = "WXR Writer";

    [ObservableProperty]
    private string shortcutArgs = "";

    [ObservableProperty]
    private bool shortcutAllUsers = false;

    [ObservableProperty]
    private bool shortcutRunAsAdmin = false;
    /// <summary>
    /// The first timer tick comes 10 seconds after construction, then every 10 seconds.
    /// </summary>
    public ModuleDetailViewModel(IConfigService cfg, IUpdateSource upd, IInstaller inst, ShellViewModel shell)
    {
        _cfg = cfg;
        _upd = upd;
        _inst = inst;
        _shell = shell;

        // Light auto-refresh every 10s based on local files
        _timer = new Timer(_ =>
        {
            // Posting moves the refresh onto the UI thread, so bound properties never change from
            // the timer thread.
            Dispatcher.UIThread.Post(RefreshLocalStateSafe);
        }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    partial void OnSelectedChanged(ModuleInfo? value)
    {
        BindTo(value);
    }

    /// <summary>
    /// Public so a caller can rebind without changing Selected; a null module leaves the current
    /// pane state as it is.
    /// </summary>
    public void BindTo(ModuleInfo? info)
    {
        if (info is null) return;

        // Persisted path (if user previously selected one)
        var saved = _cfg.GetModulePath(info.Id);
        // A path saved in config wins over the module's own path and is copied onto the module, so
        // the installer works on the same folder.
        if (!string.IsNullOrWhiteSpace(saved))
        {
            InstallPath = saved;
            info.InstallPath = saved;
        }
        else
        {
            InstallPath = info.InstallPath;
        }

        // Per-module header image (Flight Model has a specific hero image)
        ApplyDefaultHeaderImage();


        // WXR is installed into a fixed location (Command Center tools folder)
        IsPathEditable = info.Id != ModuleId.Wxr;
        // Path hint is module specific: DoorOverlay and WXR get explanatory text, every other
        // module an empty hint.
        if (info.Id == ModuleId.DoorOverlay)
            InstallPathHint = "Installation folder of DoorOverlay.exe (on the ECAM display PC)";
        else
            InstallPathHint = info.Id == ModuleId.Wxr
            ? "Installed to Command Center /tools/wxr-writer"
            : "";

        // Local state is shown at once; the remote fetch is fire-and-forget, handles its own
        // errors, and refreshes again when a version arrives.
        RefreshLocalState();
        OnPropertyChanged(nameof(CanPrimaryAction));
        OnPropertyChanged(nameof(IsWxr));
        _ = RefreshRemoteInfoAsync();
    }

    /// <summary>
    /// Reads Selected rather than BindTo's argument; when BindTo runs from OnSelectedChanged they
    /// are the same object.
    /// </summary>
    private void ApplyDefaultHeaderImage()
    {
        if (Selected is null) return;

        // Only override when the selected module doesn't provide one.
        if (!string.IsNullOrWhiteSpace(Selected.HeaderImagePath)) return;

        // Only Flightmodel receives a default image; every other module keeps an empty header
        // path.
        switch (Selected.Id)
        {
            case ModuleId.Flightmodel:
                Selected.HeaderImagePath =
                    "avares://Zensalin.CommandCenter.App/Assets/headers/flightmodel_header.png";
                break;

            case ModuleId.FmgsMod:
                break;

            case ModuleId.Simconnect:
                break;

            case ModuleId.Wxr:
                break;

            default:
                break;
        }

        // Ensure UI picks up the change for the currently displayed module
        OnPropertyChanged(nameof(Selected));
    }

    /// <summary>
    /// Best effort: a missing index, unknown key, missing channel or any exception just returns and
    /// keeps the previous remote info.
    /// </summary>
    private async Task RefreshRemoteInfoAsync()
    {
        if (Selected is null) return;

        try
        {
            var cfg = _cfg.Load();
            // The fallback index address is set on the loaded config object handed to
            // GetIndexAsync.
            if (string.IsNullOrWhiteSpace(cfg.updateSource))
                cfg.updateSource = "https://updates.example/updates/index.json";

            var index = await _upd.GetIndexAsync(cfg);
            if (index is null) return;

            // These keys must match the switch in LoadSelectedManifestAsync. An unknown module here yields an
            // empty key and leaves remote info unchanged, while PrimaryAction throws for the same
            // case.
            var key = Selected.Id switch
            {
                ModuleId.FmgsMod => "fmgs-mod",
                ModuleId.Flightmodel => "msfs-flightmodel",
                ModuleId.Simconnect => "simconnect-shim",
                ModuleId.Wxr => "wxr-radar",
                ModuleId.Navdata => "navdata",
                ModuleId.DoorOverlay => "door",
                _ => ""
            };
            if (string.IsNullOrEmpty(key)) return;

            // Two-level lookup: first the module key, then the channel name from config.
            if (!index.TryGetValue(key, out var ch)) return;
            if (!ch.TryGetValue(cfg.channel, out var entry)) return;

            // A missing version becomes the placeholder dash, which RefreshLocalState treats as
            // having no remote version.
            Selected.RemoteVersion = entry.version ?? "—";
            // A manifest value that is not an absolute URI makes the Uri constructor throw, so the
            // host shows the placeholder.
            try { Selected.SourceHost = new Uri(entry.manifest).Host; } catch { Selected.SourceHost = "—"; }

            // Re-run so the button text is compared against the newly fetched remote version.
            RefreshLocalState();
        }
        catch { }
    }

    private void RefreshLocalState()
    {
        if (Selected is null) return;

        try
        {
            // WXR is always checked in the app's tools/wxr-writer folder, and other modules in
            // their resolved install path.
            var path = Selected.Id == ModuleId.Wxr
                ? Path.Combine(_cfg.GetAppRoot(), "tools", "wxr-writer")
                : _cfg.ResolvePath(InstallPath);

            bool installed = false;
            string local = "—";
            // An invalid or missing folder leaves installed false and the local version as the
            // placeholder.
            if (IsLikelyPathValid(path) && Directory.Exists(path))
            {
                // A module counts as installed only when this marker file exists in its folder,
                // whatever else the folder contains.
                var marker = Path.Combine(path, ".hcc-module.json");
                if (File.Exists(marker))
                {
                    installed = true;
                    try
                    {
                        // Takes the marker's top-level "version" string; a parse error, missing
                        // key or non-string value all end as the placeholder.
                        local = JsonNode.Parse(File.ReadAllText(marker))?["version"]?.GetValue<string>() ?? "—";
                        if (string.IsNullOrWhiteSpace(local)) local = "—";
                    }
                    catch
                    {
                        local = "—";
                    }
                }
            }

            Selected.IsInstalled = installed;
            Selected.LocalVersion = local;

            // Keep the legacy/toggle property in sync for safety
            IsInstalled = installed;

            // With local "1.2.0" and remote "1.3.0" the text becomes Install update; with equal
            // versions (case ignored) or either side unknown it becomes Reinstall.
            var hasLocal = !string.IsNullOrWhiteSpace(local) && local != "—";
            var hasRemote = !string.IsNullOrWhiteSpace(Selected.RemoteVersion) && Selected.RemoteVersion != "—";

            if (installed)
            {
                PrimaryActionText =
                    (hasLocal && hasRemote && !string.Equals(Selected.RemoteVersion, local, StringComparison.OrdinalIgnoreCase))
                    ? "Install update"
                    : "Reinstall";
            }
            else
            {
                PrimaryActionText = "Install";
            }

            OnPropertyChanged(nameof(CanPrimaryAction));
            OnPropertyChanged(nameof(IsWxr));
            // Raised for Selected itself, because module fields were changed in place and bindings
            // reading through Selected must re-evaluate.
            OnPropertyChanged(nameof(Selected));
        }
        catch { }
    }

    /// <summary>
    /// Extra guard for the timer's posted callback, so no exception escapes into the dispatcher.
    /// </summary>
    private void RefreshLocalStateSafe()
    {
        try { RefreshLocalState(); } catch { }
    }

    [RelayCommand]
    private async Task PrimaryAction()
    {
        if (Selected is null) return;

        // Non-WXR modules need an existing folder chosen by the user; WXR skips this because its
        // folder is fixed.
        if (!IsWxr)
        {
            if (string.IsNullOrWhiteSpace(InstallPath))
            {
                _shell.StatusText = "Please select an installation folder first.";
                return;
            }

            if (!Directory.Exists(InstallPath))
            {
                _shell.StatusText = "The selected installation folder does not exist.";
                return;
            }

            // Save chosen path for this module
            _cfg.SetModulePath(Selected.Id, InstallPath);
            Selected.InstallPath = InstallPath;
        }

        try
        {
            // Pull the freshest index and manifest at click time
            var cfg = _cfg.Load();
            if (string.IsNullOrWhiteSpace(cfg.updateSource))
                cfg.updateSource = "https://updates.example/updates/index.json";

            // Throws if the index, module key, channel entry or manifest is missing; the catch
            // turns the message into status text and finally clears the busy flags.
            var manifest = await LoadSelectedManifestAsync(cfg);

            Selected.RemoteVersion = manifest.version;
            Selected.AssetUrl = manifest.assetUrl;
            Selected.SizeBytes = manifest.size;
            Selected.Sha256 = manifest.sha256;
            Selected.ReleaseNotes = manifest.releaseNotes;

            // Busy state starts only after the manifest has loaded, so a lookup failure never
            // shows progress.
            IsBusy = true;
            Progress = 0;
            _shell.IsBusy = true;
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            // Progress<T> posts reports to the context it was created on, so on a UI-thread call
            // these setters run on the UI thread.
            var progress = new Progress<double>(p =>
            {
                Progress = p;
                _shell.Progress = p;
            });

            await _inst.InstallOrUpdateAsync(Selected, manifest, cfg, progress, _cts.Token);

            // ---------------- WXR: Desktop-Verknüpfung ----------------
            if (IsWxr && ShortcutCreate)
            {
                var wxrDir = Path.Combine(_cfg.GetAppRoot(), "tools", "wxr-writer");
                var exe = Path.Combine(wxrDir, "WxrWriter.exe");

                // All-users places the shortcut on the common desktop, otherwise on the current
                // user's desktop.
                var folder = ShortcutAllUsers ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory;
                // A blank name falls back to "WXR Writer", giving "WXR Writer.lnk".
                var name = string.IsNullOrWhiteSpace(ShortcutName) ? "WXR Writer" : ShortcutName;
                var shortcutPath = Path.Combine(Environment.GetFolderPath(folder), name + ".lnk");

                string? icon = null;
                var ico = Path.Combine(wxrDir, "assets", "wxr.ico");
                // An icon is passed only if the installed package contains it, otherwise null.
                if (File.Exists(ico)) icon = ico;

                ShortcutUtil.CreateWindowsShortcut(shortcutPath, exe, ShortcutArgs ?? "", wxrDir, icon, ShortcutRunAsAdmin);
            }

            // Set from the manifest first; RefreshLocalState then re-reads the marker and replaces
            // LocalVersion with what was actually written.
            Selected.LocalVersion = manifest.version;
            Selected.IsInstalled = true;
            RefreshLocalState();
            // Tells other listeners which module changed so they can refresh their own view of it.
            WeakReferenceMessenger.Default.Send(new ModuleStateChangedMessage(Selected.Id));
            _shell.StatusText = $"{Selected.DisplayName} installed successfully.";
        }
        catch (Exception ex)
        {
            _shell.StatusText = "Error: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the shell never stays busy after an error.
            IsBusy = false;
            _shell.IsBusy = false;
            _shell.Progress = 0;
        }
    }

    [RelayCommand]
    private void Remove()
    {
        if (Selected is null) return;

        try
        {
            var cfg = _cfg.Load();
            _inst.Remove(Selected, cfg);
            RefreshLocalState();
            WeakReferenceMessenger.Default.Send(new ModuleStateChangedMessage(Selected.Id));
            _shell.StatusText = $"{Selected.DisplayName} removed.";
        }
        catch (Exception ex)
        {
            _shell.StatusText = $"Error: {ex.Message}";
        }
    }

    [RelayCommand]
    private void VerifyChecksum()
    {
        // SHA is already verified during install; this button just shows status for the selected module.
        _shell.StatusText = "Checksum verification is part of install flow (SHA-256).";
    }

    [RelayCommand]
    private async Task OpenReleaseNotes()
    {
        if (Selected is null) return;

        try
        {
            var manifest = await LoadSelectedManifestAsync(_cfg.Load());
            Selected.ReleaseNotes = manifest.releaseNotes;
        }
        catch (Exception ex)
        {
            _shell.StatusText = "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// index → the configured channel's entry → manifest of the selected module. Throws with a
    /// message for the status bar when any step fails.
    /// </summary>
    private async Task<ModuleManifest> LoadSelectedManifestAsync(AppConfig cfg)
    {
        // Shared by PrimaryAction and OpenReleaseNotes; every failure is an
        // InvalidOperationException whose message is meant for the status bar.
        var index = await _upd.GetIndexAsync(cfg)
                   ?? throw new InvalidOperationException("Update index could not be loaded (check updateSource).");

        // Selected! relies on each caller having checked Selected for null before calling.
        var key = Selected!.Id switch
        {
            ModuleId.FmgsMod => "fmgs-mod",
            ModuleId.Flightmodel => "msfs-flightmodel",
            ModuleId.Simconnect => "simconnect-shim",
            ModuleId.Wxr => "wxr-radar",
            ModuleId.Navdata => "navdata",
            ModuleId.DoorOverlay => "door",
            _ => throw new InvalidOperationException("Unknown module key")
        };

        // Either a missing module key or a missing channel entry aborts. The message names
        // both and reaches the status bar through the caller's catch.
        if (!index.TryGetValue(key, out var ch) || !ch.TryGetValue(cfg.channel, out var entry))
            throw new InvalidOperationException($"No '{cfg.channel}' entry found for '{key}' in index.json.");

        // Loads the manifest from the address stored in the channel entry.
        return await _upd.GetManifestAsync(entry.manifest, cfg)
                      ?? throw new InvalidOperationException("Manifest could not be loaded.");
    }

    [RelayCommand]
    private void LaunchNow()
    {
        // only WXR has a start action
        if (!IsWxr) return;

        var exe = Path.Combine(_cfg.GetAppRoot(), "tools", "wxr-writer", "WxrWriter.exe");
        if (File.Exists(exe))
            Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe)! })?.Dispose();
    }

    [RelayCommand]
    private async Task BrowsePath()
    {
        if (Selected is null) return;

        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var topLevel = lifetime?.MainWindow;

        if (topLevel?.StorageProvider is null)
        {
            _shell.StatusText = "Unable to access StorageProvider.";
            return;
        }

        var storageProvider = topLevel.StorageProvider;
        var options = new FolderPickerOpenOptions
        {
            Title = $"Select installation folder for {Selected.DisplayName}",
            AllowMultiple = false
        };

        var folders = await storageProvider.OpenFolderPickerAsync(options);
        // A cancelled picker returns no folder and leaves everything unchanged.
        var folder = folders?.FirstOrDefault();
        if (folder is null) return;

        // Returns null for locations that are not on the local file system, which leads to the
        // else branch.
        var local = folder.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(local))
        {
            // The choice goes to the property, the module and the config before refreshing, so all
            // three agree.
            InstallPath = local;
            Selected.InstallPath = local;
            _cfg.SetModulePath(Selected.Id, local);
            _shell.StatusText = $"Path saved for {Selected.DisplayName}.";

            RefreshLocalState();
        }
        else
        {
            _shell.StatusText = "Selected location is not a local folder.";
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (Selected is null) return;

        // Folder choice matches RefreshLocalState: WXR uses the fixed tools folder and others the
        // resolved install path.
        var p = IsWxr
            ? Path.Combine(_cfg.GetAppRoot(), "tools", "wxr-writer")
            : _cfg.ResolvePath(InstallPath);

        if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
        {
            // UseShellExecute with a folder path opens it in the system file browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = p,
                UseShellExecute = true
            })?.Dispose();
        }
    }

    /// <summary>
    /// Checks syntax only; callers test whether the folder exists. A path that GetFullPath rejects
    /// by throwing counts as invalid.
    /// </summary>
    private static bool IsLikelyPathValid(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            _ = Path.GetFullPath(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Cancels any running install token and stops the timer; refreshes already posted to the
    /// dispatcher may still run.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _timer?.Dispose();
    }
}
