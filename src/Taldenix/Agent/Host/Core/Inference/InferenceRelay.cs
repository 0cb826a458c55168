/*
 * Tracks one active inference publication plus prepared candidates keyed by generation, all
 * guarded by a single lock. A generation is first prepared, then activated, after which Publish
 * swaps in newer revisions, and Withdraw retires it. A withdrawal either parks the generation back
 * among the candidates when replacing, or drops it and its waiters. WaitForActiveAsync lets
 * callers await the activation of a prepared generation. Waiters are completed or faulted after
 * the lock is released, and the change signal fires after each visible state change so subscribers
 * re-read Current and Availability.
 */
using Taldenix.Agent.Host.Engines;

using Serilog;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>A checked operation could not reach the generation host serving the requested engine.</summary>
public sealed class InferenceGenerationWithdrawnException(InferenceGenerationIdentity Generation)
    : InvalidOperationException(
        $"core.inference generation {Generation.GenerationId} was withdrawn before its host became available; the operation did not complete.")
{
    /// <summary>The generation that was withdrawn.</summary>
    public InferenceGenerationIdentity Generation { get; } = Generation;
}

/// <summary>
/// Publishes the latest inference module generation through Core's
/// change notification to every session. Cardinality is one (a Core
/// ships exactly one inference module); the latest published value
/// replaces any previous one, and every view sees it at its next
/// reconciliation.
/// </summary>
public sealed class InferenceRelay : IInferenceView, IInferencePublisher
{
    private readonly ChangeSignal signal;
    private readonly ILogger logger;
    private readonly object gate = new();
    private InferencePublication? active;
    /// <summary>
    /// Candidates that are not yet active. Activate promotes one of them and discards the rest.
    /// </summary>
    private readonly Dictionary<InferenceGenerationIdentity, InferencePublication> prepared = [];
    /// <summary>
    /// Pending WaitForActiveAsync callers per generation. An entry leaves only when its generation
    /// activates or is withdrawn without replacement.
    /// </summary>
    private readonly Dictionary<InferenceGenerationIdentity, List<TaskCompletionSource>> waiters = [];
    /// <summary>
    /// Starts at the enum's default value. Activate sets it to Active, and Withdraw of the active
    /// generation sets Replacing or Unavailable.
    /// </summary>
    private InferenceAvailability availability;

    public InferenceRelay(ILogger? logger = null)
    {
        this.logger = (logger ?? Log.Logger).ForContext<InferenceRelay>();
        signal = new(nameof(InferenceRelay), this.logger);
        Changes = new Notifier(signal);
    }

    /// <summary>Availability: inference is unavailable until a generation starts, during an upgrade, and while a host stays lost.</summary>
    public InferenceAvailability Availability
    {
        get
        {
            lock (gate)
            {
                return availability;
            }
        }
    }

    /// <summary>The latest operational inference generation, or <see langword="null"/>.</summary>
    public InferencePublication? Current
    {
        get
        {
            lock (gate)
            {
                return active;
            }
        }
    }

    /// <inheritdoc/>
    public IChangeNotifier Changes { get; }

    /// <inheritdoc/>
    public Task WaitForActiveAsync(InferenceGenerationIdentity generation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(generation);
        TaskCompletionSource? waiter;
        lock (gate)
        {
            // An already-active generation succeeds at once. A generation that is neither active
            // nor prepared fails immediately rather than waiting for an activation that cannot
            // come.
            if (active?.Generation == generation)
            {
                return Task.CompletedTask;
            }
            if (!prepared.ContainsKey(generation))
            {
                return Task.FromException(new InferenceGenerationWithdrawnException(generation));
            }
            // Asynchronous continuations keep awaiting callers from running inline on the thread
            // that calls Activate or Withdraw when the result is set.
            waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!waiters.TryGetValue(generation, out var registered))
            {
                waiters[generation] = registered = [];
            }
            registered.Add(waiter);
        }
        // Cancelling only abandons this caller's wait. The completion source stays registered
        // until its generation activates or is withdrawn.
        return waiter.Task.WaitAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public void Prepare(InferencePublication candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        lock (gate)
        {
            // Re-preparing a generation that is only prepared simply replaces the earlier
            // candidate.
            if (active?.Generation == candidate.Generation)
            {
                throw new InvalidOperationException("The active generation publishes; it does not prepare.");
            }

            prepared[candidate.Generation] = candidate;
        }
    }

