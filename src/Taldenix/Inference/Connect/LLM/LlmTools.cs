using System.Collections.ObjectModel;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Reports a progress transition for a hosted LLM platform tool call.
/// </summary>
public sealed record LlmAgentHostedToolCallProgressEvent(
    string ThreadId,
    string TurnId,
    string RequestId,
    string CallId,
    LlmHostedToolPhase Phase) : LlmAgentEvent(ThreadId, TurnId)
{
    /// <inheritdoc cref="LlmAgentEvent.TurnId"/>
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string TurnId { get => base.TurnId; init => base.TurnId = HostedEventFacts.Identity(value); }

    /// <summary>Gets the backend request that produced this progress event.</summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string RequestId { get => field; init => field = HostedEventFacts.Identity(value); } = HostedEventFacts.Identity(RequestId);

    /// <summary>
    /// Gets the provider's identifier for the hosted call.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string CallId { get => field; init => field = HostedEventFacts.Identity(value); } = HostedEventFacts.Identity(CallId);

    /// <summary>Gets the hosted-call phase being reported.</summary>
    [System.Text.Json.Serialization.JsonRequired]
    public LlmHostedToolPhase Phase { get => field; init => field = HostedEventFacts.Defined(value); } = HostedEventFacts.Defined(Phase);
}

/// <summary>
/// Completes a hosted LLM platform tool call with the normalized final call.
/// </summary>
public sealed record LlmAgentHostedToolCallCompletedEvent(
    string ThreadId,
    string TurnId,
    string RequestId,
    LlmHostedToolCall Call) : LlmAgentEvent(ThreadId, TurnId)
{
    /// <inheritdoc cref="LlmAgentEvent.TurnId"/>
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string TurnId { get => base.TurnId; init => base.TurnId = HostedEventFacts.Identity(value); }

    /// <summary>Gets the backend request that produced this completion event.</summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string RequestId { get => field; init => field = HostedEventFacts.Identity(value); } = HostedEventFacts.Identity(RequestId);

    /// <summary>
    /// Gets the completed normalized hosted call.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public LlmHostedToolCall Call { get => field; init => field = HostedEventFacts.Required(value); } = HostedEventFacts.Required(Call);
}

/// <summary>
/// Reports one normalized citation observed while a backend request is running.
/// </summary>
public sealed record LlmAgentCitationEvent(
    string ThreadId,
    string TurnId,
    string RequestId,
    LlmCitation Citation) : LlmAgentEvent(ThreadId, TurnId)
{
    /// <inheritdoc cref="LlmAgentEvent.TurnId"/>
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string TurnId { get => base.TurnId; init => base.TurnId = HostedEventFacts.Identity(value); }

    /// <summary>Gets the backend request that produced this citation event.</summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string RequestId { get => field; init => field = HostedEventFacts.Identity(value); } = HostedEventFacts.Identity(RequestId);

    /// <summary>Gets the normalized citation.</summary>
    [System.Text.Json.Serialization.JsonRequired]
    public LlmCitation Citation { get => field; init => field = HostedEventFacts.Required(value); } = HostedEventFacts.Required(Citation);
}

/// <summary>
/// Provides all normalized citations known at the end of a backend request.
/// </summary>
public sealed record LlmAgentCitationsSnapshotEvent(
    string ThreadId,
    string TurnId,
    string RequestId,
    IReadOnlyList<LlmCitation> Citations) : LlmAgentEvent(ThreadId, TurnId)
{
    /// <inheritdoc cref="LlmAgentEvent.TurnId"/>
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string TurnId { get => base.TurnId; init => base.TurnId = HostedEventFacts.Identity(value); }

    /// <summary>Gets the backend request that produced this citation snapshot.</summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string RequestId { get => field; init => field = HostedEventFacts.Identity(value); } = HostedEventFacts.Identity(RequestId);

    /// <summary>Gets the final normalized citation collection.</summary>
    [System.Text.Json.Serialization.JsonRequired]
    public IReadOnlyList<LlmCitation> Citations { get => field; init => field = CopyCitations(value); } = CopyCitations(Citations);

    /// <summary>
    /// Both the primary-constructor initializer and the init accessor route through this method, so
    /// values set by construction, by object initializers, by with-expressions and by
    /// deserialization all get the same copy and checks.
    /// </summary>
    private static ReadOnlyCollection<LlmCitation> CopyCitations(IReadOnlyList<LlmCitation> citations)
    {
        // A null list is rejected outright rather than treated as empty. An empty list is accepted
        // and yields an empty read-only collection.
        ArgumentNullException.ThrowIfNull(citations);
        // Copying before validating means the checks run on the array that will be stored. If the
        // caller's list is changed after this point, the record does not see the change, and a
        // null added to the source later cannot reach the stored sequence.
        LlmCitation[] result = [.. citations];
        // Every element is checked, so one null citation rejects the whole snapshot rather than
        // being skipped. Duplicate citations are kept in their original order.
        foreach (LlmCitation citation in result)
        {
            // The reported parameter name is "citation" for any failing element, so the exception
            // does not say which index was null.
            ArgumentNullException.ThrowIfNull(citation, nameof(citation));
        }

        // The wrapper is over a private array that nothing else references, so the stored sequence
        // cannot change. Casting it to IList and calling Add or setting an item throws
        // NotSupportedException. Record equality compares this member by reference, so two
        // snapshots holding equal citations still compare unequal unless they share the same
        // collection instance.
        return Array.AsReadOnly(result);
    }
}

/// <summary>
/// Reports that harmless model context was shortened or removed before retrying.
/// </summary>
/// <param name="ContextRevision">Gets the post-compaction context revision.</param>
/// <param name="DroppedMessageCount">Gets the number of oldest messages dropped as the last resort.</param>
/// <param name="Usage">Gets usage spent before compaction succeeded, when the provider reported some.</param>
public sealed record LlmAgentCompactedEvent(
    string ThreadId,
    string TurnId,
    string RequestId,
    [property: System.Text.Json.Serialization.JsonRequired] long ContextRevision,
    int? DroppedMessageCount,
    LlmUsage? Usage) : LlmAgentEvent(ThreadId, TurnId)
{
    /// <inheritdoc cref="LlmAgentEvent.TurnId"/>
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string TurnId { get => base.TurnId; init => base.TurnId = HostedEventFacts.Identity(value); }

    /// <summary>Gets the backend request that produced this compaction event.</summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string RequestId { get => field; init => field = HostedEventFacts.Identity(value); } = HostedEventFacts.Identity(RequestId);

    /// <summary>Gets completed tool outputs shortened for the retry.</summary>
    public int ShortenedToolOutputCount { get; init; }

    /// <summary>Gets non-source images removed for the retry.</summary>
    public int RemovedImageCount { get; init; }

    /// <summary>Gets the immutable compacted context used by the retry.</summary>
    public LlmAgentContext? Context { get; init; }
}
