/*
 * Computes a file's SHA-256 as hex text and extracts a zip archive into a folder. Extraction
 * resolves every entry to a full path and throws before writing anything for an entry that would
 * land outside the target folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Zensalin.CommandCenter.App.Utils;

public static class FileUtil
{
    public static string ComputeSha256(string filePath)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(filePath);
        var hash = sha.ComputeHash(fs);
        // 32 hash bytes become 64 uppercase hex characters; for example, bytes 0x0A 0xFF give
        // "0AFF".
        return Convert.ToHexString(hash);
    }

    public static void SafeExtractToDirectory(string zipPath, string extractPath, bool overwrite = true)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var rootPath = Path.GetFullPath(extractPath);
        // Adding the trailing separator stops a sibling such as "C:\mods-x\a.dll" from passing the
        // prefix check for the root "C:\mods".
        if (!rootPath.EndsWith(Path.DirectorySeparatorChar))
            rootPath += Path.DirectorySeparatorChar;

        foreach (var entry in archive.Entries)
        {
            // Basic Zip-Slip protection
            var destinationPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
            if (!destinationPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Zip entry path traversal attempt.");

            // Directory entry?
            if (string.IsNullOrEmpty(entry.Name))
            {
                // An entry with an empty name part ends in a slash and stands for a folder, so it
                // only creates that folder.
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            // Parent folders are created for each file, because an archive need not hold separate
            // folder entries.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            entry.ExtractToFile(destinationPath, overwrite);
        }
    }
}
