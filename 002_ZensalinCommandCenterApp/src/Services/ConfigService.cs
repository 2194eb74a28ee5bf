/*
 * Loads and saves AppConfig and offers a per-module path API on top of it. Load reads the per-user
 * file under LOCALAPPDATA when it exists and otherwise the shipped defaults next to the
 * executable. It then fills in an update source if none is set and copies legacy moduleDefaults
 * paths into modulePaths. Save writes only the user file, so the first save turns the defaults
 * into a user override. GetModulePath and SetModulePath reload from disk on every call, and
 * SetModulePath relies on the _userUnreadable flag that its own Load call has just set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Zensalin.CommandCenter.App.Models;



namespace Zensalin.CommandCenter.App.Services;

public class ConfigService : IConfigService
{
    private readonly string _defaultsPath; // Configuration/appsettings.json (Base)
    private readonly string _userPath;     // %LOCALAPPDATA%\ZensalinCommandCenter\appsettings.user.json
    private bool _userUnreadable;          // the last Load could not read an existing user file

    public ConfigService()
    {
        var root = GetAppRoot();
        _defaultsPath = Path.Combine(root, "Configuration", "appsettings.json");
        
        var localApp = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%");
        _userPath = Path.Combine(localApp, "ZensalinCommandCenter", "appsettings.user.json");
        // Creating the folder here lets Save write the user file without first checking that its
        // directory exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_userPath)!);
    }

    public string UserSettingsPath => _userPath;

    public AppConfig Load()
    {
        // Case-insensitive matching lets JSON keys in any casing bind to the lower-case
        // properties.
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        AppConfig cfg = new();
        _userUnreadable = false;

        try
        {
            // The user file replaces the defaults instead of being merged with them. An existing
            // but blank user file leaves an empty AppConfig, and the defaults are then not read at
            // all.
            if (File.Exists(_userPath))
            {
                var json = File.ReadAllText(_userPath);
                if (!string.IsNullOrWhiteSpace(json))
                    cfg = JsonSerializer.Deserialize<AppConfig>(json, opts) ?? new AppConfig();
            }
            else if (File.Exists(_defaultsPath))
            {
                var json = File.ReadAllText(_defaultsPath);
                if (!string.IsNullOrWhiteSpace(json))
                    cfg = JsonSerializer.Deserialize<AppConfig>(json, opts) ?? new AppConfig();
            }
        }
        catch
        {
            cfg = new AppConfig(); // resilienter Fallback
            // The flag is set only when a user file exists, so a broken defaults file on its own
            // does not block SetModulePath.
            _userUnreadable = File.Exists(_userPath);
        }

        if (string.IsNullOrWhiteSpace(cfg.updateSource))
            cfg.updateSource = "https://updates.example/updates/index.json";

        // Migration alter Keys nach modulePaths
        MigrateLegacyPaths(cfg);
        return cfg;
    }

    public void Save(AppConfig cfg)
    {
        // NICHT mehr den Programmordner schreiben → nur User-Override
        var json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_userPath, json);
    }

    // --- zentrale Pfad-API für Dynamik ---
    public string GetModulePath(ModuleId id)
    {
        var key = KeyFor(id);
        var cfg = Load();
        // A missing map, a missing key or a stored null all give an empty string, never null.
        return (cfg.modulePaths != null && cfg.modulePaths.TryGetValue(key, out var p)) ? (p ?? "") : "";
    }

    /// <summary>
    /// Reloads the whole config, changes one key and saves everything back to the user file, even
    /// when the loaded values came from the defaults file.
    /// </summary>
    public void SetModulePath(ModuleId id, string path)
    {
        var cfg = Load();
        // Saving the defaults over a user file that could not be read would lose its settings.
        if (_userUnreadable) return;
        cfg.modulePaths ??= new(StringComparer.OrdinalIgnoreCase);
        var key = KeyFor(id);
        cfg.modulePaths[key] = path ?? "";
        Save(cfg);
    }

    /// <summary>
    /// Ids without an explicit key fall back to their lower-cased enum name; for example, a member
    /// Foo would use the key "foo".
    /// </summary>
    private static string KeyFor(ModuleId id) => id switch
    {
        ModuleId.FmgsMod      => "fmgs-mod",
        ModuleId.Flightmodel  => "msfs-flightmodel",
        ModuleId.Simconnect   => "simconnect-shim",
        ModuleId.Wxr          => "wxr-writer",
        ModuleId.Navdata      => "navdata",
        _                     => id.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Expands environment variables, then a leading ~ into the user profile, then turns forward
    /// slashes into the platform separator; for example, "~/mods/x" becomes &lt;profile&gt;\mods\x
    /// on Windows. Null or whitespace input is returned unchanged.
    /// </summary>
    public string ResolvePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return path;

        // ENV expandieren (%APPDATA%, %USERPROFILE% …)
        var expanded = Environment.ExpandEnvironmentVariables(path);

        // '~' → Benutzerprofil
        if (expanded.StartsWith("~"))
        {
            expanded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                    expanded[1..].TrimStart('/', '\\'));
        }

        // Slashes normalisieren (Windows-konform)
        return expanded.Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// The directory of the running executable anchors both the defaults file and the
    /// tools/wxr-writer install folder.
    /// </summary>
    public string GetAppRoot()
    {
        // Wenn `app` im Programmordner liegt, ist das der robusteste Ankerpunkt:
        return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!;
    }

    /// <summary>
    /// Copies the three legacy moduleDefaults values into modulePaths under their new keys, but
    /// only where the new key is absent and the legacy value is not blank, so paths set later
    /// always win. It runs on every Load, and the result reaches disk only when something saves.
    /// </summary>
    private static void MigrateLegacyPaths(AppConfig cfg)
    {
        cfg.modulePaths ??= new(StringComparer.OrdinalIgnoreCase);

        if (cfg.moduleDefaults is { } md)
        {
            // alte Keys -> neue Namen
            void Move(string key, string? legacy)
            {
                if (!cfg.modulePaths!.ContainsKey(key) && !string.IsNullOrWhiteSpace(legacy))
                    cfg.modulePaths![key] = legacy!;
            }

            Move("fmgs-mod",         md.fmgs_mod);
            Move("msfs-flightmodel", md.msfs_flightmodel);
            Move("simconnect-shim",  md.simconnect_shim);
        }
    }
}
