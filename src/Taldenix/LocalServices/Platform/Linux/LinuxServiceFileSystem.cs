/*
 * Supplies the Linux implementation of ServiceFileSystem. Directory and path opens go through
 * LinuxPrivateDirectory, while file creation, sealing and removal use .NET Unix file-mode APIs
 * with owner-only permissions. It also adopts a shared package lease handed to a launched process
 * on descriptor 3, which three environment variables describe.
 */
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.Linux;

internal sealed class LinuxServiceFileSystem : ServiceFileSystem
{
    /// <summary>
    /// Descriptor number that a launched service inherits; InheritedPinVariable must hold this same
    /// number as text.
    /// </summary>
    internal const int InheritedPinDescriptor = 3;
    internal const string InheritedPinVariable = "TALDENIX_SERVICE_PACKAGE_FD";
    internal const string InheritedDigestVariable = "TALDENIX_SERVICE_PACKAGE_DIGEST";
    internal const string InheritedCacheVariable = "TALDENIX_SERVICE_PACKAGE_CACHE";

    internal override ServiceDirectory OpenPrivateDirectory(string path) => LinuxPrivateDirectory.OpenOrCreate(path);
    internal override ServiceDirectory? OpenExistingPrivateDirectory(string path) => LinuxPrivateDirectory.OpenExisting(path);
    internal override SafeFileHandle Open(string path, bool directory) => LinuxPrivateDirectory.OpenPath(path, directory);
    internal override void InspectPrivate(SafeFileHandle handle, bool directory, bool readOnly = false, bool executable = false) => LinuxNative.InspectPrivate(handle, directory, readOnly, executable);
    /// <summary>
    /// True when any of the owner, group or other execute bits is set.
    /// </summary>
    internal override bool IsExecutable(string path) => (System.IO.File.GetUnixFileMode(path) & (UnixFileMode.OtherExecute | UnixFileMode.GroupExecute | UnixFileMode.UserExecute)) != 0;
    /// <summary>
    /// CreateNew makes the call fail if the path already exists; new files get owner read and write
    /// only.
    /// </summary>
    internal override FileStream CreateFile(string path) => new(path, new FileStreamOptions
    {
        Mode = FileMode.CreateNew,
        Access = FileAccess.Write,
        Share = FileShare.None,
        Options = FileOptions.Asynchronous,
        UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
    });
    /// <summary>
    /// Flush(true) also flushes the data to disk, so FlushDevice has nothing further to do here.
    /// </summary>
    internal override void SyncFile(FileStream file) => file.Flush(true);
    internal override void FlushDevice(FileStream file) { }
    internal override void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    /// <summary>
    /// Leaves the owner read access, plus execute when executable is true; write access is dropped,
    /// and RemoveTree restores it on the directories it walks.
    /// </summary>
    internal override void Seal(string path, bool executable) => System.IO.File.SetUnixFileMode(path, executable ? UnixFileMode.UserRead | UnixFileMode.UserExecute : UnixFileMode.UserRead);

    internal override void RemoveTree(string path)
    {
        // A symbolic link passed as the root is refused before any mode change.
        var attributes = System.IO.File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("A cache directory cannot be a symbolic link.");
        }
        // The directory is made owner-writable and searchable first, so that entries inside a
        // sealed directory can be unlinked.
        System.IO.File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        foreach (var child in System.IO.Directory.EnumerateFileSystemEntries(path))
        {
            attributes = System.IO.File.GetAttributes(child);
            // Real subdirectories are walked recursively; a link to a directory is deleted as a
            // single entry without walking its target; everything else is deleted as a file.
            if ((attributes & FileAttributes.Directory) != 0 && (attributes & FileAttributes.ReparsePoint) == 0)
            {
                RemoveTree(child);
            }
            else if ((attributes & FileAttributes.Directory) != 0)
            {
                System.IO.Directory.Delete(child);
            }
            else
            {
                System.IO.File.Delete(child);
            }
        }
        System.IO.Directory.Delete(path);
    }

    internal override IServicePackageLease AdoptLaunchLease(ServiceDirectory leases, string digest, string? cachePath)
    {
        // All three variables must match: the pin variable must read "3", and a null cachePath
        // requires the cache variable to be unset.
        if (Environment.GetEnvironmentVariable(InheritedPinVariable) != "3"
            || Environment.GetEnvironmentVariable(InheritedDigestVariable) != digest
            || Environment.GetEnvironmentVariable(InheritedCacheVariable) != cachePath)
        {
            throw new InvalidDataException("The service launch did not supply the expected inherited package lease.");
        }
        // The variables are cleared before adoption, so processes started later from this one do
        // not inherit them.
        Environment.SetEnvironmentVariable(InheritedPinVariable, null);
        Environment.SetEnvironmentVariable(InheritedDigestVariable, null);
        Environment.SetEnvironmentVariable(InheritedCacheVariable, null);
        // Wraps descriptor 3 as an owned handle; if the cast or AdoptShared throws, the descriptor
        // is closed here.
        var handle = new SafeFileHandle(InheritedPinDescriptor, true);
        try
        {
            return LinuxFileLease.AdoptShared(handle, (LinuxPrivateDirectory)leases, digest + ".lock");
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }
}
