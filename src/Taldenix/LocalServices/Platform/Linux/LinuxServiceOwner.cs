/*
 * Acquires and holds the two locks that make a process a service's owner: a family lease on
 * owner.lock in the runtime directory, and a store lease on store.lock in a separate store
 * directory. TryAcquire takes them in that order and keeps both directories open. It hands all
 * four resources to the new owner only after every step succeeds. LinuxServiceListener relies on
 * IsHeld and ClaimEndpoint so that each owner publishes at most one endpoint.
 */
namespace Taldenix.LocalServices.Platform.Linux;

internal sealed class LinuxServiceOwner : IDisposable
{
    private readonly LinuxFileLease familyLease;
    private readonly LinuxFileLease storeLease;
    /// <summary>
    /// Set to 1 by the first successful ClaimEndpoint and never reset.
    /// </summary>
    private int endpointClaimed;

    private LinuxServiceOwner(LinuxPrivateDirectory runtime, LinuxFileLease familyLease, LinuxPrivateDirectory store, LinuxFileLease storeLease)
    {
        RuntimeDirectory = runtime;
        this.familyLease = familyLease;
        StoreDirectory = store;
        this.storeLease = storeLease;
    }

    public LinuxPrivateDirectory RuntimeDirectory { get; }
    public LinuxPrivateDirectory StoreDirectory { get; }
    /// <summary>
    /// True only while both leases still report being held.
    /// </summary>
    public bool IsHeld => familyLease.IsHeld && storeLease.IsHeld;

    public static LinuxServiceOwner? TryAcquire(string runtimePath, string storePath)
    {
        var runtime = LinuxPrivateDirectory.OpenOrCreate(runtimePath);
        LinuxFileLease? familyLease = null;
        LinuxPrivateDirectory? store = null;
        LinuxFileLease? storeLease = null;
        try
        {
            // The family lease gates endpoint publication and is therefore taken
            // before the store is opened.
            familyLease = LinuxFileLease.TryAcquire(runtime, "owner.lock");
            // If owner.lock is already held elsewhere, the result is null rather than an
            // exception.
            if (familyLease is null)
            {
                return null;
            }
            store = LinuxPrivateDirectory.OpenOrCreate(storePath);
            // Device and inode are compared, so the same directory is caught even when it is
            // reached through a different path string.
            if (runtime.Device == store.Device && runtime.Inode == store.Inode)
            {
                throw new ArgumentException("Runtime discovery and store data require distinct directories.", nameof(storePath));
            }
            storeLease = LinuxFileLease.TryAcquire(store, "store.lock");
            if (storeLease is null)
            {
                // With the family lease already held, a busy store lock is reported as
                // StoreInUseException.
                throw new StoreInUseException();
            }
            var result = new LinuxServiceOwner(runtime, familyLease, store, storeLease);
            // Nulling the locals moves ownership to the result; on any earlier exit, the finally
            // block releases whatever was acquired, each lease before its directory.
            runtime = null!;
            familyLease = null;
            store = null!;
            storeLease = null;
            return result;
        }
        finally
        {
            storeLease?.Dispose();
            store?.Dispose();
            familyLease?.Dispose();
            runtime?.Dispose();
        }
    }

    internal void ClaimEndpoint()
    {
        if (!IsHeld || Interlocked.CompareExchange(ref endpointClaimed, 1, 0) != 0)
        {
            throw new InvalidOperationException("A service owner can publish only one endpoint during its lifetime.");
        }
    }

    public void Dispose()
    {
        // Releases in reverse order of acquisition; the nested finally blocks make each release
        // run even if an earlier one throws.
        try
        {
            storeLease.Dispose();
        }
        finally
        {
            try
            {
                StoreDirectory.Dispose();
            }
            finally
            {
                try { familyLease.Dispose(); } finally { RuntimeDirectory.Dispose(); }
            }
        }
    }
}
