/*
 * Defines the inputs of one agent turn and the events streamed back from it. LlmAgentTurnRequest
 * gathers instructions, content, attachments and optional model settings. The event records share
 * ThreadId and TurnId through LlmAgentEvent, and each derived event overrides TurnId so that init
 * assignments pass through HostedEventFacts.Identity.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAgentTurnRequest
{
    public string? Instructions { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a request built without Input has an empty list rather than
    /// null.
    /// </summary>
    public IReadOnlyList<LlmAgentContent> Input { get; init; } =
        Array.Empty<LlmAgentContent>();

    public IReadOnlyList<LlmMessageAttachment> Attachments { get; init; } =
        Array.Empty<LlmMessageAttachment>();

    public string? ModelId { get; init; }

    public LlmReasoningLevel? ReasoningLevel { get; init; }

    public LlmServiceTier? ServiceTier { get; init; }

    public int? AgentCount { get; init; }

    public JsonElement? OutputSchema { get; init; }

    public double? Temperature { get; init; }

    public int? MaxOutputTokens { get; init; }

    public LlmToolChoice ToolChoice { get; init; } =
        LlmToolChoice.Auto;
}

public abstract record LlmAgentEvent(string ThreadId, string TurnId)
{
    /// <summary>
    /// Virtual so derived events can replace the accessors; the initializer writes the
    /// primary-constructor parameter straight to the backing store without calling an overriding
    /// setter.
    /// </summary>
    public virtual string ThreadId { get; init; } = ThreadId;

    public virtual string TurnId { get; init; } = TurnId;

    /// <summary>For thread events that belong to no turn.</summary>
    protected LlmAgentEvent(string ThreadId) : this(ThreadId, string.Empty) { }

    /// <summary>For events whose derived record supplies ThreadId and TurnId itself.</summary>
    protected LlmAgentEvent() : this(string.Empty, string.Empty) { }
}

/// <summary>
/// TurnId goes through HostedEventFacts.Identity both in the base constructor call and in the init
/// override, so positional construction and with-expressions store the same form.
/// </summary>
public sealed record LlmAgentTurnStartedEvent(
    string ThreadId,
    string TurnId) : LlmAgentEvent(
        ThreadId,
        HostedEventFacts.Identity(TurnId))
{
    public override string TurnId
    {
        get => base.TurnId;
        // AllowNull lets callers assign null without a nullable warning; what is stored then
        // depends on HostedEventFacts.Identity.
        [param: AllowNull]
        init => base.TurnId = HostedEventFacts.Identity(value);
    }
}

public sealed record LlmAgentTextDeltaEvent(
    string ThreadId,
    string TurnId,
    string ItemId,
    string Delta) : LlmAgentEvent(ThreadId, TurnId)
{
    public override string TurnId
    {
        get => base.TurnId;
        [param: AllowNull]
        init => base.TurnId = HostedEventFacts.Identity(value);
    }
}

public sealed record LlmAgentStructuredOutputSnapshotEvent(
    string ThreadId,
    string TurnId,
    string ItemId,
    JsonElement Content) : LlmAgentEvent(ThreadId, TurnId)
{
    public override string TurnId
    {
        get => base.TurnId;
        [param: AllowNull]
        init => base.TurnId = HostedEventFacts.Identity(value);
    }
}

public sealed record LlmAgentReasoningDeltaEvent(
    string ThreadId,
    string TurnId,
    string ItemId,
    string Delta,
    bool IsSummary) : LlmAgentEvent(ThreadId, TurnId)
{
    public override string TurnId
    {
        get => base.TurnId;
        [param: AllowNull]
        init => base.TurnId = HostedEventFacts.Identity(value);
    }
}
