/*
 * Declares immutable records that carry data only: a plugin's reply with its identifiers and
 * stored response, paging options for reading a transcript, and transcript entries with tool
 * results and preview metadata.
 */
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

public sealed record PluginResponse(
    Guid NotificationId,
    Guid SessionId,
    Guid RunId,
    LlmChatMessage Message,
    ResponseExecutionIdentity Execution,
    StoredModelResponse StoredResponse,
    string? PersistenceDiagnostic = null);

/// <summary>
/// Both constructor parameters are optional, so new TranscriptPage() has a null AfterSequence and a
/// Limit of 100.
/// </summary>
public sealed record TranscriptPage(long? AfterSequence = null, int Limit = 100)
{
    public bool NewestFirst { get; init; }
    public long? BeforeSequence { get; init; }
    public string? ToolId { get; init; }
}

public sealed record PreviewMetadata(Guid PreviewId, int Position, string Name, string Classification, string Status);

public sealed record TranscriptEntry(
    Guid Id,
    long Sequence,
    string Role,
    string Text,
    StoredModelResponse Response,
    IReadOnlyList<TranscriptToolResult> ToolResults,
    ForkPoint? ForkPoint = null)
{
    public PromptProvenance? Provenance { get; init; }
    /// <summary>
    /// Starts as an empty list, so it is not null unless a caller sets it to null.
    /// </summary>
    public IReadOnlyList<PreviewMetadata> Previews { get; init; } = [];
    public string? ActivityTitle { get; init; }
    public string? ActivityText { get; init; }
}
