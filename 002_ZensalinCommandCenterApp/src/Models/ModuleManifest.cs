/*
 * Holds one module release read from manifest JSON. Installer downloads assetUrl and, when they
 * are set, checks the file against size and sha256.
 */
namespace Zensalin.CommandCenter.App.Models;

public class ModuleManifest
{
    public string moduleId { get; set; } = "";
    public string channel { get; set; } = "stable";
    public string version { get; set; } = "";
    public string fileName { get; set; } = "";
    public string assetUrl { get; set; } = "";
    public long size { get; set; }
    public string sha256 { get; set; } = "";
    public string? installDir { get; set; }
    public bool rollbackSupported { get; set; }
    public string releaseNotes { get; set; } = "";
}
