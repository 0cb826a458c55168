/*
 * Takes exclusive ownership of one service's runtime and store directories by taking two file
 * leases in a fixed order. The family lease in the runtime directory comes first, then the store
 * lease in the store directory. The owner keeps both leases and both directory handles until it is
 * disposed, and then releases them in reverse order. ClaimEndpoint lets the holder publish at most
 * one endpoint, and only while both leases are still held.
 */
namespace Taldenix.LocalServices.Platform.Windows;

internal sealed class WindowsServiceOwner : IDisposable
{
    private readonly WindowsFileLease familyLease;
    private readonly WindowsFileLease storeLease;
    /// <summary>
    /// 0 until ClaimEndpoint succeeds, then 1 for the rest of the owner's life; it changes only
    /// through Interlocked, so two concurrent claims cannot both succeed.
    /// </summary>
    private int endpointClaimed;

    private WindowsServiceOwner(WindowsPrivateDirectory runtime, WindowsFileLease familyLease, WindowsPrivateDirectory store, WindowsFileLease storeLease)
    {
        RuntimeDirectory = runtime;
        this.familyLease = familyLease;
        StoreDirectory = store;
        this.storeLease = storeLease;
    }

    public WindowsPrivateDirectory RuntimeDirectory { get; }
    public WindowsPrivateDirectory StoreDirectory { get; }
    public bool IsHeld => familyLease.IsHeld && storeLease.IsHeld;

    /// <summary>
    /// Returns null when another process holds the family lease. A store locked by another process
    /// throws, or returns null when the caller only inspects a stopped store.
    /// </summary>
    public static WindowsServiceOwner? TryAcquire(string runtimePath, string storePath, bool inspectOnly = false)
    {
        var runtime = WindowsPrivateDirectory.OpenOrCreate(runtimePath);
        WindowsFileLease? familyLease = null;
        WindowsPrivateDirectory? store = null;
        WindowsFileLease? storeLease = null;
        try
        {
            // The family lease is tried before the store directory is opened, so a process that
            // loses the race returns null without touching the store.
            familyLease = WindowsFileLease.TryAcquire(runtime, "owner.lock");
            if (familyLease is null)
                return null;
            store = WindowsPrivateDirectory.OpenOrCreate(storePath);
            // The directories are compared by file identity, not by path text, so two different
            // spellings of one directory are still rejected.
            if (runtime.Identity.SameFile(store.Identity))
                throw new ArgumentException("Runtime discovery and store data require distinct directories.", nameof(storePath));
            storeLease = WindowsFileLease.TryAcquire(store, "store.lock");
            if (storeLease is null)
                return inspectOnly ? null : throw new StoreInUseException();
            var result = new WindowsServiceOwner(runtime, familyLease, store, storeLease);
            // Clearing the locals hands ownership to the result, so the finally block releases
            // nothing on success; on an early return or a throw it releases only what was
            // acquired, in reverse order.
            runtime = null!;
            familyLease = null;
            store = null;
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
        // Fails when either lease is no longer held or an earlier claim already moved the flag
        // from 0 to 1.
        if (!IsHeld || Interlocked.CompareExchange(ref endpointClaimed, 1, 0) != 0)
            throw new InvalidOperationException("A service owner can publish only one endpoint during its lifetime.");
    }

    public void Dispose()
    {
        // The nested finally blocks make each later release run even when an earlier one throws;
        // the order is the reverse of acquisition.
        try { storeLease.Dispose(); }
        finally
        {
            try { StoreDirectory.Dispose(); }
            finally
            {
                try { familyLease.Dispose(); } finally { RuntimeDirectory.Dispose(); }
            }
        }
    }
}
