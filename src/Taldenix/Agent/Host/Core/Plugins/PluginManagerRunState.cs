using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Plugin;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Shared state for one initialisation and every watch incarnation based on that configuration.
/// Successful activations, recorded attempts and self-disables are all serialised by one private
/// gate.
/// </summary>
public sealed class PluginManagerRunState : IAsyncDisposable
{
    private readonly ChangeFeed<PluginCatalogChanged> catalogChanges;

    /// <summary>
    /// The initial catalog is revision 0 and not initialized, so the first commit that differs from
    /// it becomes revision 1.
    /// </summary>
    private PluginCatalogSnapshot catalog =
        new(0, false, false, ImmutableArray<PluginFamilySnapshot>.Empty,
            ImmutableArray<PluginDiscoveryProblem>.Empty);

    private System.Guid? publisher;
    private bool closed;
    private (System.Guid Id, System.Action Wake)? sessionsReadinessWake;

    private readonly object gate = new();

    private readonly ExtensionCrashSequence crashes;

    /// <summary>
    /// Self-disabled ids are compared ordinally, so ids differing only in case are distinct
    /// entries.
    /// </summary>
    private PluginManagerRunSnapshot current = new(
        ImmutableDictionary<CandidateKey, PluginActivationResult>.Empty,
        ImmutableDictionary.Create<string, string>(StringComparer.Ordinal));

    /// <summary>
    /// Continuations run asynchronously so code awaiting startup does not run inline inside
    /// FinishStartup.
    /// </summary>
    private readonly TaskCompletionSource startupFinished =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal PluginCatalogSnapshot Catalog
    {
        get { lock (gate) return catalog; }
    }

    public (long Revision, bool Initialized) PublishedCatalog
    {
        get { lock (gate) return (catalog.Revision, catalog.IsInitialized); }
    }

    /// <summary>
    /// Wakes the sessions manager after a candidate becomes externally eligible. Plugin Ready
    /// and self-disable/clear already have ordered record operations; this is deliberately a
    /// no-op before the sessions manager owns the Guid-keyed readiness registry.
    /// </summary>
    public void WakeSessionsReadiness()
    {
        Action? wake;
        // The callback is read under the gate but invoked outside it, so a wake that calls back
        // into this state cannot deadlock on the gate.
        lock (gate) wake = sessionsReadinessWake?.Wake;
        wake?.Invoke();
    }

    /// <summary>Lease-owns the one live manager's Guid wake callback on this shared run state.</summary>
    internal IDisposable OwnSessionsReadinessWake(Action wake)
    {
        ArgumentNullException.ThrowIfNull(wake);
        lock (gate)
        {
            // Only one owner at a time; a second manager must dispose the previous lease first.
            if (sessionsReadinessWake is not null)
                throw new InvalidOperationException("A manager still owns the readiness wake.");
            var id = System.Guid.NewGuid();
            sessionsReadinessWake = (id, wake);
            return new ReadinessWakeOwner(this, id);
        }
    }

