using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

using System.Text.Json.Serialization;
namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Universal non-text Envelope usage.
/// </summary>
/// <param name="TotalTokens"> Total LLM tokens consumed. </param>
/// <param name="ToolUses"> Total tool calls represented by subordinate LLM output. </param>
/// <param name="DurationMs"> Observed duration in milliseconds. </param>
public sealed record LlmAgentResourceUsage(long TotalTokens, int ToolUses, long DurationMs);

/// <summary>Immutable snapshot of one host-authored agent resource.</summary>
/// <param name="ResourceId"> Host-owned resource identity. </param>
/// <param name="Kind"> Stable harness-authored resource kind. </param>
/// <param name="Label"> Human-readable label stable across updates. </param>
/// <param name="State"> Lifecycle state. </param>
public sealed record LlmAgentResource(string ResourceId, string Kind, string Label, LlmAgentResourceState State)
{
    /// <summary>Start timestamp if known; consumers format locally.</summary>
    public DateTimeOffset? Started { get; init; }

    /// <summary>Termination timestamp if known; consumers format locally.</summary>
    public DateTimeOffset? Ended { get; init; }

    /// <summary>Normal process/resource exit code, not a failure state.</summary>
    public int? ExitCode { get; init; }

    /// <summary>Provider/host-authored diagnostic when available.</summary>
    public string? Error { get; init; }

    /// <summary>Parent model tool-call identity that created this resource.</summary>
    public string? OriginToolCallId { get; init; }

    /// <summary>Neutral parent agent resource id, if one is known.</summary>
    public string? ParentResourceId { get; init; }

    /// <summary>Semantic agent category/type, if one exists.</summary>
    public string? AgentType { get; init; }

    /// <summary>Whether the original caller explicitly backgrounded it.</summary>
    public bool Backgrounded { get; init; }

    /// <summary>Subordinate usage/effort.</summary>
    public LlmAgentResourceUsage? Usage { get; init; }

    /// <summary>Terminal or latest summary.</summary>
    public string? Summary { get; init; }

    /// <summary>Current characteristic-level operation support.</summary>
    public required LlmAgentResourceSupport Support { get; init; }
}

/// <summary>Sourced thread event for one committed resource snapshot.</summary>
/// <param name="ThreadId"> Host-owned thread id. </param>
/// <param name="Change"> Why the snapshot changed. </param>
/// <param name="Resource"> Committed resource projection; consumers must not infer omitted fields. </param>
public sealed record LlmAgentResourceEvent(string ThreadId, LlmAgentResourceChange Change, LlmAgentResource Resource) : LlmAgentEvent(ThreadId);

/// <summary>Metadata-only availability of resource output for an opaque cursor.</summary>
/// <param name="ThreadId"> Host-owned thread id. </param>
/// <param name="ResourceId"> Host-owned resource id. </param>
/// <param name="LatestCursor"> Opaque host cursor for latest retained output. </param>
public sealed record LlmAgentResourceOutputEvent(string ThreadId, string ResourceId, string LatestCursor) : LlmAgentEvent(ThreadId);

/// <summary>Replay-stable host signal that resource-management facts changed.</summary>
public sealed record LlmAgentResourceSelectionChangedEvent(string ThreadId, string? TurnId, long ResourceSelectionRevision) : LlmAgentEvent(ThreadId, TurnId)
{
    /// <summary>Host-owned monotonic selection epoch.</summary>
    [JsonRequired]
    public long ResourceSelectionRevision { get; init; } = ResourceSelectionRevision;

    /// <inheritdoc/>
    [JsonRequired]
    public override string ThreadId
    {
        // Reads return the stored base value as is; the Identity step happens only on assignment.
        get => base.ThreadId;
        // Every thread id set through init passes through HostedEventFacts.Identity, including the
        // one from the positional constructor, so base.ThreadId never holds a value that skipped
        // it.
        init => base.ThreadId = HostedEventFacts.Identity(value);
    }

    /// <inheritdoc/>
    public override string? TurnId
    {
        get => base.TurnId;
        // A null turn id is stored as null without calling Identity, so selection changes outside
        // a turn keep no turn id; non-null values are routed through Identity like the thread id.
        init => base.TurnId = value is null ? null : HostedEventFacts.Identity(value);
    }
}

/// <summary>Metadata-only start boundary for a further provider segment of an existing harness turn.</summary>
public sealed record LlmAgentProviderTurnStartedEvent(string ThreadId, string? TurnId, string ResourceId) : LlmAgentEvent(ThreadId, TurnId)
{
    /// <summary>
    /// Assigned from the positional parameter so the property keeps its name while being declared
    /// explicitly in the body.
    /// </summary>
    public string ResourceId { get; init; } = ResourceId;

    /// <inheritdoc/>
    public override string TurnId
    {
        // The override narrows TurnId to non-nullable for this event, because a provider segment
        // always belongs to an existing harness turn.
        get => base.TurnId;
        // AllowNull lets callers pass a null turn id through the nullable base signature, but the
        // value always goes through HostedEventFacts.Identity, so the stored value depends on what
        // Identity does with null.
        [param: AllowNull] init => base.TurnId = HostedEventFacts.Identity(value);
    }
}
