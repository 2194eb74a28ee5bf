/*
 * Contract for loading and saving AppConfig, reading and writing per-module install paths, and
 * resolving the app root and user-entered paths.
 */
using Zensalin.CommandCenter.App.Models;

namespace Zensalin.CommandCenter.App.Services
{
    public interface IConfigService
    {
        AppConfig Load();
        void Save(AppConfig cfg);
        string GetAppRoot();
        string GetModulePath(ModuleId module);
        void SetModulePath(ModuleId module, string path);
        string ResolvePath(string path);
        /// <summary>The user settings file (appsettings.user.json).</summary>
        string UserSettingsPath { get; }

    }
}
