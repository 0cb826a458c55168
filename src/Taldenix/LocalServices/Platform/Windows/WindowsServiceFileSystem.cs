using System.Globalization;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.Windows;

internal sealed class WindowsServiceFileSystem : ServiceFileSystem
{
    internal const string InheritedPinVariable = "TALDENIX_SERVICE_PACKAGE_HANDLE";
    internal const string InheritedDigestVariable = "TALDENIX_SERVICE_PACKAGE_DIGEST";
    internal const string InheritedCacheVariable = "TALDENIX_SERVICE_PACKAGE_CACHE";

    internal override ServiceDirectory OpenPrivateDirectory(string path) => WindowsPrivateDirectory.OpenOrCreate(path);
    internal override ServiceDirectory? OpenExistingPrivateDirectory(string path) => WindowsPrivateDirectory.OpenExisting(path);
    internal override SafeFileHandle Open(string path, bool directory) => WindowsPrivateDirectory.OpenPath(path, directory);
    internal override void InspectPrivate(SafeFileHandle handle, bool directory, bool readOnly = false, bool executable = false) =>
        WindowsFileSecurity.Inspect(handle, directory, readOnly, executable);
    internal override bool IsExecutable(string path) => string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase);
    internal override FileStream CreateFile(string path) => new(path, new FileStreamOptions
    {
        Mode = FileMode.CreateNew,
        Access = FileAccess.Write,
        Share = FileShare.None,
        Options = FileOptions.Asynchronous
    });
    internal override void SyncFile(FileStream file) => file.Flush(true);
    internal override void FlushDevice(FileStream file) { }
    internal override void CreateDirectory(string path) => WindowsPrivateDirectory.CreatePrivate(path, false);
    /// <summary>Files are sealed with the read-only attribute; Windows gives directories none that holds.</summary>
    internal override void Seal(string path, bool executable)
    {
        if (!Directory.Exists(path))
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
    }

    /// <summary>Refuses a reparse point at the root; linked children are deleted as entries and never followed into.</summary>
    internal override void RemoveTree(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("A cache directory cannot be a symbolic link.");
        foreach (var child in Directory.EnumerateFileSystemEntries(path))
        {
            var attributes = File.GetAttributes(child);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(child, attributes & ~FileAttributes.ReadOnly);
            if ((attributes & FileAttributes.Directory) != 0 && (attributes & FileAttributes.ReparsePoint) == 0)
                RemoveTree(child);
            else if ((attributes & FileAttributes.Directory) != 0)
                Directory.Delete(child);
            else
                File.Delete(child);
        }
        Directory.Delete(path);
    }

    internal override IServicePackageLease AdoptLaunchLease(ServiceDirectory leases, string digest, string? cachePath)
    {
        // The launcher names the inherited handle, the digest and the cache; all three must match
        // before the handle is adopted.
        string? value = Environment.GetEnvironmentVariable(InheritedPinVariable);
        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long number) || number == 0
            || Environment.GetEnvironmentVariable(InheritedDigestVariable) != digest
            || Environment.GetEnvironmentVariable(InheritedCacheVariable) != cachePath)
            throw new InvalidDataException("The service launch did not supply the expected inherited package lease.");
        Environment.SetEnvironmentVariable(InheritedPinVariable, null);
        Environment.SetEnvironmentVariable(InheritedDigestVariable, null);
        Environment.SetEnvironmentVariable(InheritedCacheVariable, null);
        var handle = new SafeFileHandle((nint)number, true);
        try
        {
            return WindowsFileLease.AdoptShared(handle, (WindowsPrivateDirectory)leases, digest + ".lock");
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }
}
