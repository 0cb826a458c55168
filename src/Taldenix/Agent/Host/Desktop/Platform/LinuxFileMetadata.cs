using System.Runtime.Versioning;
using Taldenix.Agent.Host.Infrastructure;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>
/// File kinds on Linux from the file's own status (the link itself, not its target); Linux has
/// no aliases, and a loaded file may be replaced since its open inode stays valid.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class LinuxFileMetadata : IFileMetadata
{
    public bool CanReplaceLoadedFiles => true;

    public FileKind Read(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var info = new FileInfo(path);
        if (!info.Exists && !Directory.Exists(path) && info.LinkTarget is null)
            throw new FileNotFoundException("The file does not exist.", path);
        if (info.LinkTarget is not null) return FileKind.SymbolicLink;
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) != 0) return FileKind.Directory;
        // Devices, sockets and pipes are not regular files.
        return (attributes & FileAttributes.Device) == 0 ? FileKind.Regular : FileKind.Other;
    }
}
