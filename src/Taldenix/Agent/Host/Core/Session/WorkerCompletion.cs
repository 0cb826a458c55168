using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Terminal state supplied by a runtime worker. <see cref="ExpectedRevision"/> protects the operational row from a stale writer,
/// while <see cref="Context"/> is optional evidence that preserves the worker-specific conversation boundary.
/// </summary>
public sealed record WorkerCompletion(Guid WorkerId, long ExpectedRevision, InputRunOutcome State, string Response,
    string? Diagnostic = null, ContextCommit? Context = null)
{
    /// <summary>
    /// Not part of the positional constructor, so it is set with an object initializer. A
    /// completion built without one carries the default UsageSettlement value.
    /// </summary>
    public UsageSettlement Usage { get; init; }

    /// <summary>
    /// Controls worker outcome delivery behavior. Set true only for turn-owned completions; queued helper completion uses
    /// false because there is no waiter and the queue worker remains busy while resolving fragment evidence.
    /// </summary>
    public bool RequireIdle { get; init; }
}

/// <summary>
/// Projection of durable worker authority, transcript, context-budget evidence, and any outstanding clarification facts.
/// </summary>
public sealed record WorkerViewSnapshot(Guid PublisherId, long PublicationSequence, BackgroundWorkerSnapshot Worker,
    IReadOnlyList<ChatMessage> Transcript, long? NextCursor, ConversationTranscriptSnapshot Live)
{
    /// <summary>
    /// Defaults to an empty array, so a snapshot built without an initializer has no outstanding
    /// clarification questions and readers need no null check. Record equality compares this list
    /// by reference, not by its contents.
    /// </summary>
    public IReadOnlyList<ConversationMessageSnapshot> Questions { get; init; }
        = Array.Empty<ConversationMessageSnapshot>();
}

/// <summary>
/// Single-frame, bounded projection of worker authority for transport supervision views.
/// </summary>
public sealed record WorkerListViewSnapshot(Guid PublisherId, long PublicationSequence,
    DateTimeOffset ObservedAt, IReadOnlyList<WorkerListViewRow> Rows);
