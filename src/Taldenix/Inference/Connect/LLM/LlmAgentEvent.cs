using Taldenix.Inference.Common.LLM;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

/// <param name="TurnId">The alternate agent operation this event is within.</param>
/// <param name="PauseId">The non-empty pause whose exact composition the SDK must replace.</param>
/// <param name="ExpectedContextRevision">The <see cref="LlmAgentContext.Revision"/> that was paused.</param>
/// <param name="ReplacementContext">The whole replacement context; the SDK performs no in-place edits.</param>
public sealed record LlmAgentTurnContinuation(
    string TurnId,
    string PauseId,
    long ExpectedContextRevision,
    LlmAgentContext ReplacementContext);

/// <summary>A host-published context-budget state observed during an alternate turn.</summary>
public sealed record LlmAgentContextStatusEvent(
    string ThreadId,
    string TurnId,
    LlmAgentContextStatus Status) : LlmAgentEvent(ThreadId, TurnId)
{
    /// <summary>
    /// Every assignment, including the base constructor's value, is routed through
    /// HostedEventFacts.Identity; AllowNull lets callers pass null and leaves rejection or
    /// normalization to that check.
    /// </summary>
    public override string TurnId
    {
        get => base.TurnId;
        [param: AllowNull]
        init => base.TurnId = HostedEventFacts.Identity(value);
    }
}

/// <summary>An alternate turn has stopped before its next network turn at a generator-safe boundary.</summary>
public sealed record LlmAgentCompactionRequiredEvent(
    string ThreadId,
    string TurnId,
    string PauseId,
    LlmAgentContextStatus Status,
    LlmAgentCompactionReason Reason,
    bool CanCompactHistory,
    IReadOnlyList<string> ProtectedEntryIds) : LlmAgentEvent(ThreadId, TurnId)
{
    /// <summary>
    /// The observed protected-history budget. Absent means measurement failed, not false.
    /// </summary>
    public bool? ProtectedFits { get; init; }

    /// <summary>
    /// Same TurnId override as the status event, so a compaction pause cannot carry a TurnId that
    /// skipped the Identity check.
    /// </summary>
    public override string TurnId
    {
        get => base.TurnId;
        [param: AllowNull]
        init => base.TurnId = HostedEventFacts.Identity(value);
    }
}

/// <summary>A high-level alternate-turn continuation marker. Provider request identifiers are not mixed into it.</summary>
public sealed record LlmAgentTurnContinuedEvent(
    string ThreadId,
    string TurnId,
    string PauseId) : LlmAgentEvent(ThreadId, TurnId)
{
    public override string TurnId
    {
        get => base.TurnId;
        [param: AllowNull]
        init => base.TurnId = HostedEventFacts.Identity(value);
    }
}

/// <summary>Exact token usage for one provider request in an alternate agent turn.</summary>
/// <param name="RequestId">The generation request the usage belongs to.</param>
public sealed record LlmAgentUsageEvent(
    string ThreadId,
    string TurnId,
    string RequestId,
    LlmUsage Usage,
    LlmUsage RunTotals) : LlmAgentEvent(ThreadId, TurnId)
{
    public override string TurnId
    {
        get => base.TurnId;
        [param: AllowNull]
        init => base.TurnId = HostedEventFacts.Identity(value);
    }

    /// <summary>
    /// ModelId is optional and not part of the positional signature, so existing constructor calls
    /// keep compiling.
    /// </summary>
    public string? ModelId { get; init; }
}

/// <summary>A start-only announcement of a host-owned tool call inside an alternate agent turn.</summary>
public sealed record LlmAgentHostedToolCallStartedEvent(
    string ThreadId,
    string TurnId,
    string RequestId,
    string CallId,
    LlmHostedToolKind Kind,
    string Name) : LlmAgentEvent(ThreadId, TurnId)
{
    public override string TurnId
    {
        get => base.TurnId;
        [param: AllowNull]
        init => base.TurnId = HostedEventFacts.Identity(value);
    }

    /// <summary>
    /// Each positional parameter is re-declared with an initializer, so both primary-constructor
    /// arguments and later init/with assignments pass through HostedEventFacts before being stored.
    /// </summary>
    [JsonRequired]
    public string RequestId
    {
        get;
        init => field = HostedEventFacts.Identity(value);
    } = HostedEventFacts.Identity(RequestId);

    /// <summary>
    /// JsonRequired makes deserialization fail when the property is absent from the JSON, instead
    /// of leaving the default.
    /// </summary>
    [JsonRequired]
    public string CallId
    {
        get;
        init => field = HostedEventFacts.Identity(value);
    } = HostedEventFacts.Identity(CallId);

    /// <summary>
    /// Kind is checked by HostedEventFacts.Defined rather than Identity, since it is an enum value,
    /// not a string identifier.
    /// </summary>
    [JsonRequired]
    public LlmHostedToolKind Kind
    {
        get;
        init => field = HostedEventFacts.Defined(value);
    } = HostedEventFacts.Defined(Kind);

    [JsonRequired]
    public string Name
    {
        get;
        init => field = HostedEventFacts.Identity(value);
    } = HostedEventFacts.Identity(Name);
}
