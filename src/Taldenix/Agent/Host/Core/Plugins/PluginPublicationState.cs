/*
 * Keeps one immutable PluginPublication snapshot that readers load without locking and that
 * writers replace wholesale while holding a single monitor. Each mutating method enters the gate
 * through BeginMutation, builds a new snapshot with a `with` expression, increments Revision with
 * overflow checking, and stores it with Volatile.Write. Disposing the returned Mutation releases
 * the gate and, if the revision moved, signals change subscribers. Publish checks that every
 * member of a generation carries that generation's plugin and generation identity, and the
 * withdraw methods remove exact members by identity. Publish, Withdraw and every change routed
 * through Replace recompute tool warnings and left-out tools in WithDeclarations.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The synchronized, copy-on-write publication registry.</summary>
public sealed class PluginPublicationState : IChangeNotifier
{
    /// <summary>
    /// Monitor that serializes all writers; readers never take it and rely on the volatile snapshot
    /// instead.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// The whole registry state, never modified in place: every change swaps in a new record, so a
    /// reader holding an old snapshot keeps a consistent view.
    /// </summary>
    private PluginPublication current = PluginPublication.Empty;
    /// <summary>
    /// Publication counter, raised only inside Publish under the gate and never lowered by
    /// withdrawals, so a plugin that is withdrawn and republished gets a higher number and is
    /// ordered after plugins that stayed published.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Signal raised by Mutation.Dispose after a critical section that changed the revision.
    /// </summary>
    private readonly ChangeSignal changes = new(nameof(PluginPublicationState));

    /// <summary>Replaces the tentative core-service selection with exact published providers.</summary>
    internal void SelectCoreServices(ImmutableArray<CoreServiceProvider> providers)
    {
        // A default ImmutableArray has no backing array and cannot be enumerated, so it is
        // rejected before the gate is taken.
        if (providers.IsDefault)
            throw new ArgumentException("Providers must be initialized.", nameof(providers));
        // The gate is held across validation and the write, so the checks below run against the
        // same snapshot that gets replaced.
        using (BeginMutation())
        {
            // Starts from the existing selection, so roles not named by these providers keep their
            // current providers.
            var builder = current.CoreServiceProviders.ToBuilder();
            foreach (var provider in providers)
            {
                // The generation and selected instance must identify the same
                // currently published provider.
                if (!current.Generations.TryGetValue(provider.Candidate.PluginId, out var generation)
                    || generation.Candidate != provider.Candidate || generation.GenerationId != provider.GenerationId
                    || generation.CoreServices.IsEmpty)
                    throw new InvalidOperationException(
                        "Core service selection requires an exact published provider generation.");
                // A provider is selected for every role its generation registers, not a chosen
                // subset.
                foreach (var (role, service) in generation.CoreServices)
                {
                    // A service whose IsRegistered flag is off is refused, even if its generation
                    // is still published.
                    if (!service.IsRegistered)
                        throw new InvalidOperationException("A retiring core service cannot be selected.");
                    // Selecting the same provider again for a role is allowed. A different
                    // provider fails until the current one is cleared by WithdrawCoreService or
                    // Withdraw.
                    if (builder.TryGetValue(role, out var existing) && existing != provider)
                        throw new InvalidOperationException(
                            $"Retire the current provider of '{role}' before selecting a replacement.");
                    // The builder is updated as it goes, so two providers in one call that claim
                    // the same role also fail the check above. Any throw leaves current untouched.
                    builder[role] = provider;
                }
            }
            // The builder only adds or overwrites, so an equal count plus equal pairs means
            // nothing changed. Returning here keeps the revision, and Mutation.Dispose then sends
            // no notification.
            if (builder.Count == current.CoreServiceProviders.Count && builder.All(pair =>
                    current.CoreServiceProviders.TryGetValue(pair.Key, out var currentProvider) &&
                    currentProvider == pair.Value))
                return;
            // `checked` makes a revision overflow throw before the write rather than wrap.
            Volatile.Write(ref current, current with
            {
                Revision = checked(current.Revision + 1),
                CoreServiceProviders = builder.ToImmutable()
            });
        }
    }

    /// <summary>Resolves one exact role in a single immutable publication snapshot.</summary>
    internal PluginBinding<T>? ResolveCoreService<T>(string roleId)
        where T : class
    {
        // Reads the snapshot once, so the provider lookup and the generation check cannot see two
        // different publications.
        var snapshot = Current;
        return snapshot.CoreServiceProviders.TryGetValue(roleId, out var provider)
            ? ResolveCoreService<T>(snapshot, roleId, provider)
            : null;
    }

    /// <summary>Resolves one role from the same immutable snapshot that selected its provider.</summary>
    internal static PluginBinding<T>? ResolveCoreService<T>(
        PluginPublication snapshot,
        string roleId,
        CoreServiceProvider provider)
        where T : class
    {
        // The selected instance identity must still match its exact generation.
        if (!snapshot.Generations.TryGetValue(provider.Candidate.PluginId, out var generation)
            || generation.Candidate != provider.Candidate || generation.GenerationId != provider.GenerationId
            || !generation.CoreServices.TryGetValue(roleId, out var service))
            return null;
        // Yields null when the registered service was published for a different T, instead of
        // throwing.
        return (service as PublishedCoreService<T>)?.Binding;
    }

    /// <summary>
    /// Completes synchronously; the token is checked only once, before the snapshot is read.
    /// </summary>
    public Task<PluginPublication> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The returned snapshot is immutable, so callers may hold it while later publications
        // replace current.
        return Task.FromResult(Current);
    }

    /// <summary>
    /// Lock-free read for the many readers; Volatile.Read pairs with the Volatile.Write in each
    /// mutation.
    /// </summary>
    internal PluginPublication Current => Volatile.Read(ref current);

    /// <summary>
    /// Subscription is delegated to the change signal, which Mutation.Dispose triggers.
    /// </summary>
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) =>
        changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>
    /// The caller must dispose the returned Mutation on the same thread, because Monitor.Exit
    /// requires the owning thread.
    /// </summary>
    internal Mutation BeginMutation()
    {
        Monitor.Enter(gate);
        // The revision at entry is the baseline Dispose compares against to decide whether to
        // notify.
        return new Mutation(this, current.Revision);
    }

    /// <summary>Publishes or replaces the immutable parsed core settings snapshot.</summary>
    internal void PublishCore(Taldenix.Agent.Host.Core.Settings.PreparedSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Core settings may only be published under this fixed owner ID.
        if (settings.Definition.PluginId != "agent-ds.core")
            throw new ArgumentException("Core publication requires the reserved settings owner.", nameof(settings));
        using var _ = BeginMutation();
        // Only the identical instance counts as unchanged. An equal but distinct settings object
        // still produces a new revision.
        if (ReferenceEquals(current.CoreSettings, settings)) return;
        Volatile.Write(ref current, current with { Revision = checked(current.Revision + 1), CoreSettings = settings });
    }

    /// <summary>Atomically publishes the already-complete immutable generation.</summary>
    internal void Publish(PublishedPluginGeneration generation)
    {
        // These checks run before the gate is taken, so invalid input never blocks other writers.
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(generation.Candidate);
        ArgumentNullException.ThrowIfNull(generation.Settings);
        // Plugin publication cannot occupy the reserved core identity.
        if (!PluginIdSyntax.IsValid(generation.Candidate.PluginId) || generation.GenerationId == Guid.Empty ||
            generation.Candidate.PluginId != generation.Settings.Definition.PluginId)
            throw new ArgumentException("Publication requires a nonempty generation and matching plugin settings identity.", nameof(generation));
        // The gate is entered before the member checks because tool sources are snapshotted below,
        // and each snapshot must match what is stored.
        using var _ = BeginMutation();
        // The attachment intent belongs to this exact publication; its
        // generation and plugin identities cannot be transferred.
        if (generation.Attachments is not null &&
            (generation.Attachments.PluginId != generation.Candidate.PluginId ||
             generation.Attachments.GenerationId != generation.GenerationId))
            throw new ArgumentException("Published attachment intent must belong to this generation.", nameof(generation));
        // Response hooks, when present, must be registered by this generation.
        if (generation.Responses is not null &&
            (generation.Responses.PluginId != generation.Candidate.PluginId ||
             generation.Responses.GenerationId != generation.GenerationId || !generation.Responses.IsRegistered))
            throw new ArgumentException("Published response hooks must belong to this generation.", nameof(generation));
        // Each member's key must match its declaration identity and this generation.
        foreach (var (key, surface) in generation.Surfaces)
            if (key != surface.Declaration.Id || surface.PluginId != generation.Candidate.PluginId ||
                surface.GenerationId != generation.GenerationId || !surface.IsRegistered)
                throw new ArgumentException("Published surfaces must be registered by this generation.", nameof(generation));
        // Commands follow the same rule as surfaces: the map key must equal the declaration ID,
        // and the command must be registered by this generation.
        foreach (var (key, command) in generation.Commands)
            if (key != command.Declaration.Id || command.PluginId != generation.Candidate.PluginId ||
                command.GenerationId != generation.GenerationId || !command.IsRegistered)
                throw new ArgumentException("Published commands must be registered by this generation.", nameof(generation));
        // Instruction handlers are keyed by their own Id rather than a declaration.
        foreach (var (key, instruction) in generation.Instructions)
            if (key != instruction.Id || instruction.PluginId != generation.Candidate.PluginId ||
                instruction.GenerationId != generation.GenerationId || !instruction.IsRegistered)
                throw new ArgumentException("Published instruction handlers must be registered by this generation.", nameof(generation));
        // foreach evaluates generation.ToolSources once, so reassigning generation inside the loop
        // does not disturb the enumeration. SetItem only replaces values under existing keys.
        foreach (var (key, source) in generation.ToolSources)
        {
            // Replace each source with its frozen immutable snapshot.
            var snapshot = source.Owner.Snapshot();
            // The frozen snapshot is checked instead of the live owner, so the identity that is
            // verified is the one that gets published.
            if (key != snapshot.Declaration.Id || snapshot.PluginId != generation.Candidate.PluginId ||
                snapshot.GenerationId != generation.GenerationId)
                throw new ArgumentException("Published tool sources must belong to this generation.", nameof(generation));
            // Each pass replaces one source with its snapshot, so the stored generation holds only
            // snapshots.
            generation = generation with { ToolSources = generation.ToolSources.SetItem(key, snapshot) };
        }
        // Static tools must be registered by this generation under their own identity.
        foreach (var (key, tool) in generation.Tools)
            if (tool.Identity != new PluginToolIdentity(generation.Candidate.PluginId, null, null, key) ||
                tool.GenerationId != generation.GenerationId || !tool.IsRegistered)
                throw new ArgumentException("Published static tools must be registered by this generation.", nameof(generation));
        // This runs after the snapshot replacement. Help is accepted only for a source in this
        // same generation, keyed by that source's ID.
        foreach (var (key, help) in generation.ToolHelp)
            if (key != help.SourceId || !generation.ToolSources.ContainsKey(key) || !help.IsRegistered)
                throw new ArgumentException("Published tool help must be registered by this generation for one of its sources.", nameof(generation));
        // Core services are keyed by their contract's role ID, which SelectCoreServices and
        // ResolveCoreService look up.
        foreach (var (key, service) in generation.CoreServices)
            if (key != service.Contract.RoleId || service.PluginId != generation.Candidate.PluginId ||
                service.GenerationId != generation.GenerationId || !service.IsRegistered)
                throw new ArgumentException("Published core services must be registered by this generation.", nameof(generation));
        // One slot per plugin: the previous generation must be withdrawn
        // before its replacement is published.
        if (current.Generations.ContainsKey(generation.Candidate.PluginId))
            throw new InvalidOperationException(
                "Withdraw the previous generation before publishing its replacement.");
        // The copy keeps the caller's instance out of the registry, so assigning Sequence does not
        // change an object the caller still holds.
        // The order is assigned only inside this publication's exclusive gate, so
        // no other publication can interleave or reuse a sequence number.
        var published = generation with { Sequence = ++sequence };
        // Declarations are recomputed with the new generation included, so its tools take part in
        // warnings in Sequence order.
        Volatile.Write(ref current, WithDeclarations(current with
        {
            Revision = checked(current.Revision + 1),
            Generations = current.Generations.Add(published.Candidate.PluginId, published)
        }));
    }

    /// <summary>Removes one exact core service from its generation.</summary>
    internal void WithdrawCoreService(string pluginId, Guid generationId, string roleId)
    {
        // A stale generation ID or an unknown role returns without a new revision, so a late
        // withdrawal cannot touch a newer generation.
        using var _ = BeginMutation();
        if (!current.Generations.TryGetValue(pluginId, out var generation) ||
            generation.GenerationId != generationId ||
            !generation.CoreServices.ContainsKey(roleId)) return;
        // Replace increments the revision and recomputes declarations. The selection write below
        // adds no second increment, but Dispose still sees the change.
        Replace(generation with { CoreServices = generation.CoreServices.Remove(roleId) });
        // Concurrency guard: only clear the aggregate selection if it still
        // identifies the provider whose exact service was retired here.
        if (current.CoreServiceProviders.TryGetValue(roleId, out var provider) &&
            provider.GenerationId == generationId && provider.Candidate.PluginId == pluginId)
            Volatile.Write(ref current, current with
            {
                CoreServiceProviders = current.CoreServiceProviders.RemoveRange(
                    current.CoreServiceProviders.Where(pair =>
                        pair.Value.GenerationId == generationId && pair.Value.Candidate.PluginId == pluginId)
                        .Select(pair => pair.Key))
            });
    }

    /// <summary>Removes one exact surface from its generation.</summary>
    internal void WithdrawSurface(string pluginId, Guid generationId, string surfaceId)
    {
        // Exact-identity withdrawal: plugin, generation and surface must all match, or nothing
        // changes.
        using var _ = BeginMutation();
        if (!current.Generations.TryGetValue(pluginId, out var generation) ||
            generation.GenerationId != generationId || !generation.Surfaces.ContainsKey(surfaceId)) return;
        // Goes through Replace, so tool declarations are recomputed even though surfaces do not
        // feed them.
        Replace(generation with { Surfaces = generation.Surfaces.Remove(surfaceId) });
    }

    /// <summary>Retires one exact static tool without changing its siblings.</summary>
    internal void WithdrawTool(string pluginId, Guid generationId, string toolId)
    {
        // A mismatched generation ID leaves a newer generation's tool in place.
        using var _ = BeginMutation();
        if (!current.Generations.TryGetValue(pluginId, out var generation) ||
            generation.GenerationId != generationId || !generation.Tools.ContainsKey(toolId)) return;
        // Removing the tool through Replace lets WithdrawTool drop it from declarations and
        // warnings as well.
        Replace(generation with { Tools = generation.Tools.Remove(toolId) });
    }

    /// <summary>Retires one exact dynamic tool source.</summary>
    internal void WithdrawToolSource(string pluginId, Guid generationId, string sourceId)
    {
        // Only the named source is removed; its tool help stays until WithdrawToolHelp removes it.
        using var _ = BeginMutation();
        if (!current.Generations.TryGetValue(pluginId, out var generation) ||
            generation.GenerationId != generationId || !generation.ToolSources.ContainsKey(sourceId)) return;
        // The source's dynamic tools disappear from the recomputed declarations together with it.
        Replace(generation with { ToolSources = generation.ToolSources.Remove(sourceId) });
    }

    /// <summary>Withdraws one exact dynamic source's tool help.</summary>
    internal void WithdrawToolHelp(string pluginId, Guid generationId, string sourceId)
    {
        // Tool help is keyed by source ID, the same key used for tool sources.
        using var _ = BeginMutation();
        if (!current.Generations.TryGetValue(pluginId, out var generation) ||
            generation.GenerationId != generationId || !generation.ToolHelp.ContainsKey(sourceId)) return;
        // Help is not a tool declaration, but Replace still recomputes declarations and increments
        // the revision.
        Replace(generation with { ToolHelp = generation.ToolHelp.Remove(sourceId) });
    }

    /// <summary>Replaces one exact source's snapshot while it remains published.</summary>
    internal void RefreshToolSource(PublishedPluginToolProducer source)
    {
        // A source that is no longer published, or that belongs to another generation, is ignored
        // silently.
        using var _ = BeginMutation();
        if (!current.Generations.TryGetValue(source.PluginId, out var generation) ||
            generation.GenerationId != source.GenerationId ||
            !generation.ToolSources.ContainsKey(source.Declaration.Id)) return;
        // Unlike Publish, the given producer is stored as passed, without calling Snapshot.
        Replace(generation with { ToolSources = generation.ToolSources.SetItem(source.Declaration.Id, source) });
    }

    /// <summary>
    /// Caller must hold the gate. SetItem overwrites the plugin's single slot with the edited
    /// generation.
    /// </summary>
    private void Replace(PublishedPluginGeneration generation)
    {
        // Keyed by plugin ID, so the edited generation takes the slot of the one it came from.
        var replacement = current.Generations.SetItem(generation.Candidate.PluginId, generation);
        Volatile.Write(ref current, WithDeclarations(current with
        {
            Revision = checked(current.Revision + 1),
            Generations = replacement
        }));
    }

    /// <summary>Derives the publication's tool warnings and left-out tools from its
    /// registered generations, in publication order: static tools first, then each
    /// source's dynamic tools.  Called from every declaration-changing mutation
    /// under the gate.</summary>
    private static PluginPublication WithDeclarations(PluginPublication publication)
    {
        // Parallel lists: declared[i] always describes resolved[i], which lets the Kept flags map
        // back to tools below.
        var resolved = new List<PublishedPluginTool>();
        var declared = new List<DeclaredTool>();
        // Ordering by Sequence makes earlier-published plugins come first in the list passed to
        // the rule check.
        foreach (var generation in publication.Generations.Values.OrderBy(item => item.Sequence))
        {
            // Ordinal key order makes the result independent of the hash order of the immutable
            // dictionaries.
            foreach (var tool in generation.Tools.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                         .Select(pair => pair.Value))
            {
                resolved.Add(tool);
                // Static tools are always listed and never runtime, and have no scope.
                declared.Add(Declare(tool, generation, listed: true, runtime: false, scope: null));
            }
            foreach (var source in generation.ToolSources.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                         .Select(pair => pair.Value))
                foreach (var instance in source.Instances.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                             .Select(pair => pair.Value))
                {
                    // Dynamic members carry their binding's scope as the
                    // reserved-name partition, so same-named members of
                    // different scopes never collide.
                    var scope = instance.Scope.Kind == Taldenix.Agent.Sdk.ToolSourceScopeKind.Global
                        ? null
                        : $"{instance.Scope.Kind}:{instance.Scope.OwnerId}";
                    // Listed membership comes from the source declaration's tool
                    // list; runtime membership from its runtime-tools flag.
                    foreach (var (toolId, tool) in instance.Tools.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    {
                        // Added in the same order as the declaration below, preserving the index
                        // pairing.
                        resolved.Add(tool);
                        declared.Add(Declare(tool, generation,
                            listed: source.Declaration.Tools.Contains(toolId, StringComparer.Ordinal),
                            runtime: source.Declaration.RuntimeTools,
                            scope: scope));
                    }
                }
        }
        // The outcome's Kept flags are read by the same index as the declared list.
        var outcome = ToolDeclarationRules.Check(declared, ToolDeclarationRules.ReservedNames);
        // Only the warnings and left-out tools are replaced; the caller sets Revision and
        // Generations.
        return publication with
        {
            ToolWarnings = outcome.Warnings,
            LeftOutTools = [.. resolved.Where((_, index) => !outcome.Kept[index])],
        };
    }

    /// <summary>One resolved tool in its manifest role.</summary>
    private static DeclaredTool Declare(
        PublishedPluginTool tool, PublishedPluginGeneration generation, bool listed,
        bool runtime, string? scope) =>
        new(tool.Identity.PluginId, tool.Identity.ToolId, tool.Definition.Description,
            tool.ParameterNames, generation.ToolParameters, listed, runtime)
        { Scope = scope };

    /// <summary>Removes one exact command from its generation.</summary>
    internal void WithdrawCommand(string pluginId, Guid generationId, string commandId)
    {
        // Commands do not feed tool declarations, so this writes directly without
        // WithDeclarations.
        using var _ = BeginMutation();
        if (!current.Generations.TryGetValue(pluginId, out var generation) ||
            generation.GenerationId != generationId ||
            !generation.Commands.ContainsKey(commandId)) return;
        // The revision still increments, so subscribers are notified on dispose.
        Volatile.Write(ref current, current with
        {
            Revision = checked(current.Revision + 1),
            Generations = current.Generations.SetItem(pluginId, generation with
            { Commands = generation.Commands.Remove(commandId) })
        });
    }

    /// <summary>Removes one exact instruction handler from its generation.</summary>
    internal void WithdrawInstruction(string pluginId, Guid generationId, string handlerId)
    {
        // Like WithdrawCommand, this skips recomputing declarations because instruction handlers
        // are not tools.
        using var _ = BeginMutation();
        if (!current.Generations.TryGetValue(pluginId, out var generation) ||
            generation.GenerationId != generationId ||
            !generation.Instructions.ContainsKey(handlerId)) return;
        // Removes only the named handler, leaving the rest of the generation in place.
        Volatile.Write(ref current, current with
        {
            Revision = checked(current.Revision + 1),
            Generations = current.Generations.SetItem(pluginId, generation with
            { Instructions = generation.Instructions.Remove(handlerId) })
        });
    }

    /// <summary>Atomically removes an exact generation and its core-service selections.</summary>
    internal bool Withdraw(string pluginId, Guid generationId)
    {
        // Argument checks happen before the gate is taken.
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        if (generationId == Guid.Empty)
            throw new ArgumentException("A generation ID cannot be empty.", nameof(generationId));
        using var _ = BeginMutation();
        // A stale generation ID returns false and leaves a newer generation of the same plugin
        // published.
        if (!current.Generations.TryGetValue(pluginId, out var generation) ||
            generation.GenerationId != generationId) return false;
        var remainingGenerations = current.Generations.Remove(pluginId);
        // The generation and its core-service selections vanish in one snapshot, so readers never
        // see a selection whose generation is gone.
        Volatile.Write(ref current, WithDeclarations(current with
        {
            Revision = checked(current.Revision + 1),
            Generations = remainingGenerations,
            CoreServiceProviders = current.CoreServiceProviders.RemoveRange(
                current.CoreServiceProviders.Where(pair =>
                    pair.Value.GenerationId == generationId && pair.Value.Candidate.PluginId == pluginId)
                    .Select(pair => pair.Key))
        }));
        // True tells the caller this exact generation was the one removed.
        return true;
    }

    /// <summary>Publishes a valid manifest layout for exactly one candidate.</summary>
    internal void PublishStartupLayout(Taldenix.Agent.Plugin.CandidateKey candidate,
                                       PluginStartupLayoutBlueprint layout)
    {
        // The candidate is checked before the layout, so a malformed key fails first.
        RequireLayoutCandidate(candidate);
        ArgumentNullException.ThrowIfNull(layout);
        if (candidate.PluginId != layout.PluginId || candidate.Version != layout.Version ||
            layout.Surfaces.IsDefault)
            throw new ArgumentException("Startup layout must describe the exact candidate's manifest.", nameof(layout));
        // Reservations are keyed by plugin ID: a new version or source for the same plugin
        // replaces the old reservation.
        using var _ = BeginMutation();
        var existing = current.StartupLayout;
        // SingleOrDefault relies on the filter below keeping at most one reservation per plugin.
        var existingCandidate = existing.Candidates.SingleOrDefault(item => item.Candidate.PluginId == candidate.PluginId);
        // An unchanged layout, or an empty one for an absent candidate,
        // publishes no new revision.
        if (existingCandidate?.Candidate == candidate && existingCandidate.Layout == layout ||
            existingCandidate is null && layout.Surfaces.IsEmpty) return;
        // Dropping the old reservation and then skipping the append when Surfaces is empty turns
        // an empty layout into a withdrawal of the plugin's reservation.
        var reservations = existing.Candidates.Where(item => item.Candidate.PluginId != candidate.PluginId);
        if (!layout.Surfaces.IsEmpty)
            reservations = reservations.Append(new PluginStartupLayoutReservation(candidate, layout));
        // The layout plan has its own revision, separate from the publication revision that
        // SetStartupLayout also increments.
        SetStartupLayout(new StartupLayoutPlan(checked(existing.Revision + 1),
            [.. reservations.OrderBy(item => item.Candidate.PluginId, StringComparer.Ordinal)]));
    }

    /// <summary>Withdraws only the exact candidate reservation.</summary>
    internal bool WithdrawStartupLayout(Taldenix.Agent.Plugin.CandidateKey candidate)
    {
        // Validates the candidate key exactly as PublishStartupLayout does.
        RequireLayoutCandidate(candidate);
        using var _ = BeginMutation();
        var existing = current.StartupLayout;
        // Matches the full candidate key, so a reservation for another version or source of the
        // same plugin stays, and the method returns false.
        if (!existing.Candidates.Any(item => item.Candidate == candidate)) return false;
        SetStartupLayout(new StartupLayoutPlan(checked(existing.Revision + 1),
            [.. existing.Candidates.Where(item => item.Candidate != candidate)]));
        return true;
    }

    /// <summary>
    /// Caller must hold the gate; this is the only place StartupLayout is written.
    /// </summary>
    private void SetStartupLayout(StartupLayoutPlan plan)
    {
        Volatile.Write(ref current, current with
        {
            Revision = checked(current.Revision + 1),
            StartupLayout = plan
        });
    }

    /// <summary>
    /// Shared key validation for both layout methods.
    /// </summary>
    private static void RequireLayoutCandidate(Taldenix.Agent.Plugin.CandidateKey candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        if (!PluginIdSyntax.IsValid(candidate.PluginId))
            throw new ArgumentException("Startup layout requires a non-reserved plugin identity.", nameof(candidate));
        // Called only so that an unparsable version throws; the parsed value is discarded.
        Taldenix.Agent.Sdk.PluginVersion.Parse(candidate.Version);
        // The source location must be non-blank as well.
        ArgumentException.ThrowIfNullOrWhiteSpace(candidate.SourceLocation);
    }

    /// <summary>Defers a publication notification until its critical section exits.</summary>
    internal sealed class Mutation : IDisposable
    {
        /// <summary>
        /// The registry whose gate this mutation holds.
        /// </summary>
        private readonly PluginPublicationState owner;
        /// <summary>
        /// Revision captured when the gate was entered.
        /// </summary>
        private readonly long revision;
        /// <summary>
        /// Guards against releasing the monitor twice if Dispose is called again.
        /// </summary>
        private bool disposed;

        public Mutation(PluginPublicationState owner, long revision)
        {
            this.owner = owner;
            this.revision = revision;
        }

        /// <summary>
        /// Reads the owner's snapshot with the same volatile read as the registry itself.
        /// </summary>
        internal PluginPublication Current => Volatile.Read(ref owner.current);

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Compared while the gate is still held, so another writer cannot move the revision
            // first.
            var changed = owner.current.Revision != revision;
            // Released before sending, so subscriber callbacks run without the registry lock.
            Monitor.Exit(owner.gate);
            // The monitor is reentrant. In a nested mutation the inner dispose still owns the gate
            // and sends nothing, and the outer dispose reports the change against its own earlier
            // baseline.
            if (changed && !Monitor.IsEntered(owner.gate)) owner.changes.Send();
        }
    }
}
