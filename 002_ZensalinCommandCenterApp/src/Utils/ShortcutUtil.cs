/*
 * Builds a .lnk file in memory: a 76-byte header, then a LinkInfo block naming the target as a
 * local path on a fixed drive. Optional counted strings and a terminal block follow, and the file
 * is written in one call. The header flags decide which strings are written, so flags and strings
 * always agree.
 */
using System;
using System.IO;
using System.Text;

namespace Zensalin.CommandCenter.App.Utils;

/// <summary>
/// Schreibt eine Windows-Verknüpfung (.lnk) selbst im Shell-Link-Binärformat [MS-SHLLINK],
/// ohne COM oder PowerShell, damit es auf jedem OS funktioniert.
/// </summary>
public static class ShortcutUtil
{
    /// <summary>
    /// Guid.ToByteArray writes the first three GUID fields little-endian, the byte order the header
    /// stores.
    /// </summary>
    private static readonly Guid LinkClsid = new("00021401-0000-0000-C000-000000000046");

    // LinkFlags
    private const uint HasLinkInfo     = 0x00000002;
    private const uint HasWorkingDir   = 0x00000010;
    private const uint HasArguments    = 0x00000020;
    private const uint HasIconLocation = 0x00000040;
    private const uint IsUnicode       = 0x00000080;
    private const uint RunAsUser       = 0x00002000;

    public static void CreateWindowsShortcut(string shortcutPath, string targetPath, string arguments,
        string workingDir, string? iconPath, bool runAsAdmin)
    {
        // LinkInfo and Unicode are always set. Each optional flag is added only for a non-empty
        // value or runAsAdmin.
        var flags = HasLinkInfo | IsUnicode;
        if (!string.IsNullOrEmpty(workingDir)) flags |= HasWorkingDir;
        if (!string.IsNullOrEmpty(arguments)) flags |= HasArguments;
        if (!string.IsNullOrEmpty(iconPath)) flags |= HasIconLocation;
        if (runAsAdmin) flags |= RunAsUser;

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, Encoding.Unicode);

        // --- ShellLinkHeader (76 Bytes) ---
        w.Write(0x4Cu);                 // HeaderSize
        // Field sizes 4+16+4+4+24+4+4+4+2+10 add up to the 76 bytes declared as HeaderSize.
        // BinaryWriter writes each integer little-endian.
        w.Write(LinkClsid.ToByteArray());
        w.Write(flags);
        w.Write(0x80u);                 // FileAttributes: NORMAL
        w.Write(new byte[24]);          // Creation-, Access-, WriteTime
        w.Write(0u);                    // FileSize
        w.Write(0);                     // IconIndex
        w.Write(1u);                    // ShowCommand: SW_SHOWNORMAL
        w.Write((ushort)0);             // HotKey
        w.Write(new byte[10]);          // Reserved1..3

        // --- LinkInfo: VolumeID + LocalBasePath (ANSI und Unicode) ---
        var ansiPath = Encoding.Latin1.GetBytes(targetPath + "\0");
        // The path is stored twice, NUL-terminated. The Latin1 copy replaces characters outside
        // Latin-1 with '?', while the UTF-16 copy keeps them.
        var unicodePath = Encoding.Unicode.GetBytes(targetPath + "\0");
        // Nine 4-byte fields. A header size of 0x24 means the two Unicode offsets are present.
        const uint headerSize = 0x24;
        const uint volumeIdSize = 17;   // 16 Bytes + leeres Label
        // Offsets count from the start of LinkInfo. For C:\a.exe (8 characters), LocalBasePath is
        // at 53 and the 9-byte ANSI path puts the suffix at 62. The Unicode path is at 63 (18
        // bytes), the Unicode suffix at 81, and the total size is 83.
        var localBasePathOffset = headerSize + volumeIdSize;
        var suffixOffset = localBasePathOffset + (uint)ansiPath.Length;
        var unicodePathOffset = suffixOffset + 1;
        var unicodeSuffixOffset = unicodePathOffset + (uint)unicodePath.Length;
        var linkInfoSize = unicodeSuffixOffset + 2;

        w.Write(linkInfoSize);
        w.Write(headerSize);
        w.Write(0x1u);                  // VolumeIDAndLocalBasePath
        w.Write(headerSize);            // VolumeIDOffset
        w.Write(localBasePathOffset);
        w.Write(0u);                    // CommonNetworkRelativeLinkOffset
        w.Write(suffixOffset);
        w.Write(unicodePathOffset);
        w.Write(unicodeSuffixOffset);
        w.Write(volumeIdSize);
        w.Write(3u);                    // DriveType: DRIVE_FIXED
        w.Write(0u);                    // DriveSerialNumber
        w.Write(0x10u);                 // VolumeLabelOffset
        w.Write((byte)0);               // leeres Label
        w.Write(ansiPath);
        w.Write((byte)0);               // CommonPathSuffix ""
        w.Write(unicodePath);
        w.Write((ushort)0);             // CommonPathSuffixUnicode ""

        // --- StringData (Reihenfolge laut Spezifikation) ---
        if ((flags & HasWorkingDir) != 0) WriteString(w, workingDir);
        if ((flags & HasArguments) != 0) WriteString(w, arguments);
        if ((flags & HasIconLocation) != 0) WriteString(w, iconPath!);

        w.Write(0u);                    // TerminalBlock
        w.Flush();

        var dir = Path.GetDirectoryName(shortcutPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // An existing shortcut at this path is replaced. A bare file name has no directory part,
        // so no folder is created.
        File.WriteAllBytes(shortcutPath, ms.ToArray());
    }

    /// <summary>
    /// A counted string is a 16-bit count of UTF-16 code units, then the characters without a
    /// terminator. "--port 49000" gets the count 0x000C.
    /// </summary>
    private static void WriteString(BinaryWriter w, string s)
    {
        w.Write((ushort)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }
}
