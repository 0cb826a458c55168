using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Owns every live plugin generation of this run: generations enter when they are prepared and
/// leave once their retirement has released them. Captures are copies, so callers may enumerate
/// them while generations come and go.
/// </summary>
public sealed class PluginGenerationRegistry
{
    private readonly object gate = new();
    private readonly List<PluginHostedGeneration> owned = [];
    private readonly List<PluginHostedGeneration> failedPreparations = [];
    private ImmutableArray<AbandonedPluginGeneration> abandoned = [];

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
        foreach (PluginHostedGeneration owner in cohort) owner.Lifetime.NotifyCoreEventsEnabled();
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
        runtime.RequestRetirement(applicationShutdown);
        Task retired = await runtime.BeginRetirementAsync(applicationShutdown).ConfigureAwait(false);
        return CompleteAsync(runtime, retired, completeAfterQuiescence);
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
        if (completeAfterQuiescence && runtime.Collected is { } collected && !await collected.ConfigureAwait(false))
            lock (gate)
                abandoned = abandoned.Add(new AbandonedPluginGeneration(runtime.Candidate.PluginId, runtime.Candidate.Version,
                    runtime.Lifetime.GenerationId, "Unload"));
    }
}
