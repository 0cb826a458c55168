using System;
using System.Runtime.Versioning;
using System.Threading;

namespace Taldenix.LocalServices.Platform.MacOS;

/// <summary>
/// Exclusive owner of a private discovery directory and its relocated key-value store.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacServiceOwner : IDisposable
{
    private readonly MacFileLease familyLease;
    private readonly MacFileLease storeLease;
    private int endpointClaimed;

    private MacServiceOwner(
        MacPrivateDirectory runtime,
        MacFileLease familyLease,
        MacPrivateDirectory store,
        MacFileLease storeLease)
    {
        RuntimeDirectory = runtime;
        this.familyLease = familyLease;
        StoreDirectory = store;
        this.storeLease = storeLease;
    }

    /// <summary>The private runtime discovery directory.</summary>
    public MacPrivateDirectory RuntimeDirectory { get; }

    /// <summary>The private relocated data directory.</summary>
    public MacPrivateDirectory StoreDirectory { get; }

    /// <summary>Whether both owner locks are still held.</summary>
    public bool IsHeld => familyLease.IsHeld && storeLease.IsHeld;

    /// <summary>
    /// Tries to acquire the runtime-family lease first, then the store lease.
    /// </summary>
    /// <exception cref="StoreInUseException">The family is live but another owner holds the store.</exception>
    public static MacServiceOwner? TryAcquire(string runtimePath, string storePath)
    {
        MacPrivateDirectory runtime = MacPrivateDirectory.OpenOrCreate(runtimePath);
        MacFileLease? family = null;
        MacPrivateDirectory? store = null;
        MacFileLease? storeLease = null;
        try
        {
            family = MacFileLease.TryAcquire(runtime, "owner.lock");
            if (family is null)
                return null;

            store = MacPrivateDirectory.OpenOrCreate(storePath);
            // Comparing device and inode rather than path strings catches two spellings, links or
            // aliases of the same folder, which would otherwise put both lock files in one
            // directory.
            if (runtime.Device == store.Device && runtime.Inode == store.Inode)
                throw new ArgumentException("Runtime discovery and store data require distinct directories.", nameof(storePath));
            storeLease = MacFileLease.TryAcquire(store, "store.lock");
            // Holding the family lock but not the store lock means another owner is live on this
            // store, so the caller gets an exception rather than the null that means "family
            // already owned".
            if (storeLease is null)
                throw new StoreInUseException();
            MacServiceOwner result = new(runtime, family, store, storeLease);
            // Nulling the locals hands ownership to the result so the finally block releases
            // nothing on success; on any throw it releases whatever was acquired, in reverse
            // order.
            runtime = null!;
            family = null;
            store = null!;
            storeLease = null;
            return result;
        }
        finally
        {
            storeLease?.Dispose();
            store?.Dispose();
            family?.Dispose();
            runtime?.Dispose();
        }
    }

    /// <summary>Allows only the platform endpoint to publish this owner's discovery entry.</summary>
    internal void ClaimEndpoint()
    {
        // The compare-exchange lets exactly one caller move the flag from 0 to 1; a second claim,
        // or any claim after a lock is lost, throws.
        if (!IsHeld || Interlocked.CompareExchange(ref endpointClaimed, 1, 0) != 0)
            throw new InvalidOperationException("A service owner can publish only one endpoint during its lifetime.");
    }

    /// <summary>Releases locks and closes directory handles in reverse order.</summary>
    public void Dispose()
    {
        // Nested try/finally blocks make sure every later release still runs when an earlier
        // Dispose throws, keeping the reverse order of acquisition.
        try { storeLease.Dispose(); }
        finally
        {
            try { StoreDirectory.Dispose(); }
            finally
            {
                try { familyLease.Dispose(); }
                finally { RuntimeDirectory.Dispose(); }
            }
        }
    }
}
