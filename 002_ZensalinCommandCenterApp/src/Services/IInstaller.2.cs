using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zensalin.CommandCenter.App.Models;
using System.Net.Http.Json;

namespace Zensalin.CommandCenter.App.Services
{
    /// <summary>
    /// Installs, updates and removes one module against the current settings.
    /// </summary>
    public interface IInstaller
    {
        /// <summary>
        /// Progress is reported as a double; the token can cancel the install.
        /// </summary>
        Task InstallOrUpdateAsync(ModuleInfo module, ModuleManifest manifest, AppConfig cfg, IProgress<double> progress, CancellationToken ct);
        void Remove(ModuleInfo module, AppConfig cfg);
    }
}
