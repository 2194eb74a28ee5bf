/*
 * Installs a module by streaming its asset into the temp folder and checking its size, SHA-256 and
 * ZIP signature. It then extracts the archive into a fresh folder, finds the real content root and
 * copies the files into the module's install directory. Each copied file, and in the recursive
 * copy each target directory, is recorded relative to that directory in a .hcc-module.json file
 * placed there. Remove reads that file back, deletes the listed files and then any listed
 * directories that have become empty. Progress runs from 0 to 60 during the download, then reaches
 * 65, 75, 95 and 100 as each stage ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zensalin.CommandCenter.App.Models;
using Zensalin.CommandCenter.App.Utils;

namespace Zensalin.CommandCenter.App.Services;

public class Installer : IInstaller
{
    private readonly IUpdateSource _src;
    private readonly IConfigService _cfg;
    public Installer(IUpdateSource src, IConfigService cfg) { _src = src; _cfg = cfg; }

    public async Task InstallOrUpdateAsync(
        ModuleInfo module,
        ModuleManifest manifest,
        AppConfig cfg,
        IProgress<double> progress,
        CancellationToken ct)
    {
        // tempDir goes through ResolvePath, so ~ and environment variables work there.
        var tempDir = _cfg.ResolvePath(cfg.tempDir);
        Directory.CreateDirectory(tempDir);

        // Only the name part of the manifest's fileName, so the download stays in tempDir.
        var dlFile   = Path.Combine(tempDir, Path.GetFileName(manifest.fileName));
        // The extraction folder is named after the archive without its extension; for example,
        // mod-1.2.zip is extracted to tempDir/mod-1.2.
        var unzipDir = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(manifest.fileName));

        // --- Download ---
        using (var http = _src.CreateHttpClient(cfg))
        using (var resp = await http.GetAsync(manifest.assetUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();

            // The response's Content-Length takes precedence over the manifest size. When neither
            // is positive, no download progress is reported.
            var total = resp.Content.Headers.ContentLength ?? manifest.size;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(dlFile);

            var buffer = new byte[81920];
            long readTotal = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                readTotal += read;
                // The download maps onto the first 60 percent; for example, 30 MB of 120 MB
                // reports 15. Math.Min caps the value at 60 if more bytes arrive than were
                // announced.
                if (total > 0) progress.Report(Math.Min(60, readTotal / (double)total * 60));
                ct.ThrowIfCancellationRequested();
            }
        }

        // --- ZIP-Prüfung ---
        if (manifest.size > 0)
        {
            // Both download streams were disposed when the using block ended, so the file is
            // closed and complete on disk before it is measured and hashed.
            var size = new FileInfo(dlFile).Length;
            if (size != manifest.size)
                throw new InvalidOperationException($"Download incomplete: expected {manifest.size} bytes, got {size} bytes.");
        }
        if (!string.IsNullOrWhiteSpace(manifest.sha256))
        {
            var expected = manifest.sha256.Trim();
            // Convert.ToHexString yields upper-case hex, so the comparison ignores case and
            // accepts lower-case manifest hashes.
            var actual = ComputeSha256Hex(dlFile);
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Checksum mismatch: expected SHA-256 {expected}, got {actual}.");
        }
        progress.Report(65);
        if (!LooksLikeZip(dlFile))
            throw new InvalidOperationException("Downloaded file is not a ZIP archive. Repackage as .zip or fix assetUrl.");

        // --- Sauber entpacken ---
        if (Directory.Exists(unzipDir)) Directory.Delete(unzipDir, recursive: true);
        // Deleting any earlier extraction first keeps stale files from a previous run out of the
        // content root.
        Directory.CreateDirectory(unzipDir);
        FileUtil.SafeExtractToDirectory(dlFile, unzipDir, overwrite: true);
        progress.Report(75);

        var contentRoot = DetectContentRoot(unzipDir);

        // --- destDir bestimmen ---
        string destDir;
        // The Wxr module ignores InstallPath and always goes to tools/wxr-writer next to the
        // executable. Remove applies the same rule, so the two must stay in step.
        if (module.Id == ModuleId.Wxr)
            destDir = Path.Combine(_cfg.GetAppRoot(), "tools", "wxr-writer");
        else
        {
            // ResolvePath returns blank input unchanged, so an unset InstallPath is caught by the
            // check below.
            destDir = _cfg.ResolvePath(module.InstallPath);
            if (string.IsNullOrWhiteSpace(destDir))
                throw new InvalidOperationException("Installation path not set.");
        }
        Directory.CreateDirectory(destDir);

        // --- Dateien kopieren + Installationsmanifest vorbereiten ---
        var installedRelFiles = new List<string>(capacity: 1024);
        var installedRelDirs  = new List<string>(capacity: 128);

        // Sonderfall A: Flightmodel unter fmgs_a320_neo
        if (module.Id == ModuleId.Flightmodel)
        {
            // Uses the content root itself if it already carries the fixed folder name, otherwise
            // such a subfolder if one exists, otherwise the whole content root. The files always
            // land in destDir under that folder name.
            var srcRootDi = new DirectoryInfo(contentRoot);
            // falls das Archiv den Ordner schon enthält: gleich nutzen
            var srcModuleDi = string.Equals(srcRootDi.Name, "fmgs_a320_neo", StringComparison.OrdinalIgnoreCase)
                ? srcRootDi
                : (Directory.Exists(Path.Combine(srcRootDi.FullName, "fmgs_a320_neo"))
                    ? new DirectoryInfo(Path.Combine(srcRootDi.FullName, "fmgs_a320_neo"))
                    : srcRootDi);

            var dstModuleDi = new DirectoryInfo(Path.Combine(destDir, "fmgs_a320_neo"));
            Directory.CreateDirectory(dstModuleDi.FullName);

            // destDir, not the module folder, is the root for relative paths, so every recorded
            // entry starts with that folder name.
            CopyAllAndTrack(srcModuleDi, dstModuleDi, installedRelFiles, installedRelDirs, destDir);
        }
        // Sonderfall B: Simconnect-Shim - nur die Dateien des Payload-Ordners
        else if (module.Id == ModuleId.Simconnect)
        {
            // Only the top level of the chosen payload folder is copied, flat into destDir. No
            // directories are recorded, so Remove deletes just these files and the metadata.
            var payloadDir = FindBestShimPayloadDir(contentRoot);
            var src = new DirectoryInfo(payloadDir);
            foreach (var f in src.GetFiles("*", SearchOption.TopDirectoryOnly))
            {
                var t = Path.Combine(destDir, f.Name);
                f.CopyTo(t, overwrite: true);
                var rel = Path.GetRelativePath(destDir, t).Replace(Path.DirectorySeparatorChar, '/');
                installedRelFiles.Add(rel);
            }
            if (installedRelFiles.Count == 0)
                throw new InvalidOperationException("Simconnect-Shim: no files found to copy. PayloadDir='" + payloadDir + "'");
        }
        else
        {
            var srcDi = new DirectoryInfo(contentRoot);
            var dstDi = new DirectoryInfo(destDir);
            CopyAllAndTrack(srcDi, dstDi, installedRelFiles, installedRelDirs, destDir);
        }

        progress.Report(95);

        // --- .hcc-module.json mit relativen Pfaden schreiben ---
        try
        {
            var meta = new InstallMeta
            {
                Id = module.Id.ToString(),
                Version = string.IsNullOrWhiteSpace(module.RemoteVersion) ? module.LocalVersion : module.RemoteVersion,
                InstalledAt = DateTime.UtcNow,
                Files = installedRelFiles,   // relativ
                Dirs  = installedRelDirs     // relativ
            };
            // Remove reads this file from the install directory, and a reinstall overwrites it
            // with the new file list.
            var metaPath = Path.Combine(destDir, ".hcc-module.json");
            var json = JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(metaPath, json);
        }
        catch (Exception ex)
        {
            // Without the metadata the module reads as not installed and Remove finds nothing to remove.
            throw new InvalidOperationException("Install metadata could not be written: " + ex.Message, ex);
        }

        progress.Report(100);
    }


    /// <summary>
    /// Removes only what the metadata lists and does nothing without a readable .hcc-module.json.
    /// Each failed delete is ignored, so one locked file does not stop the rest.
    /// </summary>
    public void Remove(ModuleInfo module, AppConfig cfg)
    {
        string targetDir;
        if (module.Id == ModuleId.Wxr)
            targetDir = Path.Combine(_cfg.GetAppRoot(), "tools", "wxr-writer");
        else
            targetDir = _cfg.ResolvePath(module.InstallPath);

        if (string.IsNullOrWhiteSpace(targetDir) || !Directory.Exists(targetDir))
            return;

        var meta = Path.Combine(targetDir, ".hcc-module.json");
        if (!File.Exists(meta)) return;                 // nichts sicher zum Entfernen?

        InstallMeta? m = null;
        try { m = JsonSerializer.Deserialize<InstallMeta>(File.ReadAllText(meta)); } catch { }
        if (m is null) return;

        // 1) Dateien löschen
        if (m.Files is { Count: > 0 })
        {
            foreach (var rel in m.Files)
            {
                try
                {
                    // Entries are stored with forward slashes, which Path.Combine and Windows file
                    // APIs both accept as separators.
                    var full = Path.Combine(targetDir, rel);
                    if (File.Exists(full)) File.Delete(full);
                }
                catch { }
            }
        }

        // 2) Ordner löschen (nur wenn leer und wir den Ordner angelegt hatten)
        IEnumerable<string> dirsToConsider = Enumerable.Empty<string>();

        // When no directories were recorded, the parent folders of the files are tried instead.
        // Top-level files have an empty parent and are skipped.
        if (m.Dirs is { Count: > 0 })
            dirsToConsider = m.Dirs.Select(rel =>
                    Path.GetFullPath(Path.Combine(targetDir, rel)))
                .Distinct();
        else if (m.Files is { Count: > 0 })
            dirsToConsider = m.Files
                .Select(rel => Path.GetDirectoryName(rel))
                .Where(d => !string.IsNullOrEmpty(d))
                .Select(d => Path.GetFullPath(Path.Combine(targetDir, d!)))
                .Distinct();

        // Longest paths go first so that children are handled before their parents; for example,
        // dest/a/b is tried before dest/a, and dest/a can then become empty in the same pass.
        foreach (var dir in dirsToConsider.OrderByDescending(p => p.Length))
        {
            try
            {
                if (Directory.Exists(dir) &&
                    !Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    Directory.Delete(dir, recursive: false); // nur leere
                }
            }
            catch { }
        }

        // 3) Metadatei entfernen (falls noch da)
        try { if (File.Exists(meta)) File.Delete(meta); } catch { }
    }

    // Helpers / Utils

    private sealed class InstallMeta
    {
        [JsonPropertyName("id")]          public string Id { get; set; }
        [JsonPropertyName("version")]     public string Version { get; set; }
        [JsonPropertyName("installedAt")] public DateTime InstalledAt { get; set; }
        [JsonPropertyName("files")]       public List<string> Files { get; set; } = new();
        [JsonPropertyName("dirs")]        public List<string> Dirs { get; set; } = new();
    }

    /// <summary>
    /// Recursively copies source into target, overwriting existing files, and appends each file and
    /// directory path relative to targetRoot with forward slashes. When target equals targetRoot,
    /// the root itself is recorded as ".". Directories are de-duplicated, but files are not.
    /// </summary>
    private static void CopyAllAndTrack(
        DirectoryInfo source,
        DirectoryInfo target,
        List<string> installedRelFiles,
        List<string> installedRelDirs,
        string targetRoot)
    {
        Directory.CreateDirectory(target.FullName);

        // Ordner relativ zum Ziel merken (POSIX slashes für JSON)
        var relDir = Path.GetRelativePath(targetRoot, target.FullName)
                         .Replace(Path.DirectorySeparatorChar, '/');
        if (!string.IsNullOrWhiteSpace(relDir) && !installedRelDirs.Contains(relDir))
            installedRelDirs.Add(relDir);

        foreach (var file in source.GetFiles())
        {
            var destFile = Path.Combine(target.FullName, file.Name);
            file.CopyTo(destFile, overwrite: true);

            var rel = Path.GetRelativePath(targetRoot, destFile)
                          .Replace(Path.DirectorySeparatorChar, '/');
            installedRelFiles.Add(rel);
        }

        foreach (var sub in source.GetDirectories())
        {
            var subTarget = target.CreateSubdirectory(sub.Name);
            CopyAllAndTrack(sub, subTarget, installedRelFiles, installedRelDirs, targetRoot);
        }
    }

    private static string ComputeSha256Hex(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    // Peek: beginnt die Datei mit 'PK' ?
    private static bool LooksLikeZip(string path)
    {
        // Reads up to four bytes but tests only the first two. Files shorter than two bytes, or
        // files that cannot be opened, count as not ZIP.
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> header = stackalloc byte[4];
            if (fs.Read(header) < 2) return false;
            // 'PK' = 0x50 0x4B
            return header[0] == (byte)'P' && header[1] == (byte)'K';
        }
        catch { return false; }
    }

    // Falls das Archiv einen einzelnen Top-Ordner hat, nimm diesen als Content-Root.
    private static string DetectContentRoot(string root)
    {
        var di = new DirectoryInfo(root);

        // Falls der aktuelle Ordner Dateien hat, ist er der Content-Root
        int maxDepth = 5; // Verhindert Endlosschleifen bei zyklischen Strukturen
        // Walks down through single-subfolder levels until it reaches a folder that has files, or
        // that has zero or several subfolders. For example, x/pkg/mod/file.dll with nothing else
        // beside it returns x/pkg/mod. __MACOSX folders are not counted, and after five levels the
        // folder reached is returned.
        for (int depth = 0; depth < maxDepth; depth++)
        {
            // Prüfe, ob aktueller Ordner Dateien enthält
            if (di.GetFiles("*", SearchOption.TopDirectoryOnly).Length > 0)
                return di.FullName;

            // Hole alle Unterordner (außer __MACOSX)
            var entries = di.GetDirectories("*", SearchOption.TopDirectoryOnly)
                            .Where(d => !d.Name.Equals("__MACOSX", StringComparison.OrdinalIgnoreCase))
                            .ToArray();

            // Wenn genau einen Unterordner gibt, gehe rein
            if (entries.Length == 1)
                di = entries[0];
            else
                return di.FullName; // Mehrere Unterordner → dieser ist Content-Root
        }

        return di.FullName; // Fallback nach max_depth Iterationen
    }

    private static string FindBestShimPayloadDir(string contentRoot)
    {
        var root = new DirectoryInfo(contentRoot);
        // Takes the root first and then its descendants in enumeration order. It returns the first
        // folder that directly holds a .dll, failing that the first folder with any file, and
        // otherwise contentRoot. Folders whose files cannot be listed are skipped.
        if (!root.Exists) return contentRoot;

        // Bevorzugt: irgendwo im Baum gibt es einen Ordner, der .dll enthält
        foreach (var di in new[] { root }.Concat(root.EnumerateDirectories("*", SearchOption.AllDirectories)))
        {
            try
            {
                if (di.GetFiles("*.dll", SearchOption.TopDirectoryOnly).Length > 0)
                    return di.FullName;
            }
            catch { /* ignore */ }
        }

        // Fallback: erster Ordner mit irgendeiner Datei
        foreach (var di in new[] { root }.Concat(root.EnumerateDirectories("*", SearchOption.AllDirectories)))
        {
            try
            {
                if (di.GetFiles("*", SearchOption.TopDirectoryOnly).Length > 0)
                    return di.FullName;
            }
            catch { /* ignore */ }
        }

        // Letzter Fallback: Originaler Content Root
        return contentRoot;
    }
}
