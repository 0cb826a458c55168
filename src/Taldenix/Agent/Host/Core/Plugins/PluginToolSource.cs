/*
 * Gives one plugin generation a broker that publishes, updates and withdraws named dynamic-tool
 * sources and display groups, and captures what it holds in an immutable producer record. Group
 * and removal calls enter the publication state's mutation scope, check that the broker is neither
 * disposed nor fenced, swap an immutable dictionary, and then pass a fresh snapshot to
 * RefreshToolSource. Bind attaches the host binding after construction. Retirement revokes every
 * held tool, clears both dictionaries and withdraws that binding. Group input is checked against
 * fixed size limits and copied before it is stored.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// An immutable producer snapshot.
/// </summary>
internal sealed record PublishedPluginToolProducer(
    PluginToolSource Owner,
    PluginToolSourceDeclaration Declaration,
    string PluginId,
    Guid GenerationId,
    ImmutableDictionary<string, PublishedPluginToolInstance> Instances)
{
    /// <summary>
    /// Defaults to an empty ordinal dictionary, so a record built without an initializer has no
    /// groups; Snapshot sets it from the broker's current groups.
    /// </summary>
    internal ImmutableDictionary<string, ToolSourceGroupSnapshot> Groups { get; init; } =
        ImmutableDictionary.Create<string, ToolSourceGroupSnapshot>(StringComparer.Ordinal);
}

/// <summary>
/// One loaded generation's authority to publish named dynamic-tool sources. Bind,
/// Snapshot, mutators and disposal synchronise through the publication state.
/// </summary>
internal sealed partial class PluginToolSource : IPluginToolSourceRegistration
{
    /// <summary>
    /// These limits are enforced by ValidateLabel, CopyFacts and CopyGroup; for example, a
    /// 65-character label or a group with 17 actions throws ArgumentException.
    /// </summary>
    internal const int MaxLabelLength = 64;
    internal const int MaxValueLength = 512;
    internal const int MaxSummaryFacts = 16;
    internal const int MaxDetailSections = 8;
    internal const int MaxSectionFacts = 32;
    internal const int MaxGroupActions = 16;

    private readonly PluginToolSourceDeclaration declaration;
    private readonly PluginGenerationLifetime generation;
    private readonly PluginPublicationState publication;
    private readonly IPluginToolSchemaValidator schemas;
    private readonly ToolSourceLogs logs;
    private readonly ToolSourceSwitches? switches;
    /// <summary>
    /// Keyed by each group's ControlKey with ordinal comparison, so keys that differ only in case
    /// are separate entries. Every change swaps in a new dictionary, so a snapshot already handed
    /// out keeps the view it captured.
    /// </summary>
    private ImmutableDictionary<string, ToolSourceGroupSnapshot> groups =
        ImmutableDictionary.Create<string, ToolSourceGroupSnapshot>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by source key. Remove and Retire revoke an instance's tools before they drop its
    /// entry.
    /// </summary>
    private ImmutableDictionary<string, PublishedPluginToolInstance> instances =
        ImmutableDictionary.Create<string, PublishedPluginToolInstance>(StringComparer.Ordinal);
    /// <summary>
    /// Set by Bind, then withdrawn and cleared by Retire; null before binding and after retirement.
    /// </summary>
    private PluginBinding<PluginToolSource>? registration;
    /// <summary>
    /// Written only inside the mutation scope in Retire. AppendLogAsync reads it with Volatile.Read
    /// without entering that scope.
    /// </summary>
    private bool disposed;
    /// <summary>The last committed publication order. Commits assign it under <see cref="publication"/>.</summary>
    private long revision;

    internal PluginToolSource(
        PluginToolSourceDeclaration declaration, PluginGenerationLifetime generation,
        PluginPublicationState publication, IPluginToolSchemaValidator schemas,
        ToolSourceLogs logs, ToolSourceSwitches? switches = null)
    {
        this.declaration = declaration;
        this.generation = generation;
        this.publication = publication;
        this.schemas = schemas;
        this.logs = logs;
        this.switches = switches;
        generation.OwnSubscription(this);
    }

    /// <summary>
    /// The retired check and the assignment share one mutation scope, so Retire cannot run between
    /// them. A binding that arrives after retirement is withdrawn at once and the call throws, so
    /// it never stays attached to a retired source.
    /// </summary>
    internal void Bind(PluginBinding<PluginToolSource> registration)
    {
        using (this.publication.BeginMutation())
        {
            if (this.disposed)
            {
                registration.Withdraw();
                throw new InvalidOperationException("The source is retired.");
            }
            this.registration = registration;
        }
    }

    /// <summary>
    /// Mutators call this while still inside their own mutation scope, so it runs nested within
    /// theirs. It throws once the source is disposed or fenced. Mutators check that first, so
    /// inside them it does not throw.
    /// </summary>
    internal PublishedPluginToolProducer Snapshot()
    {
        using (this.publication.BeginMutation())
        {
            this.CheckActive();
            return new PublishedPluginToolProducer(this, this.declaration, this.generation.PluginId,
                this.generation.GenerationId, this.instances)
            {
                Groups = this.groups
            };
        }
    }

    /// <summary>
    /// Cancellation, a null snapshot, a blank SourceKey and bad management fields all fail before
    /// any switch query or publication takes place.
    /// </summary>
    public async ValueTask PublishAsync(ToolSourceSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.SourceKey);
        ValidateManagement(snapshot);

        if (snapshot.ControlKey is { } controlKey && this.switches is { } owned)
        {
            // A blocking query is a parking point: capture fence/disposal first,
            // then recheck the generation before writing that same capability.
            using var operation = new PluginOwnedOperation(this.generation, cancellationToken);
            // Matches only a disabled entry recorded without a control key for this plugin, this
            // source declaration and this source key. For example, an entry for plugin P, source S
            // and key "k" with no ControlKey moves under the snapshot's ControlKey before
            // publishing.
            if ((await owned.GetDisabledAsync(operation.Token).ConfigureAwait(false)).Any(item =>
                item.ControlKey is null && item.PluginId == this.generation.PluginId
                && item.SourceId == this.declaration.Id
                && item.SourceKey == snapshot.SourceKey))
            {
                this.generation.ThrowIfFenced();
                await owned.MigrateToControlKeyAsync(this.generation.PluginId, this.declaration.Id,
                    snapshot.SourceKey, controlKey, operation.Token).ConfigureAwait(false);
            }
        }

        // Runs only after any awaited migration has finished. A cancellation, a fence or a failure
        // raised during those awaits propagates and skips publication.
        this.Publish(snapshot);
    }
    /// <summary>
    /// The group is checked and copied before the fence check, so malformed input throws
    /// ArgumentException even on a fenced generation. Unlike RemoveGroupAsync, this call throws
    /// rather than returning quietly when the source is retiring.
    /// </summary>
    public ValueTask PublishGroupAsync(ToolSourceGroupSnapshot group, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var stable = CopyGroup(group);
        // Fence before owner work so an in-progress transition disguises only
        // ordinary containment, never plugin-requested logical publication.
        this.generation.ThrowIfFenced();
        using (this.publication.BeginMutation())
        {
            this.CheckActive();
            // SetItem replaces any group with the same control key, so publishing a group keyed
            // "deploy" twice leaves one entry holding the later copy.
            this.groups = this.groups.SetItem(stable.ControlKey, stable);
            this.publication.RefreshToolSource(this.Snapshot());
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// A retiring source or an unknown key makes this a quiet no-op. The publication is refreshed
    /// only when a group was actually removed.
    /// </summary>
    public ValueTask RemoveGroupAsync(string controlKey, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(controlKey);
        using (this.publication.BeginMutation())
        {
            if (this.IsRetiring) return ValueTask.CompletedTask;
            if (!this.groups.ContainsKey(controlKey)) return ValueTask.CompletedTask;
            this.groups = this.groups.Remove(controlKey);
            this.publication.RefreshToolSource(this.Snapshot());
        }
        return ValueTask.CompletedTask;
    }

    public ValueTask RemoveAsync(string sourceKey, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        this.Remove(sourceKey);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// A fenced generation drops the entries quietly, while a disposed source throws. The logs are
    /// tagged with the plugin id, the generation id and the declaration id. The source key and
    /// entries go to the log store without being checked here.
    /// </summary>
    public ValueTask AppendLogAsync(string sourceKey,
        IReadOnlyList<ToolSourceLogEntry> entries, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (this.generation.IsFenced) return ValueTask.CompletedTask;
        // Disposal is the sole asynchronous teardown, so a disposed return is unambiguous.
        if (Volatile.Read(in this.disposed)) throw new InvalidOperationException("The source is retired.");
        this.logs.Append(this.generation.PluginId, this.generation.GenerationId,
            this.declaration.Id, sourceKey, entries);
        return ValueTask.CompletedTask;
    }
    /// <summary>
    /// An unknown key is ignored. For a known key, its tools are revoked before the entry is
    /// removed and the new snapshot is published.
    /// </summary>
    internal void Remove(string sourceKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceKey);
        using (this.publication.BeginMutation())
        {
            // Containment revokes independently and withdrawal already withdrew
            // this broker's capabilities; neither logical transition republishes.
            if (this.IsRetiring) return;
            if (!this.instances.TryGetValue(sourceKey, out var instance)) return;
            Revoke(instance);
            this.instances = this.instances.Remove(sourceKey);
            this.publication.RefreshToolSource(this.Snapshot());
        }
    }

    public ValueTask DisposeAsync()
    {
        Retire();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Idempotent: the first call sets disposed, and later calls return at once. It revokes every
    /// instance's tools, clears instances and groups, and withdraws the binding. It does not call
    /// RefreshToolSource.
    /// </summary>
    internal void Retire()
    {
        using (this.publication.BeginMutation())
        {
            if (this.disposed) return;
            this.disposed = true;
            foreach (var instance in this.instances.Values)
                Revoke(instance);
            this.instances = this.instances.Clear();
            this.groups = this.groups.Clear();
            this.registration?.Withdraw();
            this.registration = null;
        }
    }

    /// <summary>
    /// True once either this broker is disposed or its whole generation is fenced; either one
    /// blocks further publication.
    /// </summary>
    private bool IsRetiring => this.disposed || this.generation.IsFenced;

    private void CheckActive()
    {
        if (this.IsRetiring) throw new InvalidOperationException("The tool-source generation is retiring.");
    }

    /// <summary>
    /// A null ControlKey and a null Status are both allowed. A ControlKey made only of whitespace
    /// is rejected.
    /// </summary>
    private static void ValidateManagement(ToolSourceSnapshot snapshot)
    {
        if (snapshot.ControlKey is { } controlKey && string.IsNullOrWhiteSpace(controlKey))
            throw new ArgumentException("A control key cannot be empty.", nameof(snapshot));
        if (snapshot.Status is { } status) ValidateStatus(status, nameof(snapshot));
    }

    private static void ValidateStatus(ToolSourceStatus status, string parameter)
    {
        ValidateLabel(status.Label, parameter);
        // Enum.IsDefined also rejects integers cast to the enum type that name no declared member.
        if (!Enum.IsDefined(status.Tone))
            throw new ArgumentException("Unknown tool-source tone.", parameter);
    }

    private static void ValidateLabel(string label, string parameter)
    {
        // Whitespace-only labels fail, and length is counted in UTF-16 code units, so a label of 1
        // to 64 of them passes.
        if (string.IsNullOrWhiteSpace(label) || label.Length > MaxLabelLength)
            throw new ArgumentException($"A tool-source label has 1 to {MaxLabelLength} characters.", parameter);
    }

    /// <summary>
    /// Validates each fact and copies it with a record with-expression into an ImmutableArray. A
    /// list over the limit, a null fact, a bad label, a null or over-512-character value, or an
    /// undefined tone throws.
    /// </summary>
    private static ImmutableArray<ToolSourceFact> CopyFacts(
        IReadOnlyList<ToolSourceFact> facts, int limit, string parameter)
    {
        ArgumentNullException.ThrowIfNull(facts, parameter);
        if (facts.Count > limit) throw new ArgumentException(
            $"A tool-source group lists at most {limit} facts here.", parameter);
        return facts.Select(fact =>
        {
            ArgumentNullException.ThrowIfNull(fact, parameter);
            ValidateLabel(fact.Label, parameter);
            ArgumentNullException.ThrowIfNull(fact.Value, parameter);
            if (fact.Value.Length > MaxValueLength) throw new ArgumentException(
                $"A tool-source fact value has at most {MaxValueLength} characters.", parameter);
            if (!Enum.IsDefined(fact.Tone)) throw new ArgumentException("Unknown tool-source tone.", parameter);
            return fact with { };
        }).ToImmutableArray();
    }

    /// <summary>
    /// Produces the stored copy of a group. ProjectId may be null but not Guid.Empty. At most 8
    /// detail sections are allowed, each holding up to 32 facts, along with 16 summary facts and 16
    /// actions. Any violation throws, naming the group parameter.
    /// </summary>
    internal static ToolSourceGroupSnapshot CopyGroup(ToolSourceGroupSnapshot group)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentException.ThrowIfNullOrWhiteSpace(group.ControlKey);
        ValidateLabel(group.DisplayName, nameof(group));
        if (group.ProjectId is { } projectId && projectId == Guid.Empty)
            throw new ArgumentException("A project group names an actual project.", nameof(group));
        ArgumentNullException.ThrowIfNull(group.Status);
        ValidateStatus(group.Status, nameof(group));
        ArgumentNullException.ThrowIfNull(group.Details);
        ArgumentNullException.ThrowIfNull(group.Actions);
        if (group.Details.Count > MaxDetailSections) throw new ArgumentException(
            $"A tool-source group has at most {MaxDetailSections} detail sections.", nameof(group));
        if (group.Actions.Count > MaxGroupActions) throw new ArgumentException(
            $"A tool-source group has at most {MaxGroupActions} actions.", nameof(group));

        var details = group.Details.Select(section =>
        {
            ArgumentNullException.ThrowIfNull(section);
            ValidateLabel(section.Title, nameof(group));
            return new ToolSourceDetailSection(section.Title,
                CopyFacts(section.Facts, MaxSectionFacts, nameof(group)));
        }).ToImmutableArray();
        var actions = group.Actions.Select(action =>
        {
            ArgumentNullException.ThrowIfNull(action);
            ValidateLabel(action.Label, nameof(group));
            ArgumentException.ThrowIfNullOrWhiteSpace(action.CommandId);
            // Each action is rebuilt with its Arguments passed through Clone, rather than keeping
            // the instance the caller supplied.
            return action with { Arguments = action.Arguments.Clone() };
        }).ToImmutableArray();
        return group with
        {
            Status = group.Status with { },
            Summary = CopyFacts(group.Summary, MaxSummaryFacts, nameof(group)),
            Details = details, Actions = actions
        };
    }

    /// <summary>
    /// Revoke on retirement, or a changed definition. An equal definition keeps
    /// the still-valid record across a control-only publication.
    /// </summary>
    private static void Revoke(PublishedPluginToolInstance instance)
    {
        foreach (var tool in instance.Tools.Values) tool.Revoke();
    }

    /// <summary>
    /// A change of State revokes every prior tool. Otherwise, only tools whose local id is gone or
    /// whose definition differs are revoked. For example, if prior holds a and b, and next holds a
    /// unchanged and c, only b is revoked.
    /// </summary>
    private static void RevokeSuperseded(PublishedPluginToolInstance prior, PublishedPluginToolInstance next)
    {
        if (prior.State != next.State)
        {
            Revoke(prior);
            return;
        }

        foreach (var (localId, old) in prior.Tools)
        {
            if (next.Tools.TryGetValue(localId, out var fresh) &&
                PluginTools.SameDefinition(old.Definition, fresh.Definition)) continue;
            old.Revoke();
        }
    }

    /// <summary>
    /// Rejects a null tool or handler, rebuilds the definition through PluginTools.CopyDefinition
    /// with the schema validator, and keeps the same handler instance.
    /// </summary>
    private DiscoveredTool Bridge(DiscoveredTool tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        ArgumentNullException.ThrowIfNull(tool.Handler);
        return new DiscoveredTool(PluginTools.CopyDefinition(tool.Definition, this.schemas), tool.Handler);
    }
}

/// <summary>
/// Control flow for a transition that must recompute ownership instead of
/// republishing. Carries no publication; the planner retries.
/// </summary>
internal sealed class PluginTransitionReplanException : Exception;

/// <summary>
/// Raised when a transition withholds the next generation because discovery reports
/// problems naming its identity.
/// </summary>
internal sealed class PluginDependencyBlockedException(
    System.Collections.Immutable.ImmutableArray<PluginDiscoveryProblem> problems)
    : InvalidOperationException(string.Join(Environment.NewLine + Environment.NewLine,
    problems.Select(static problem => problem.Message)))
{
    /// <summary>
    /// The base message joins every problem's Message with a blank line (two newlines) between
    /// them. The same problems are also exposed intact here.
    /// </summary>
    internal System.Collections.Immutable.ImmutableArray<PluginDiscoveryProblem> Problems { get; } = problems;
}
