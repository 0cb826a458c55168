/*
 * Classifies a path on macOS as a symbolic link, alias, directory, regular file or other. A
 * managed attribute check comes first; then the path becomes a CFURL and boolean resource
 * properties are read from it. A failure to build the URL or read a property raises IOException
 * naming the path, and the CF objects obtained are released before returning.
 */
namespace Taldenix.Agent.Host.Infrastructure;

using System.IO;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>classifies native CoreFoundation resource-property results.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacOsFileMetadata : IFileMetadata
{
    private static readonly nint AliasKey = MacOsCoreFoundation.Constant("kCFURLIsAliasFileKey");
    private static readonly nint RegularKey = MacOsCoreFoundation.Constant("kCFURLIsRegularFileKey");
    private static readonly nint DirectoryKey = MacOsCoreFoundation.Constant("kCFURLIsDirectoryKey");

    public bool CanReplaceLoadedFiles => true;

    public FileKind Read(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // Checked before the native lookup, so a symbolic link is reported as SymbolicLink without
        // its resource properties being read.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            return FileKind.SymbolicLink;
        }
        var info = ReadNative(path);
        // The alias flag wins over the kind, so an alias that is also a regular file yields Alias.
        if (info.Alias)
        {
            return FileKind.Alias;
        }
        return info.Kind switch
        {
            Taldenix.Agent.Sdk.FileEntryKind.File => FileKind.Regular,
            Taldenix.Agent.Sdk.FileEntryKind.Directory => FileKind.Directory,
            _ => FileKind.Other
        };
    }

    private static (Taldenix.Agent.Sdk.FileEntryKind Kind, bool Alias) ReadNative(string path)
    {
        var bytes = Encoding.UTF8.GetBytes(path);
        // The UTF-8 bytes are passed with their length and no terminator; isDirectory 0 does not
        // mark the path as a directory.
        var url = MacOsCoreFoundation.CreateUrl(0, bytes, bytes.Length, 0);
        if (url == 0) throw new IOException($"Could not inspect file path: {path}");
        try
        {
            var alias = Property(url, AliasKey, path);
            var directory = Property(url, DirectoryKey, path);
            // The regular-file key is read only when the directory key is false, so each call
            // costs two or three property reads.
            return directory
                ? (Taldenix.Agent.Sdk.FileEntryKind.Directory, alias)
                : Property(url, RegularKey, path) ? (Taldenix.Agent.Sdk.FileEntryKind.File, alias) : (Taldenix.Agent.Sdk.FileEntryKind.Other, alias);
        }
        finally { MacOsCoreFoundation.Release(url); }
    }

    /// <summary>Reads a boolean resource property and releases retained CF objects.</summary>
    private static bool Property(nint url, nint key, string path)
    {
        var copied = MacOsCoreFoundation.CopyProperty(url, key, out var value, out var error);
        try
        {
            if (copied == 0 || value == 0) throw new IOException($"Could not read native file metadata: {path}");
            return MacOsCoreFoundation.BooleanValue(value) != 0;
        }
        finally
        {
            // Both out values are released even when the copy fails or BooleanValue throws, so a
            // returned error object is also freed.
            if (value != 0) MacOsCoreFoundation.Release(value);
            if (error != 0) MacOsCoreFoundation.Release(error);
        }
    }
}
