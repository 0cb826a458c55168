using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// A single persisted turn within a session's transcript. Resumable sessions
/// store each user / assistant / tool message as a row; rehydration replays
/// them in <see cref="Seq"/> order.
/// Optional <see cref="ResponseId"/> mirrors the response id so orphaned tool
/// calls can be identified on resume.
/// Optional <see cref="ToolResultId"/> mirrors the row id of the tool-result
/// turn on the prior transcript so a duplicate <c>function_call</c> can be
/// matched to its earlier result.
/// </summary>
public sealed record StoredTurn(
    Guid Id,
    int Seq,
    string Role,
    string Text,
    Guid? ForkCheckpointId,
    Guid? ResponseId = null,
    Guid? ToolResultId = null)
{
    /// <summary>Optional ordinal of the newest activity associated with this
    /// turn; <c>null</c> when none was recorded.</summary>
    public long? ActivitySequence { get; init; }

    /// <summary>Optional origin details for this turn; <c>null</c> when no
    /// provenance was recorded.</summary>
    public PromptProvenance? Provenance { get; init; }

    /// <summary>The attachment preview descriptors joined to this turn, in
    /// original order. Empty when there are none.</summary>
    public IReadOnlyList<AttachmentPreviewDescriptor> Previews { get; init; } =
        Array.Empty<AttachmentPreviewDescriptor>();

    /// <summary>The attachment grants joined to this turn, in stored ordinal
    /// order. Empty when the turn carried no attachments.</summary>
    public IReadOnlyList<AttachmentGrant> AttachmentGrants { get; init; } =
        Array.Empty<AttachmentGrant>();
}

/// <summary>
/// Bounded window projection of one session's transcript. Callers read the named fields
/// <see cref="Turns"/> / <see cref="TotalCount"/>. <see cref="TotalCount"/> is the full-session
/// count (distinct from the window length) and drives the "load earlier messages" affordance.
/// </summary>
public sealed record StoredTurnWindow(
    IReadOnlyList<ChatMessage> Turns,
    int TotalCount);
