/*
 * Tracks the session-store locks this process holds, keyed by the device and inode that
 * ISessionStoreLocks reports, so different paths to one physical directory share a single lease.
 * AcquireDirectories takes leases, RequireOwned and CanonicalOwnedDirectory check them before
 * SQLite is opened, and ReleaseAll or Dispose give them all back. Every member serializes on one
 * gate.
 */
using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Owns one process's session-store database ownership.</summary>
public sealed class SessionStoreOwnership(ISessionStoreLocks locks) : IDisposable
{
    private readonly Lock gate = new();
    private readonly Dictionary<(long Device, ulong Inode), ISessionStoreLease> leases = [];
    private bool closed;

    internal void RequireOwned(string directory)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            var identity = locks.Identify(directory);
            if (!leases.ContainsKey(identity.Key))
            {
                throw new InvalidOperationException("Session-store ownership must be acquired before opening SQLite.");
            }
        }
    }

    internal string CanonicalOwnedDirectory(string directory)
    {
        lock (gate)
        {
            // This re-enters the gate on the same thread, which Lock allows; the path returned is
            // the one stored with the lease, not necessarily the path passed in.
            RequireOwned(directory);
            return leases[locks.Identify(directory).Key].Identity.Directory;
        }
    }

    internal void ReleaseAll()
    {
        lock (gate)
        {
            // Unlike Dispose, this throws once the object is closed, and it leaves the object
            // usable for later acquisitions.
            ObjectDisposedException.ThrowIf(closed, this);
            foreach (var lease in leases.Values)
            {
                lease.Dispose();
            }
            leases.Clear();
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (closed)
            {
                return;
            }
            foreach (var lease in leases.Values)
            {
                lease.Dispose();
            }
            leases.Clear();
            closed = true;
        }
    }

    /// <summary>
    /// Takes the store lock of each directory not yet held and returns each one's physical
    /// directory, in the order given; a directory already held is not locked twice.
    /// </summary>
    internal IReadOnlyList<string> AcquireDirectories(params string[] directories)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            var held = new List<string>(directories.Length);
            foreach (var directory in directories)
            {
                var identity = locks.Identify(directory);
                if (!leases.ContainsKey(identity.Key))
                {
                    // If Acquire throws part way through, leases taken earlier in this same call
                    // stay held until they are released.
                    leases[identity.Key] = locks.Acquire(identity);
                }
                held.Add(CanonicalHeldDirectory(identity));
            }
            return held;
        }
    }

    private string CanonicalHeldDirectory(SessionStoreIdentity identity) => leases[identity.Key].Identity.Directory;
}