    internal async ValueTask<IAsyncDisposable> SubscribeCatalogAsync(
        Func<PluginCatalogChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken) =>
        await catalogChanges.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    // Publication is single-owner. An admitted flush owns one live publisher from the first commit
    // through save/notify; a replacement must wait for dispose instead of overwriting or losing it.
    // The exception is scoped to this shared run state and cannot expose plugin internals.
    internal CatalogPublisher AcquireCatalogPublisher()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            if (publisher is not null)
                throw new InvalidOperationException("A manager still owns catalog publication.");
            var id = System.Guid.NewGuid();
            publisher = id;
            return new CatalogPublisher(this, id);
        }
    }

    // Equality by values: an unchanged projection is dropped by every manager, so no snapshot
    // or notifications flow on watch iterations over unchanged plugins.
    private PluginCatalogSnapshot? CommitCatalog(
        System.Guid id, PluginCatalogSnapshot next)
    {
        lock (gate)
        {
            if (closed || publisher != id || Equivalent(catalog, next)) return null;
            // Revision advances only when the content differs from the published snapshot, so a
            // stale or foreign publisher, a closed state or an equal projection leaves it
            // unchanged; checked makes an overflow throw instead of wrapping. Example: revision 4
            // plus a changed family commits as revision 5.
            var committed = next with { Revision = checked(catalog.Revision + 1) };
            catalog = committed;
            return committed;
        }
    }

    internal void NotifyCatalog(PluginCatalogSnapshot snapshot)
    {
        // The send is not awaited here, so callers do not wait for subscribers to run.
        catalogChanges.SendAsync(new PluginCatalogChanged(snapshot));
    }

    public async ValueTask DisposeAsync()
    {
        // Clearing the publisher under the gate makes every later commit return null, even from a
        // publisher still held.
        lock (gate)
        {
            closed = true;
            publisher = null;
        }
        await catalogChanges.CloseAsync();
    }

    // Revision is excluded; every plugin-owned catalog field, including both tool slices and
    // tool warnings, participates. Checking the records first makes each new field fail closed
    // unless the replacement is explicitly here.
    private static bool Equivalent(PluginCatalogSnapshot left, PluginCatalogSnapshot right) =>
        left with { Revision = right.Revision, Families = right.Families, Problems = right.Problems, CoreRoles = right.CoreRoles, ToolWarnings = right.ToolWarnings } == right
        && left.Problems.SequenceEqual(right.Problems)
        && left.ToolWarnings.SequenceEqual(right.ToolWarnings)
        && left.Families.Length == right.Families.Length
        && left.Families.Zip(right.Families).All((pair) => Equivalent(pair.First, pair.Second))
        && left.CoreRoles.Length == right.CoreRoles.Length
        && left.CoreRoles.Zip(right.CoreRoles).All((pair) => Equivalent(pair.First, pair.Second));

    private static bool Equivalent(CoreRoleSnapshot left, CoreRoleSnapshot right) =>
        left with { Candidates = right.Candidates } == right
        && left.Candidates.Length == right.Candidates.Length
        && left.Candidates.Zip(right.Candidates).All((pair) =>
            pair.First with
            {
                OtherRoles = pair.Second.OtherRoles,
                ToolDeclarations = pair.Second.ToolDeclarations
            } == pair.Second
            && pair.First.OtherRoles.SequenceEqual(pair.Second.OtherRoles)
            && Equivalent(pair.First.ToolDeclarations, pair.Second.ToolDeclarations));

    private static bool Equivalent(PluginFamilySnapshot left, PluginFamilySnapshot right) =>
        left with
        {
            Progress = right.Progress,
            Candidates = right.Candidates
        } == right
        && left.Progress.RequestInProgress == right.Progress.RequestInProgress
        && left.Progress.Generations.SequenceEqual(right.Progress.Generations)
        && left.Candidates.Length == right.Candidates.Length
        && left.Candidates.Zip(right.Candidates).All((pair) =>
            Equivalent(pair.First, pair.Second));

    private static bool Equivalent(
        PluginCandidateSnapshot left, PluginCandidateSnapshot right)
    {
        return left with
        {
            Problems = right.Problems,
            LastAttempt = right.LastAttempt,
            ToolDeclarations = right.ToolDeclarations
        } == right
        && left.Problems.SequenceEqual(right.Problems)
        && Equivalent(left.ToolDeclarations, right.ToolDeclarations)
        && ((left.LastAttempt is null && right.LastAttempt is null)
            || (left.LastAttempt is not null && right.LastAttempt is not null
                && left.LastAttempt with { Problems = right.LastAttempt.Problems }
                    == right.LastAttempt
                && left.LastAttempt.Problems.SequenceEqual(right.LastAttempt.Problems)));
    }

    private static bool Equivalent(
        PluginToolDeclarations left, PluginToolDeclarations right)
    {
        return left.Tools.Length == right.Tools.Length
            && left.Tools.Zip(right.Tools).All(pair =>
                pair.First with { ParameterNames = pair.Second.ParameterNames }
                    == pair.Second
                && pair.First.ParameterNames.SequenceEqual(pair.Second.ParameterNames))
            && left.Parameters.Count == right.Parameters.Count
            && left.Parameters.All(pair =>
                right.Parameters.TryGetValue(pair.Key, out var value)
                && value == pair.Value);
    }

    public PluginManagerRunState(PluginStartupOptions options)
    {
        catalogChanges = new("Catalog.Changed", "PluginManagerRunState", Log.Logger);
        crashes = new(options.ExtensionFirstRestartDelay, options.ExtensionSecondRestartDelay);
    }

    internal PluginManagerRunSnapshot Read() { lock (gate) return current; }

    // Initialisation publishes its decisions once at its end. A watch restart must see
    // them in the first snapshot, before the first correction is applied.
    internal PluginStartupSnapshot? Activated
    {
        get { lock (gate) return activated; }
    }

    // An activation is a completed startup snapshot or no activation at all; a
    // crash must not leave restarts with discovered candidates and absent link bits.
    internal void CompleteActivation(PluginStartupSnapshot startup)
    {
        lock (gate) activated = startup;
    }

    private PluginStartupSnapshot? activated;

    // Startup awaits discovery and apply decisions before returning, so this does
    // not launch a thing it waits for. Shutdown and tests wait for the settled run.
    internal Task StartupFinished => startupFinished.Task;

    /// <summary>
    /// TrySetResult makes repeated calls harmless; only the first completes the task.
    /// </summary>
    internal void FinishStartup() => startupFinished.TrySetResult();

    // Default arrays are normalised to empty; one entry then replaces the whole snapshot under
    // the single private gate.
    internal void Record(PluginActivationResult result)
    {
        // Default immutable arrays would throw on enumeration, so they are replaced with empty
        // arrays before storage.
        result = result with
        {
            Problems = result.Problems.IsDefault ? ImmutableArray<PluginDiscoveryProblem>.Empty : result.Problems,
            ContractWarnings = result.ContractWarnings.IsDefault ? ImmutableArray<string>.Empty : result.ContractWarnings
        };
        // SetItem replaces any earlier attempt for the same candidate, so only the latest attempt
        // per candidate is kept.
        lock (gate) current = current with { Attempts = current.Attempts.SetItem(result.Candidate, result) };
    }

    internal void SelfDisable(string id, string reason)
    {
        // A second self-disable for the same id overwrites the earlier reason.
        lock (gate) current = current with { SelfDisabled = current.SelfDisabled.SetItem(id, reason) };
    }

    internal bool ClearSelfDisabled(string id)
    {
        lock (gate)
        {
            // The result reports whether the id was present; removing an absent id is a no-op
            // apart from the snapshot swap.
            var had = current.SelfDisabled.ContainsKey(id);
            current = current with { SelfDisabled = current.SelfDisabled.Remove(id) };
            return had;
        }
    }

    internal void Ready(string id, System.DateTimeOffset now) => crashes.Ready(id, now);

    internal System.TimeSpan? Crash(string id, System.DateTimeOffset now) =>
        crashes.Crash(id, now);

    private sealed class ReadinessWakeOwner(PluginManagerRunState owner, System.Guid id) : IDisposable
    {
        public void Dispose()
        {
            lock (owner.gate)
            {
                // The id check keeps a stale lease from clearing a callback registered later by
                // another owner.
                if (owner.sessionsReadinessWake?.Id == id)
                    owner.sessionsReadinessWake = null;
            }
        }
    }

    internal sealed class CatalogPublisher(PluginManagerRunState owner, System.Guid id) : IDisposable
    {
        internal PluginCatalogSnapshot? Commit(PluginCatalogSnapshot next) =>
            owner.CommitCatalog(id, next);

        public void Dispose()
        {
            lock (owner.gate)
            {
                // Matching on id means disposing an old publisher never releases a newer one.
                if (owner.publisher == id)
                    owner.publisher = null;
            }
        }
    }
}

internal sealed record PluginManagerRunSnapshot(
    ImmutableDictionary<CandidateKey, PluginActivationResult> Attempts,
    ImmutableDictionary<string, string> SelfDisabled);
