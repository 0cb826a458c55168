/*
 * Implements ServiceFileSystem for macOS. Private directories are MacPrivateDirectory instances
 * wrapped in DirectoryHandle, which forwards child reads, publishes, removals and lock leases to
 * that directory. Package files go through MacPackageFiles, and ordinary files use .NET file APIs
 * with owner-only Unix modes. AdoptLaunchLease turns descriptor 3, inherited together with three
 * environment variables, into a shared lease in the leases directory.
 */
using System.Runtime.InteropServices;
using Taldenix.LocalServices;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.MacOS;

internal sealed class MacServiceFileSystem : ServiceFileSystem
{
    /// <summary>
    /// These are the descriptor number and environment variable names a launched service must
    /// receive; AdoptLaunchLease compares the variables with the expected values.
    /// </summary>
    internal const int InheritedPinDescriptor = 3;
    internal const string InheritedPinVariable = "TALDENIX_SERVICE_PACKAGE_FD";
    internal const string InheritedDigestVariable = "TALDENIX_SERVICE_PACKAGE_DIGEST";
    internal const string InheritedCacheVariable = "TALDENIX_SERVICE_PACKAGE_CACHE";

    internal override ServiceDirectory OpenPrivateDirectory(string path)
        => new DirectoryHandle(MacPrivateDirectory.OpenOrCreate(path));
    internal override ServiceDirectory OpenExistingPrivateDirectory(string path)
    {
        var directory = MacPrivateDirectory.OpenExisting(path);
        // A missing directory stays null instead of being wrapped.
        return directory is null ? null : new DirectoryHandle(directory);
    }
    internal override SafeFileHandle Open(string path, bool directory)
        => MacPackageFiles.Open(path, directory);
    internal override void InspectPrivate(SafeFileHandle handle, bool directory, bool readOnly = false, bool executable = false)
        => MacNative.InspectPrivate(handle, directory, readOnly, executable);
    /// <summary>
    /// Returns true when any owner, group or other execute bit is set; the path is looked up by
    /// name, not through a descriptor.
    /// </summary>
    internal override bool IsExecutable(string path)
        => (File.GetUnixFileMode(path)
            & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;

    /// <summary>
    /// CreateNew throws if the path already exists, and the file is created with owner read and
    /// write only.
    /// </summary>
    internal override FileStream CreateFile(string path) => new(path, new FileStreamOptions
    {
        Mode = System.IO.FileMode.CreateNew,
        Access = FileAccess.Write,
        Share = FileShare.None,
        Options = FileOptions.Asynchronous,
        UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
    });

    internal override void SyncFile(FileStream file)
    {
        // FileStream buffers writes, so Flush hands them to the OS before fsync; without it,
        // buffered bytes would not be covered.
        file.Flush();
        if (MacNative.Fsync(file.SafeFileHandle) != 0)
            throw MacNative.Error("fsync", Marshal.GetLastPInvokeError());
    }

    internal override void FlushDevice(FileStream file) => MacNative.FullFsync(file.SafeFileHandle);
    internal override void CreateDirectory(string path)
        => Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    /// <summary>
    /// Removes all write access: executable yields owner read and execute, otherwise owner read
    /// alone, and group and other get no bits.
    /// </summary>
    internal override void Seal(string path, bool executable)
        => File.SetUnixFileMode(path, executable
            ? UnixFileMode.UserRead | UnixFileMode.UserExecute
            : UnixFileMode.UserRead);
    internal override void RemoveTree(string path) => MacPackageFiles.RemoveTree(path);

    internal override IServicePackageLease AdoptLaunchLease(ServiceDirectory leases, string digest, string cachePath)
    {
        // The service binary is part of the pinned payload, so a tampered
        // wrapper cannot register a forged package descriptor or cache root.
        if (Environment.GetEnvironmentVariable(InheritedPinVariable) != InheritedPinDescriptor.ToString()
            || Environment.GetEnvironmentVariable(InheritedDigestVariable) != digest
            || Environment.GetEnvironmentVariable(InheritedCacheVariable) != cachePath)
            throw new InvalidDataException("The service launch did not supply the expected inherited package lease.");
        // The variables are cleared once they match, so later lookups and child processes started
        // afterwards do not see them. They stay cleared even if adoption then fails.
        Environment.SetEnvironmentVariable(InheritedPinVariable, null);
        Environment.SetEnvironmentVariable(InheritedDigestVariable, null);
        Environment.SetEnvironmentVariable(InheritedCacheVariable, null);
        // The handle owns descriptor 3 and is closed if adoption throws. The cast requires leases
        // to come from this class, and the lock file name is the digest plus ".lock".
        var inherited = new SafeFileHandle(InheritedPinDescriptor, true);
        try { return MacFileLease.AdoptShared(inherited, ((DirectoryHandle)leases).Directory, digest + ".lock"); }
        catch { inherited.Dispose(); throw; }
    }

    /// <summary>
    /// Holds one MacPrivateDirectory and closes it on Dispose; the Directory property exposes it
    /// for lease adoption.
    /// </summary>
    private sealed class DirectoryHandle : ServiceDirectory
    {
        MacPrivateDirectory directory;
        public DirectoryHandle(MacPrivateDirectory directory) => this.directory = directory;
        internal MacPrivateDirectory Directory => directory;
        internal override string Path => directory.Path;
        internal override void RemovePrivateFile(string name) => directory.RemoveChild(name);
        internal override byte[] ReadPrivateFile(string name, int? maximumBytes)
            => directory.ReadPrivateFile(name, maximumBytes);
        /// <summary>
        /// The descriptor is closed straight away. A present file that fails inspection throws
        /// rather than returning false.
        /// </summary>
        internal override bool HasPrivateFile(string name)
        {
            using var file = directory.OpenExistingPermanentFile(name);
            return file is not null;
        }
        internal override void PublishPrivateFile(string name, ReadOnlySpan<byte> bytes, int? maximumBytes)
            => directory.PublishPrivateFile(name, bytes, maximumBytes);
        /// <summary>
        /// shared selects the shared lease; the default is exclusive.
        /// </summary>
        internal override IServicePackageLease TryAcquire(string name, bool shared = false)
            => shared ? MacFileLease.TryAcquireShared(directory, name) : MacFileLease.TryAcquire(directory, name);
        internal override bool IsLeaseHeld(string name) => MacFileLease.IsHeldElsewhere(directory, name);

        /// <summary>
        /// The exclusive rename fails when finalName already exists, so an existing published build
        /// is not replaced; that case throws like any other failure.
        /// </summary>
        internal override void PublishDirectory(string temporaryName, string finalName)
        {
            if (MacNative.RenameAt(directory.Handle, temporaryName, directory.Handle, finalName,
                    MacPrivateDirectory.RenameExclusive) != 0)
                throw MacNative.Error("publish immutable service build", Marshal.GetLastPInvokeError());
        }
        public override void Dispose() => directory.Dispose();
    }
}
