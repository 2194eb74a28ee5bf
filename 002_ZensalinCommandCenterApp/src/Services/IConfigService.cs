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

    }
}
