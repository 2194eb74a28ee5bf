/*
 * Acts as the root view model: it creates the config, update source and installer services and
 * passes them to the list and detail view models. It keeps the detail view's Selected in step with
 * the list's SelectedModule through PropertyChanged. A remote index is loaded once at startup and
 * then every fifteen seconds, copying each module's version for the configured channel into
 * RemoteVersion and its badge. CheckUpdates asks the app update manager for a newer release,
 * confirms with the user, then installs it and exits the process; otherwise it reloads the index
 * with the busy indicator. Dispose cancels the refresh loop and disposes both child view models.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensalin.CommandCenter.App.Models;
using Zensalin.CommandCenter.App.Services;
using Zensalin.CommandCenter.App.Updates;
using Zensalin.CommandCenter.App.Views;


namespace Zensalin.CommandCenter.App.ViewModels;

public partial class ShellViewModel : ObservableObject, IDisposable
{
    // globaler Busy-Status + Fortschritt
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// The finally block in CheckUpdates resets Progress to 0 after every run.
    /// </summary>
    [ObservableProperty] private double progress; // 0..100

    private readonly IConfigService _cfg;
    private readonly IUpdateSource _upd;
    private readonly IInstaller _inst;
    private readonly AppUpdateManager _appUpd;
    /// <summary>
    /// The token source and the PeriodicTimer together drive RunAutoRefreshLoopAsync; Dispose
    /// cancels the first and disposes both.
    /// </summary>
    private CancellationTokenSource? _refreshCts;
    private PeriodicTimer? _timer;

    public ModuleListViewModel ModuleList { get; }
    public ModuleDetailViewModel ModuleDetail { get; }

    [ObservableProperty] private string statusText = "Ready";

    public ObservableCollection<string> Languages { get; } = new() { "English", "Deutsch" };
    [ObservableProperty] private string selectedLanguage = "English";
    [ObservableProperty]
    private string appTitle = "Zensalin-Simulation Command Center";
    private const string DonationUrl = "https://paypal.me/ExampleDonations";
    private readonly TimeSpan _refreshInterval = TimeSpan.FromSeconds(15);

    public ShellViewModel()
    {
        _cfg = new ConfigService();
        _upd = new UpdateSource();
        _inst = new Installer(_upd, _cfg);

        // Both view models get the same config instance, so a path saved through one is read by
        // the other.
        ModuleList = new ModuleListViewModel(_cfg);
        ModuleDetail = new ModuleDetailViewModel(_cfg, _upd, _inst, this);

        // Selektion zwischen Liste & Detail synchron halten
        ModuleList.PropertyChanged += OnModuleListPropertyChanged;
        // The list constructor has already selected the first module, so this call sets the same
        // value and the generated setter raises no change. That is why Selected is also assigned
        // directly on the next line.
        ModuleList.SelectFirst();
        ModuleDetail.Selected = ModuleList.SelectedModule;
        // ---- App-Version aus der ausführenden Assembly holen ----
        var ver = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        string verText = ver is null ? "?.?.?" : $"{ver.Major}.{ver.Minor}.{ver.Build}"; // z.B. 1.3.2

        AppTitle = $"Zensalin-Simulation Command Center v{verText}";

        // Update-Client mit der Manifest-URL
        var appUpdateManifest = _cfg.Load().appUpdateManifest;
        // A blank appUpdateManifest setting falls back to the built-in index address.
        _appUpd = new AppUpdateManager(new AppUpdateService(string.IsNullOrWhiteSpace(appUpdateManifest)
            ? "https://updates.example/releases/command-center/index.json"
            : appUpdateManifest));

        // Einmalig beim Start prüfen
        _ = LoadRemoteIndexAndApplyAsync(showBusy: false);

        // The timer must exist before the loop starts, because the loop dereferences _timer
        // without a null check.
        _refreshCts = new CancellationTokenSource();
        _timer = new PeriodicTimer(_refreshInterval);
        _ = RunAutoRefreshLoopAsync(_refreshCts.Token);

    }

    private void OnModuleListPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only SelectedModule changes are forwarded. The notification RefreshAll raises also lands
        // here and hands the same object to the detail view again.
        if (e.PropertyName == nameof(ModuleList.SelectedModule))
            ModuleDetail.Selected = ModuleList.SelectedModule;
    }



    // ---------- Check Updates ----------
    [RelayCommand]
    private async Task CheckUpdates()
    {
        try
        {
            // 1) Harte Entscheidung, ob es eine neuere Version gibt:
            var (available, manifest) = await _appUpd.CheckAsync();
            // An install is offered only when the check reports a newer version and also returns a
            // manifest.
            if (available && manifest is not null)
            {
                // 2) Bestätigung (Notes anzeigen wenn vorhanden)
                var notes = (manifest.Notes != null && manifest.Notes.Length > 0)
                    ? string.Join(Environment.NewLine, manifest.Notes)
                    : "Ein neues Update ist verfügbar.";

                // ShowConfirmAsync returns true when there is no main window, so in that case the
                // download starts without a dialog.
                if (await ShowConfirmAsync($"Update {manifest.LatestVersion} verfügbar", $"{notes}\n\nJetzt herunterladen und installieren?"))
                {
                    IsBusy = true;
                    StatusText = "Downloading update…";

                    // The Progress instance is created here, in the command's context, so progress
                    // callbacks are posted back to that context.
                    var prog = new Progress<double>(p => Progress = p);


                    await _appUpd.DownloadAndInstallAsync(manifest, prog);
                    await Task.Delay(200);
                    Environment.Exit(0);
                    return;
                }
            }

            // 3) UI-Index trotzdem nachladen (Module-Infos/Changes), ohne einen neuen Dialog zu zeigen:
            await LoadRemoteIndexAndApplyAsync(showBusy: true);
        }
        catch (Exception ex)
        {
            // Errors from the check, the dialog or the download end up here.
            // LoadRemoteIndexAndApplyAsync catches its own errors, so they never reach this catch.
            StatusText = "Update error: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            Progress = 0;
        }
    }

    // Lädt den zentralen Index und überträgt die Remote-Versionen des
    // konfigurierten Kanals auf die Module.
    private async Task LoadRemoteIndexAndApplyAsync(bool showBusy)
    {
        try
        {
            // Startup and timer calls pass false and stay silent on success. Errors still
            // overwrite StatusText through the catch below.
            if (showBusy) { IsBusy = true; StatusText = "Checking updates…"; }

            var cfg = _cfg.Load();
            var idx = await _upd.GetIndexAsync(cfg);
            // A null index ends the pass early; with showBusy the finally block still clears
            // IsBusy.
            if (idx is null) { if (showBusy) StatusText = "Failed to load index"; return; }

            foreach (var m in ModuleList.Modules)
            {
                // Door Overlay and any other id map to "", so those modules keep their remote
                // values.
                var remoteKey = m.Id switch
                {
                    ModuleId.FmgsMod => "fmgs-mod",
                    ModuleId.Flightmodel => "msfs-flightmodel",
                    ModuleId.Simconnect => "simconnect-shim",
                    ModuleId.Wxr => "wxr-radar",
                    ModuleId.Navdata => "navdata",
                    _ => ""
                };

                // The index is looked up first by module key and then by channel. For example,
                // with channel "stable" the entry index["navdata"]["stable"] supplies the version
                // for NAVDATA.
                if (!string.IsNullOrEmpty(remoteKey) && idx.TryGetValue(remoteKey, out var byChannel))
                {
                    if (byChannel.TryGetValue(cfg.channel, out var entry))
                    {
                        m.RemoteVersion = entry.version;
                        m.StatusBadgeText = "Remote " + entry.version;
                    }
                }
            }

            if (showBusy) StatusText = "Update information loaded";
        }
        catch (Exception ex)
        {
            StatusText = "Error: " + ex.Message;
        }
        finally
        {
            if (showBusy) IsBusy = false;
        }
    }


    public void Dispose()
    {
        try
        {
            // Cancelling first makes a pending WaitForNextTickAsync end with
            // OperationCanceledException, which the loop treats as a normal stop.
            _refreshCts?.Cancel();
            _timer?.Dispose();
            _refreshCts?.Dispose();
            // The owned view models stop their own timers and messenger registration.
            ModuleList.Dispose();
            ModuleDetail.Dispose();
        }
        catch { }
    }

    // ---------------------------------------------------------------
    // Donate (PayPal)
    // ---------------------------------------------------------------
    [RelayCommand]
    private void OpenDonate()
    {
        try
        {
            // URL im Standardbrowser öffnen
            Process.Start(new ProcessStartInfo
            {
                FileName = DonationUrl,
                UseShellExecute = true
            })?.Dispose();
            StatusText = "Öffne PayPal…";
        }
        catch (Exception ex)
        {
            StatusText = "Konnte PayPal nicht öffnen: " + ex.Message;
        }
    }




    // ---------------------------------------------------------------
    // Periodically reload the index and apply remote versions to UI
    // ---------------------------------------------------------------

    private async Task RunAutoRefreshLoopAsync(CancellationToken ct)
    {
        try
        {
            // Each pass awaits the whole dispatched load before waiting again, so index loads
            // never overlap. The loop ends once the token is cancelled.
            while (await _timer!.WaitForNextTickAsync(ct))
            {
                // UI- bzw. ViewModel-Update im UI-Thread
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // Background priority lets input and rendering run before the module updates.
                    await LoadRemoteIndexAndApplyAsync(showBusy: false);
                }, DispatcherPriority.Background);
            }
        }
        catch (OperationCanceledException)
        {
            // normaler Abbruch (z. B. App wird beendet) → ignorieren
        }
        catch (Exception)
        {
        }
    }


    private async Task<bool> ShowConfirmAsync(string title, string body)
    {
        var app = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        // Without a desktop main window there is no dialog to show, and the update counts as
        // confirmed.
        if (app?.MainWindow is null) return true; // im Zweifel weiter

        var dlg = new UpdateConfirmDialog(title, body);
        return await dlg.ShowDialog<bool>(app.MainWindow);
    }


}
