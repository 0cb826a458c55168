/*
 * Represents a package lease held as a flock lock on a permanent file in a private directory.
 * TryAcquire opens the file and takes an exclusive or shared lock without blocking, returning null
 * when another holder conflicts. AdoptShared takes over a descriptor inherited from a parent after
 * proving it refers to the same file. The lease records the file's device and inode, counts as
 * held until its descriptor is closed, and exposes the descriptor so a launcher can pass it to a
 * child.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.Linux;

internal sealed class LinuxFileLease : IServicePackageLease, IDisposable
{
    private readonly SafeFileHandle descriptor;

    private LinuxFileLease(SafeFileHandle descriptor)
    {
        this.descriptor = descriptor;
        // Device and inode are read once here through InspectPrivate, so they describe the file
        // that was locked when the lease was created.
        LinuxNative.FileStatus status = LinuxNative.InspectPrivate(descriptor, directory: false);
        Device = status.Device;
        Inode = status.Inode;
    }

    public ulong Device { get; }
    public ulong Inode { get; }

    /// <summary>
    /// Disposing the lease closes the descriptor, which also turns IsHeld false.
    /// </summary>
    public bool IsHeld => !descriptor.IsClosed;
    internal SafeFileHandle Descriptor => descriptor;

    internal static LinuxFileLease AdoptShared(SafeFileHandle descriptor, LinuxPrivateDirectory directory, string name)
    {
        using SafeFileHandle proof = directory.OpenPermanentFile(name);

        // Defend against stale or substituted descriptors before adopting a
        // parent lease inherited through the detached service bootstrap.
        LinuxNative.FileStatus inherited = LinuxNative.InspectPrivate(descriptor, directory: false);
        LinuxNative.FileStatus current = LinuxNative.InspectPrivate(proof, directory: false);
        // The descriptor is accepted only when both device and inode equal those of the file
        // freshly opened by name; a replaced cache file has a different inode and is refused.
        if (inherited.Device != current.Device || inherited.Inode != current.Inode)
        {
            throw new InvalidDataException("The inherited package lease does not match its permanent cache identity.");
        }
        // A shared non-blocking lock coexists with the parent's and other sharers' shared locks;
        // on any throw in this method the descriptor stays owned by the caller.
        if (LinuxNative.Flock(descriptor, 5 /* LOCK_SH | LOCK_NB */) != 0)
        {
            throw LinuxNative.Error("adopt package lease", Marshal.GetLastPInvokeError());
        }
        // Later grandchildren inherit a shared lease only when their explicit action duplicates it.
        if (LinuxNative.SetDescriptorFlags(descriptor, 2 /* F_SETFD */, 1 /* FD_CLOEXEC */) != 0)
        {
            throw LinuxNative.Error("protect adopted lease from inheritance", Marshal.GetLastPInvokeError());
        }
        // Only on success does the new lease take ownership of the inherited descriptor.
        return new LinuxFileLease(descriptor);
    }

    public static LinuxFileLease? TryAcquire(LinuxPrivateDirectory directory, string name)
        => TryAcquire(directory, name, shared: false);

    public static LinuxFileLease? TryAcquireShared(LinuxPrivateDirectory directory, string name)
        => TryAcquire(directory, name, shared: true);

    /// <summary>
    /// Probes with an exclusive non-blocking lock: a missing file or a granted lock means no
    /// holder, and the probe lock goes away when the using closes the descriptor. WouldBlock means
    /// a holder exists, and any other error throws.
    /// </summary>
    internal static bool IsHeldElsewhere(LinuxPrivateDirectory directory, string name)
    {
        using SafeFileHandle? descriptor = directory.OpenExistingPermanentFile(name);
        if (descriptor is null)
        {
            return false;
        }
        if (LinuxNative.Flock(descriptor, 6 /* LOCK_EX | LOCK_NB */) == 0)
        {
            return false;
        }
        int error = Marshal.GetLastPInvokeError();
        return error == LinuxNative.WouldBlock
            ? true
            : throw LinuxNative.Error("flock", error);
    }

    internal static LinuxFileLease? TryAcquire(LinuxPrivateDirectory directory, string name, bool shared)
    {
        ArgumentNullException.ThrowIfNull(directory);
        SafeFileHandle? descriptor = directory.OpenPermanentFile(name);
        try
        {
            if (LinuxNative.Flock(descriptor, shared ? 5 /* LOCK_SH | LOCK_NB */ : 6 /* LOCK_EX | LOCK_NB */) != 0)
            {
                int error = Marshal.GetLastPInvokeError();
                if (error == LinuxNative.WouldBlock)
                {
                    return null;
                }
                throw LinuxNative.Error("flock", error);
            }
            LinuxFileLease lease = new(descriptor);
            // Nulling the local hands the descriptor to the lease, so the finally block disposes
            // it only when locking failed or null was returned.
            descriptor = null;
            return lease;
        }
        finally
        {
            descriptor?.Dispose();
        }
    }

    public void Dispose() => descriptor.Dispose();
}
