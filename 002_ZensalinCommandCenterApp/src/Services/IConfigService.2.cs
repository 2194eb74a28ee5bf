using System.Text.Json;
using Zensalin.CommandCenter.App.Models;

namespace Zensalin.CommandCenter.App.Services
{
    /// <summary>
    /// Loads and saves settings, and maps each module to its install path.
    /// </summary>
    public interface IConfigService
    {
        AppConfig Load();
        void Save(AppConfig cfg);
        string ResolvePath(string path);
        string GetAppRoot();
        string GetModulePath(ModuleId id);
        void SetModulePath(ModuleId id, string path);
    }
}
