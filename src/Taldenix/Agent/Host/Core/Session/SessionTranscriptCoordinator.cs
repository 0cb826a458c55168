/*
 * Immutable records describe stored conversation data: a response tagged with its owner and
 * execution identity, transcript entries ordered by sequence, a transcript page with an optional
 * cursor, and a model context snapshot with the execution identities behind it.
 */
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public sealed record StoredResponse(
    Guid Id,
    ConversationOwner Owner,
    ResponseExecutionIdentity Execution,
    InferencePayload Message);

public sealed record RecordedResponse(StoredResponse Response, StoredTurn Turn);
/// <summary>
/// ForkPoint is optional and is null whenever a caller leaves it out.
/// </summary>
public sealed record StoredTranscriptEntry(
    Guid Id,
    long Sequence,
    string Role,
    string Text,
    StoredResponse? Response,
    IReadOnlyList<TranscriptToolResult> ToolResults,
    ForkPoint? ForkPoint = null)
{
    /// <summary>
    /// Previews defaults to an empty list, so entries built without previews never hold null here.
    /// </summary>
    public IReadOnlyList<AttachmentPreviewDescriptor> Previews { get; init; } = [];

    public PromptProvenance? Provenance { get; init; }

    public string? ActivityTitle { get; init; }

    public string? ActivityText { get; init; }
}

public sealed record StoredTranscript(
    IReadOnlyList<StoredTranscriptEntry> Entries,
    long? NextCursor);

public sealed record StoredModelContext(
    ExecutionContextSnapshot Execution,
    InferencePayload Context,
    IReadOnlyList<ResponseExecutionIdentity> Provenance);
