/*
 * Settings model for the app's JSON configuration: update sources and channel, temp folder,
 * optional basic-auth credentials, one install folder per module, and the older ModuleDefaults
 * block of three fixed paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace Zensalin.CommandCenter.App.Models;

public class AppConfig
{
    public string? updateSource { get; set; }
    public string? appUpdateManifest { get; set; }                  // Update-Manifest der App selbst
    public string channel { get; set; } = "stable";                 // Schlüssel im Index
    public string tempDir { get; set; } = Path.Combine(Path.GetTempPath(), "ZensalinCommandCenter");
    public AuthConfig? auth { get; set; }

    /// <summary>
    /// Populate makes the deserializer fill this existing dictionary instead of creating a new one.
    /// The case-insensitive comparer therefore survives loading, so "FMGS-MOD" finds an entry
    /// stored as "fmgs-mod".
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string>? modulePaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public ModuleDefaults? moduleDefaults { get; set; }             // Legacy, wird nach modulePaths migriert
}

public class AuthConfig
{
    public bool useBasicAuth { get; set; }
    public string? username { get; set; }
    public string? password { get; set; }
}

public class ModuleDefaults
{
    public string? fmgs_mod { get; set; }
    public string? msfs_flightmodel { get; set; }
    public string? simconnect_shim { get; set; }
}
