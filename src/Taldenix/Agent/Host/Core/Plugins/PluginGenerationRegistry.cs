using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Owns every live plugin generation of this run: generations enter when they are prepared and
/// leave once their retirement has released them. Captures are copies, so callers may enumerate
/// them while generations come and go.
/// </summary>
public sealed class PluginGenerationRegistry : IChangeNotifier
{
    private readonly object gate = new();
    private readonly List<PluginHostedGeneration> owned = [];
    private readonly List<PluginHostedGeneration> failedPreparations = [];
    private ImmutableArray<AbandonedPluginGeneration> abandoned = [];
    private readonly Dictionary<PluginHostedGeneration, TaskCompletionSource<bool>> retirements = [];
    private readonly ChangeSignal changes = new(nameof(PluginGenerationRegistry));

    /// <summary>Signals when a generation joins or leaves the registry.</summary>
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) => changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>Identifies this process run, so records of an earlier run are told apart.</summary>
    internal Guid RunId { get; } = Guid.NewGuid();

    /// <summary>Generations whose retirement did not release them.</summary>
    internal ImmutableArray<AbandonedPluginGeneration> Abandoned { get { lock (gate) return abandoned; } }

    internal PluginHostedGeneration[] Capture() { lock (gate) return owned.ToArray(); }

    internal PluginGenerationRevision CaptureRevision() => PluginGenerationRevision.Capture(Capture());

    /// <summary>Takes a prepared generation into the run, joined to its core group when it fills a role.</summary>
    internal void Own(PluginHostedGeneration runtime, CoreInitializationGroup? coreInitialization)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        if (coreInitialization is not null)
        {
            coreInitialization.ValidateProvider(runtime);
            runtime.CoreInitialization = coreInitialization;
        }
        lock (gate)
        {
            if (owned.Any(item => ReferenceEquals(item, runtime) || item.Lifetime.GenerationId == runtime.Lifetime.GenerationId))
                throw new InvalidOperationException("The generation is already owned.");
            owned.Add(runtime);
        }
        changes.Send();
    }

    /// <summary>Keeps a generation whose preparation failed as evidence until its retirement ends.</summary>
    internal void RetainFailedPreparation(PluginHostedGeneration runtime)
    {
        lock (gate)
        {
            owned.Remove(runtime);
            if (!failedPreparations.Contains(runtime)) failedPreparations.Add(runtime);
        }
    }

    /// <summary>True when the caller is a generation of the plugin it would change, so the change reloads it.</summary>
    internal bool Reloads(PluginGenerationLifetime? caller, string pluginId)
        => caller is not null && string.Equals(caller.PluginId, pluginId, StringComparison.Ordinal)
            && Capture().Any(owner => ReferenceEquals(owner.Lifetime, caller));

    /// <summary>
    /// The package folder of the owned, unretired generation that is the given inference owner and
    /// fills the role; null when no such generation is live.
    /// </summary>
    internal string? EngineOwnerDirectory(InferenceGenerationIdentity owner, string roleId)
    {
        ArgumentNullException.ThrowIfNull(owner);
        return Capture().FirstOrDefault(item => !item.RetirementRequested && !item.Lifetime.IsFenced
            && item.Candidate.PluginId == owner.PluginId && item.Candidate.Version == owner.Version
            && item.Lifetime.GenerationId == owner.GenerationId && item.Lifetime.CoreRoleIds.Contains(roleId))?.PackageDirectory;
    }

    internal CoreInitializationGroup BeginCoreInitialization(CoreUpgradeLedger ledger, PluginPublicationState publication,
        Guid operationId, ImmutableArray<CoreRoleCandidate> effective)
        => new(this, publication, ledger, operationId, effective);

    /// <summary>Seals the group to exactly the cohort, each of which must still be owned.</summary>
    internal void SealCoreInitialization(CoreInitializationGroup group, PluginHostedGeneration[] cohort)
    {
        lock (gate)
        {
            if (cohort.Any(owner => !owned.Contains(owner)))
                throw new InvalidOperationException("Every core provider must be a live generation of this run.");
            group.Seal(cohort);
        }
    }

    /// <summary>Opens normal admission for the whole cohort at once, or for none of it.</summary>
    internal bool TryActivateCore(PluginHostedGeneration[] cohort)
    {
        lock (gate)
        {
            if (cohort.Any(owner => !owned.Contains(owner) || owner.RetirementRequested || owner.Lifetime.IsFenced))
                return false;
        }
        if (!PluginGenerationLifetime.TryEnableCoreEvents(cohort.Select(owner => owner.Lifetime).ToArray())) return false;
        // A promoted provider is a healthy parent for the generations that bind its role.
        foreach (PluginHostedGeneration owner in cohort) { owner.MarkHealthy(); owner.Lifetime.NotifyCoreEventsEnabled(); }
        return true;
    }

    /// <summary>Leases the published provider of a role, or null when none is admitted now.</summary>
    internal PluginBinding<T>.Lease? AcquireCoreService<T>(PluginPublicationState publication, string roleId) where T : class
    {
        PluginPublication current = publication.Current;
        if (!current.CoreServiceProviders.TryGetValue(roleId, out CoreServiceProvider? provider)
            || !current.Generations.TryGetValue(provider.Candidate.PluginId, out PublishedPluginGeneration? generation)
            || generation.GenerationId != provider.GenerationId
            || !generation.CoreServices.TryGetValue(roleId, out PublishedCoreService? service)
            || service is not PublishedCoreService<T> typed)
            return null;
        lock (gate)
        {
            if (!owned.Any(owner => owner.Lifetime.GenerationId == provider.GenerationId && !owner.RetirementRequested))
                return null;
        }
        return typed.Binding.Acquire();
    }

    internal Task<Task> BeginShutdownRetirementAsync(PluginHostedGeneration runtime) => BeginRetirementAsync(runtime, true, applicationShutdown: true);

    /// <summary>
    /// Starts the generation's retirement; the outer task ends once teardown has begun, the inner
    /// one once the generation is released and has left the registry. Without
    /// <paramref name="completeAfterQuiescence"/> the inner task does not wait for the unload watch.
    /// </summary>
    internal async Task<Task> BeginRetirementAsync(PluginHostedGeneration runtime, bool completeAfterQuiescence = true,
        bool applicationShutdown = false)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        Retirement(runtime);
        runtime.RequestRetirement(applicationShutdown);
        Task retired;
        try { retired = await runtime.BeginRetirementAsync(applicationShutdown).ConfigureAwait(false); }
        catch { Retired(runtime, false); throw; }
        return CompleteAsync(runtime, retired, completeAfterQuiescence);
    }

    /// <summary>
    /// Requests retirement of the live generations of the families, provided the registry still
    /// matches the revision the caller planned against; otherwise the caller replans.
    /// </summary>
    internal PluginRetirementBatch RequestRetirementBatch(IEnumerable<string> families, PluginGenerationRevision expected)
    {
        var ids = families.ToHashSet(StringComparer.Ordinal);
        lock (gate)
        {
            if (!PluginGenerationRevision.Capture(owned).RestrictTo(ids).EquivalentTo(expected.RestrictTo(ids)))
                throw new PluginTransitionReplanException();
            PluginHostedGeneration[] roots = [.. owned.Where(owner => ids.Contains(owner.Candidate.PluginId) && !owner.RetirementRequested)];
            foreach (PluginHostedGeneration root in roots)
                Retirement(root);
            // Every generation that hangs on a root, directly or through another, goes with it.
            var all = roots.ToHashSet();
            while (owned.FirstOrDefault(owner => !all.Contains(owner) && owner.Parents.Any(all.Contains)) is { } child)
                all.Add(child);
            return new(roots, [.. all]);
        }
    }

    /// <summary>
    /// Waits until the generation has left the registry: true when it retired, false when its
    /// retirement failed and it was abandoned.
    /// </summary>
    internal async Task<bool> WaitForRetirementAsync(PluginHostedGeneration runtime, CancellationToken cancellationToken = default)
    {
        Task<bool> retired;
        lock (gate)
        {
            if (!owned.Contains(runtime) && !retirements.ContainsKey(runtime)) return true;
            retired = Retirement(runtime).Task;
        }
        return await retired.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private TaskCompletionSource<bool> Retirement(PluginHostedGeneration runtime)
    {
        lock (gate)
        {
            if (!retirements.TryGetValue(runtime, out var retirement))
                retirements[runtime] = retirement = new(TaskCreationOptions.RunContinuationsAsynchronously);
            return retirement;
        }
    }

    private void Retired(PluginHostedGeneration runtime, bool retired)
    {
        TaskCompletionSource<bool>? retirement;
        lock (gate)
        {
            retirement = Retirement(runtime);
            retirements.Remove(runtime);
        }
        retirement.TrySetResult(retired);
        changes.Send();
    }

    internal async Task RetireAsync(PluginHostedGeneration runtime, bool completeAfterQuiescence = true)
        => await (await BeginRetirementAsync(runtime, completeAfterQuiescence).ConfigureAwait(false)).ConfigureAwait(false);

    private async Task CompleteAsync(PluginHostedGeneration runtime, Task retired, bool completeAfterQuiescence)
    {
        try
        {
            await retired.ConfigureAwait(false);
        }
        catch
        {
            lock (gate)
                abandoned = abandoned.Add(new AbandonedPluginGeneration(runtime.Candidate.PluginId, runtime.Candidate.Version,
                    runtime.Lifetime.GenerationId, runtime.Lifetime.RetirementPhase ?? "Release"));
            Retired(runtime, false);
            throw;
        }
        finally
        {
            runtime.ReleaseBindings();
        }
        lock (gate)
        {
            owned.Remove(runtime);
            failedPreparations.Remove(runtime);
        }
        Retired(runtime, true);
        if (completeAfterQuiescence && runtime.Collected is { } collected && !await collected.ConfigureAwait(false))
            lock (gate)
                abandoned = abandoned.Add(new AbandonedPluginGeneration(runtime.Candidate.PluginId, runtime.Candidate.Version,
                    runtime.Lifetime.GenerationId, "Unload"));
    }
}
