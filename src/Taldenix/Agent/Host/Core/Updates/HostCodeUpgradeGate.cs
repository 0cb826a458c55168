namespace Taldenix.Agent.Host.Core.Updates;

/// <summary>Keeps a host upgrade from swapping code while any core holder is serving. A core lease is held while serving; a host upgrade takes the host lease with its id recorded, so it can later be asked whether this host holds the lease under that id. A host upgrade never proceeds while any core holder remains, and a core holder is refused entry while a host upgrade is in progress, so both can never hold their leases at once.</summary>
public sealed class HostCodeUpgradeGate
{
	private readonly Lock gate = new();
	private int coreHolders;
	private Guid? hostUpgrade;

	/// <summary>Takes a core lease, or reports that a host upgrade is installing and the caller must not serve.</summary>
	public bool TryEnterCore(out IDisposable? lease)
	{
		// The check and the increment share one lock scope so an upgrade cannot slip in between
		// them.
		using (gate.EnterScope())
		{
			if (hostUpgrade is not null)
			{
				lease = null;
				return false;
			}
			coreHolders++;
		}
		// The lease is built outside the lock; its release takes the lock again, and Lease makes
		// that release happen once.
		lease = new Lease(() =>
		{
			using (gate.EnterScope())
				coreHolders--;
		});
		return true;
	}

	/// <summary>Takes the host lease under an upgrade id while no core or host lease is held; the caller must not perform the host upgrade when this returns false.</summary>
	public bool TryEnterHost(Guid upgradeId, out IDisposable? lease)
	{
		// The empty id is refused because a held lease must be told apart by IsHostOwner from any
		// other upgrade.
		if (upgradeId == Guid.Empty)
			throw new ArgumentException("An upgrade id cannot be empty.", nameof(upgradeId));
		using (gate.EnterScope())
		{
			// A second upgrade is refused as well, so only one upgrade id is held at a time.
			if (coreHolders > 0 || hostUpgrade is not null)
			{
				lease = null;
				return false;
			}
			hostUpgrade = upgradeId;
		}
		lease = new Lease(() =>
		{
			// Clearing to null reopens the gate for both core holders and a later upgrade.
			using (gate.EnterScope())
				hostUpgrade = null;
		});
		return true;
	}

	/// <summary>Whether the host lease is currently held under the given upgrade id.</summary>
	public bool IsHostOwner(Guid upgradeId)
	{
		using (gate.EnterScope())
			return hostUpgrade is { } owner && owner == upgradeId;
	}

	/// <summary>One held lease; releasing is once-only, so disposing a lease twice cannot release it twice.</summary>
	private sealed class Lease(Action release) : IDisposable
	{
		private int released;

		public void Dispose()
		{
			// Exchange lets only the first of concurrent or repeated Dispose calls run the
			// release.
			if (Interlocked.Exchange(ref released, 1) == 0)
				release();
		}
	}
}