    /// <inheritdoc/>
    public void Activate(InferenceGenerationIdentity generation)
    {
        ArgumentNullException.ThrowIfNull(generation);
        var completed = new List<TaskCompletionSource>();
        var withdrawn = new List<(InferenceGenerationIdentity Generation, List<TaskCompletionSource> Waiters)>();
        lock (gate)
        {
            // Activating the already-active generation is a no-op and sends no change signal.
            if (active?.Generation == generation)
            {
                return;
            }
            if (!prepared.Remove(generation, out var promoted))
            {
                throw new InvalidOperationException($"core.inference generation {generation.GenerationId} has no prepared publication.");
            }
            var replaced = active;
            if (replaced is not null)
            {
                logger.Warning("Inference generation {Next} activated while {Previous} was active",
                    generation, replaced.Generation);
            }
            // Every other candidate is discarded on promotion. For example, with A and B prepared,
            // Activate(B) removes A and faults A's waiters with the withdrawn exception.
            foreach (var unpromoted in prepared.Keys.ToArray())
            {
                prepared.Remove(unpromoted);
                if (waiters.Remove(unpromoted, out var abandoned))
                {
                    withdrawn.Add((unpromoted, abandoned));
                }
            }
            active = promoted;
            availability = InferenceAvailability.Active;
            if (waiters.Remove(generation, out var registered))
            {
                completed = registered;
            }
        }
        // Results are set outside the lock, so no continuation can run while the gate is held.
        foreach (var waiter in completed)
        {
            waiter.TrySetResult();
        }
        foreach (var (id, abandoned) in withdrawn)
        {
            foreach (var waiter in abandoned)
            {
                waiter.TrySetException(new InferenceGenerationWithdrawnException(id));
            }
        }
        signal.Send();
    }

    /// <inheritdoc/>
    public void Publish(InferencePublication publication)
    {
        ArgumentNullException.ThrowIfNull(publication);
        lock (gate)
        {
            var current = active;
            // Only the active generation may publish, and only with a strictly higher revision.
            // For example, if the active revision is 3, a publication with revision 3 is ignored
            // and one with revision 4 replaces it.
            if (current is null || current.Generation != publication.Generation)
            {
                logger.Warning("Ignored an inference publication from {Generation}, which is not active",
                    publication.Generation);
                return;
            }
            if (publication.Revision <= current.Revision)
            {
                logger.Warning("Ignored inference publication revision {Revision} after {Current}",
                    publication.Revision, current.Revision);
                return;
            }
            active = publication;
        }

        signal.Send();
    }

    /// <inheritdoc/>
    public void Withdraw(InferenceGenerationIdentity generation, bool replacing)
    {
        ArgumentNullException.ThrowIfNull(generation);
        List<TaskCompletionSource>? abandoned = null;
        var withdrew = false;
        lock (gate)
        {
            withdrew = active?.Generation == generation;
            if (withdrew)
            {
                if (replacing)
                {
                    // When replacing, the outgoing publication returns to the prepared set. Its
                    // waiters therefore stay pending, WaitForActiveAsync still accepts the
                    // generation, and a later Activate can restore it.
                    prepared[generation] = active!;
                }
                active = null;
                availability = replacing
                    ? InferenceAvailability.Replacing
                    : InferenceAvailability.Unavailable;
            }
            // Without replacement, the generation is dropped even if it was only prepared, and its
            // waiters are faulted. The signal is sent only if the active generation actually
            // changed.
            if (!replacing)
            {
                prepared.Remove(generation);
                waiters.Remove(generation, out abandoned);
            }
        }
        foreach (var waiter in abandoned ?? [])
        {
            waiter.TrySetException(new InferenceGenerationWithdrawnException(generation));
        }
        if (withdrew)
        {
            signal.Send();
        }
    }

    /// <summary>
    /// Exposes only subscription to the relay's signal; sending stays private to the relay.
    /// </summary>
    private sealed class Notifier(ChangeSignal signal) : IChangeNotifier
    {
        /// <inheritdoc/>
        public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
            Func<CancellationToken, ValueTask> callback,
            CancellationToken cancellationToken = default)
            => signal.SubscribeAsync(callback, cancellationToken);
    }
}
