namespace Taldenix.Agent.Sdk;

/// <summary>One observed log entry from a tool source.</summary>
public sealed record ToolSourceLogEntry(
    string Channel,
    ToolSourceLogLevel Level,
    DateTimeOffset Timestamp,
    string Text)
{
    /// <summary>Entries dropped immediately before this one by the bounded per-source buffer.</summary>
    public long DroppedBefore { get; init; }

    /// <summary>The text was cut to the configured per-entry maximum size.</summary>
    public bool Truncated { get; init; }
}

/// <summary>Context owner for process-sourced tools.</summary>
public sealed record ToolSourceScope(ToolSourceScopeKind Kind, Guid? OwnerId = null);

/// <summary>A tool's SDK definition paired with its callable handler.</summary>
public sealed record DiscoveredTool(AgentToolDefinition Definition, IAgentToolHandler Handler);

/// <summary>
/// An immutable snapshot of one resolved tool source in its current lifecycle state. A snapshot carries the
/// source's presentation metadata (display name, controls, and who it reaches) so a catalogue can represent a
/// source that has not yet resolved, whose tools are not yet known.
/// </summary>
public sealed record ToolSourceSnapshot(
    string SourceKey,
    ToolSourceScope Scope,
    ToolSourceState State,
    IReadOnlyList<DiscoveredTool> Tools,
    string? Diagnostic = null)
{
    /// <summary>Human-readable source name for a catalogue, independent of the tools the source produces.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Controls a non-ready source presents; empty by default.</summary>
    public IReadOnlyList<ToolSourceAction> Actions { get; init; } = Array.Empty<ToolSourceAction>();

    /// <summary>False for a source that reaches no session workers, such as a direct proxy.</summary>
    public bool ReachesSessionWorkers { get; init; } = true;

    /// <summary>True for a source whose execution can bypass the durable tool outbox, such as a direct proxy.</summary>
    public bool Direct { get; init; } = true;

    /// <summary>The lifecycle hook's key for this source, which is also what disables it.</summary>
    public string? ControlKey { get; init; }

    /// <summary>
    /// Why a non-ready source produced no tools. Meaningless for a ready source and left unset there; a
    /// snapshot has no stored ready-versus-discovered-empty distinction to contradict it, so a caller
    /// disambiguates on <see cref="State"/> rather than on whether this is null.
    /// </summary>
    public ToolSourceStatus? Status { get; init; }
}

/// <summary>One entry of the disabled-source set.</summary>
public sealed record ToolSourceDisabledEntry(string SourceKey, Guid ProjectId)
{
    /// <summary>Set by a snapshot read, which gives an entry back the lifecycle key that disables it.</summary>
    public string? ControlKey { get; init; }
}

/// <summary>A change to one disabled-source entry, for the event-stream sibling.</summary>
public sealed record ToolSourceDisabledChanged(string SourceKey, Guid ProjectId, bool Enabled)
{
    /// <summary>
    /// Carries the same lifecycle key as ToolSourceDisabledEntry.ControlKey, and is null when no
    /// key is known. Enabled is true when the source was switched back on for the project and false
    /// when it was switched off, so a listener adds or removes the (SourceKey, ProjectId) pair to
    /// match. A record's value equality includes this property as well as the positional ones, so
    /// two events for the same source and project that differ only in ControlKey do not compare
    /// equal. That matters to any listener that removes duplicate events by equality. With no init,
    /// ControlKey stays null, so a consumer that needs the key falls back to a snapshot read, which
    /// fills it in.
    /// </summary>
    public string? ControlKey { get; init; }
}
