/*
 * Represents a package lease as an open descriptor on a permanent file in a private directory,
 * locked with flock. TryAcquire takes the lock exclusively, while TryAcquireShared and AdoptShared
 * take it shared. A lease records the file's device and inode when created and counts as held
 * until its descriptor is closed, which also drops the lock. IsHeldElsewhere probes for a
 * conflicting holder without keeping any lock.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.MacOS;

[SupportedOSPlatform("macos")]
public sealed class MacFileLease : IServicePackageLease
{
    private const int LockShared = 1;
    private const int LockExclusive = 2;
    private const int LockNonblocking = 4;
    private const int WouldBlock = 35;
    private const ulong SetCloseOnExec = 0x20006601;

    private readonly SafeFileHandle descriptor;

    private MacFileLease(SafeFileHandle descriptor)
    {
        this.descriptor = descriptor;
        // Device and inode give the file's identity so that a passed-in descriptor can be matched
        // against it.
        MacNative.FileStatus status = MacNative.InspectPrivate(descriptor, directory: false);
        Device = status.Device;
        Inode = status.Inode;
    }

    public int Device { get; }
    public ulong Inode { get; }

    public bool IsHeld => !descriptor.IsClosed;
    internal SafeFileHandle Descriptor => descriptor;

    /// <summary>
    /// Takes ownership of the descriptor only on success; if anything throws, the caller still owns
    /// it.
    /// </summary>
    internal static MacFileLease AdoptShared(SafeFileHandle descriptor, MacPrivateDirectory directory, string name)
    {
        using SafeFileHandle permanent = directory.OpenPermanentFile(name);
        MacNative.FileStatus inherited = MacNative.InspectPrivate(descriptor, directory: false);
        MacNative.FileStatus current = MacNative.InspectPrivate(permanent, directory: false);
        // A descriptor whose device or inode differs from the file currently at that name is
        // rejected.
        if (inherited.Device != current.Device || inherited.Inode != current.Inode)
        {
            throw new InvalidDataException("The inherited package lease does not match its permanent cache identity.");
        }
        // Unlike TryAcquire, a would-block failure here throws instead of returning null.
        if (MacNative.Flock(descriptor, LockShared | LockNonblocking) != 0)
        {
            throw MacNative.Error("adopt package lease", Marshal.GetLastPInvokeError());
        }
        if (MacNative.IoctlWithoutArgument(descriptor, SetCloseOnExec) != 0)
        {
            throw MacNative.Error("protect adopted lease from inheritance", Marshal.GetLastPInvokeError());
        }
        return new MacFileLease(descriptor);
    }

    public static MacFileLease? TryAcquire(MacPrivateDirectory directory, string name) => TryAcquire(directory, name, shared: false);
    public static MacFileLease? TryAcquireShared(MacPrivateDirectory directory, string name) => TryAcquire(directory, name, shared: true);

    internal static bool IsHeldElsewhere(MacPrivateDirectory directory, string name)
    {
        using SafeFileHandle? descriptor = directory.OpenExistingPermanentFile(name);
        // A permanent file that does not exist counts as not held.
        if (descriptor is null)
        {
            return false;
        }
        // Taking the exclusive lock means no one held a lock; closing this descriptor at the end
        // of the method drops it again.
        if (MacNative.Flock(descriptor, LockExclusive | LockNonblocking) == 0)
        {
            return false;
        }
        int error = Marshal.GetLastPInvokeError();
        if (error == WouldBlock)
        {
            return true;
        }
        throw MacNative.Error("flock", error);
    }

    private static MacFileLease? TryAcquire(MacPrivateDirectory directory, string name, bool shared)
    {
        ArgumentNullException.ThrowIfNull(directory);
        SafeFileHandle descriptor = directory.OpenPermanentFile(name);
        try
        {
            int operation = (shared ? LockShared : LockExclusive) | LockNonblocking;
            if (MacNative.Flock(descriptor, operation) != 0)
            {
                int error = Marshal.GetLastPInvokeError();
                // A conflicting holder yields null, and the finally block closes the descriptor.
                if (error == WouldBlock) return null;
                throw MacNative.Error("flock", error);
            }
            var lease = new MacFileLease(descriptor);
            // Clearing the local hands the descriptor to the lease, so the finally block does not
            // close it.
            descriptor = null!;
            return lease;
        }
        finally
        {
            descriptor?.Dispose();
        }
    }

    /// <summary>
    /// Closing the descriptor releases the flock and makes IsHeld false.
    /// </summary>
    public void Dispose() => descriptor.Dispose();
}
