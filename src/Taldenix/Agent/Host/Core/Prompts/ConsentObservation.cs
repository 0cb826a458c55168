/*
 * Holds the consent state of one key and fingerprint and pushes each change to subscribers through
 * a change feed. Update maps a decision to a state, raises the revision under the lock only when
 * the state differs, and sends the new snapshot after leaving the lock. DisposeAsync and Close
 * each set the closed flag once. Only DisposeAsync calls the remove callback, so whichever of the
 * two runs first decides whether the owner is told.
 */
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Prompts;

/// <summary>
/// The observation a broker gets for one question of one feature. Only the core creates these.
/// </summary>
public sealed class ConsentObservation : IConsentObservation, IAsyncDisposable
{
	private readonly Action<ConsentObservation> remove;
	private readonly object gate = new();
	private ConsentSnapshot current;
	private int closed;

	private readonly ChangeFeed<ConsentSnapshot> changes = new("Consent.Changed", "ConsentRecords", Log.Logger);

	/// <param name="remove">Takes this observation out of the manager once it is disposed.</param>
	internal ConsentObservation(ConsentKey key, string fingerprint, ConsentDecision decision, Action<ConsentObservation> remove)
	{
		Key = key;
		Fingerprint = fingerprint;
		this.remove = remove;
		current = new ConsentSnapshot(0, ToState(decision));
	}

	public ConsentKey Key { get; }

	public string Fingerprint { get; }

	public ConsentSnapshot Current { get { lock (gate) { return current; } } }

	/// <summary>
	/// Any decision other than Approved or Declined reads as Undecided.
	/// </summary>
	public static ConsentState ToState(ConsentDecision decision) => decision switch
	{
		ConsentDecision.Approved => ConsentState.Granted,
		ConsentDecision.Declined => ConsentState.Declined,
		_ => ConsentState.Undecided,
	};

	public Task<ConsentSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		return Task.FromResult(Current);
	}

	public async ValueTask<IPluginRegistration> SubscribeAsync(Func<ConsentSnapshot, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
		=> await changes.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

	public async ValueTask DisposeAsync()
	{
		if (Interlocked.Exchange(ref closed, 1) == 1)
		{
			return;
		}
		remove(this);
		await changes.CloseAsync().ConfigureAwait(false);
	}

	internal void Update(ConsentDecision decision)
	{
		var state = ToState(decision);
		ConsentSnapshot delivered;
		lock (gate)
		{
			// A repeated decision changes nothing: Approved at revision 1, then Approved again,
			// leaves revision 1 and sends nothing.
			if (Volatile.Read(ref closed) == 1 || current.State == state)
			{
				return;
			}
			delivered = current = new ConsentSnapshot(current.Revision + 1, state);
		}
		// Sent after the lock is released, so this call does not hold gate while subscribers run.
		changes.SendAsync(delivered);
	}

	internal void Close()
	{
		if (Interlocked.Exchange(ref closed, 1) == 1)
		{
			return;
		}
		_ = changes.CloseAsync().AsTask();
	}
}
