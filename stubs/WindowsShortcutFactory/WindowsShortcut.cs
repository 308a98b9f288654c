// Stand-in for the WindowsShortcutFactory package, which the package registry here does not serve:
// only the members the installer calls. Save writes a Windows shell link (.lnk) file, as the
// shell link binary file format lays it out: the 76-byte header, then the string data (name,
// relative path to the target, icon location) and the terminal block.
using System;
using System.IO;
using System.Text;

namespace WindowsShortcutFactory;

public sealed class IconLocation(string path)
{
    public string Path { get; } = path;
}

public sealed class WindowsShortcut : IDisposable
{
    const uint HasName = 0x04, HasRelativePath = 0x08, HasIconLocation = 0x40, IsUnicode = 0x80;
    const uint ShowNormal = 1;

    public string? Path { get; set; }
    public string? Description { get; set; }
    public IconLocation? IconLocation { get; set; }

    public void Save(string path)
    {
        using var writer = new BinaryWriter(File.Create(path), Encoding.Unicode);
        uint flags = IsUnicode;
        if (Description is not null) flags |= HasName;
        if (Path is not null) flags |= HasRelativePath;
        if (IconLocation is not null) flags |= HasIconLocation;

        writer.Write(0x4C); // HeaderSize
        writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()); // LinkCLSID
        writer.Write(flags);
        writer.Write(0u); // FileAttributes
        writer.Write(0L); // CreationTime
        writer.Write(0L); // AccessTime
        writer.Write(0L); // WriteTime
        writer.Write(0u); // FileSize
        writer.Write(0); // IconIndex
        writer.Write(ShowNormal);
        writer.Write((ushort)0); // HotKey
        writer.Write((ushort)0); // Reserved1
        writer.Write(0u); // Reserved2
        writer.Write(0u); // Reserved3

        foreach (var text in new[] { Description, Path, IconLocation?.Path })
        {
            if (text is null) continue;
            writer.Write((ushort)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
        writer.Write(0u); // TerminalBlock
    }

    public void Dispose()
    {
    }
}
