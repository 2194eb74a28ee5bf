/*
 * Contract for installing, updating and removing one module from its manifest, with install
 * progress reported as a percentage from 0 to 100.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zensalin.CommandCenter.App.Models;

namespace Zensalin.CommandCenter.App.Services;

public interface IInstaller
{
    Task InstallOrUpdateAsync(
        ModuleInfo module,
        ModuleManifest manifest,
        AppConfig cfg,
        IProgress<double> progress,   // 0..100
        CancellationToken ct);

    void Remove(ModuleInfo module, AppConfig cfg);
}
