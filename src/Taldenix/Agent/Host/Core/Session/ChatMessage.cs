namespace Taldenix.Agent.Host.Core.Session;

using Taldenix.Agent.Sdk;

/// <summary>
/// One rendered entry in the agent-host session log: the user's prompt or the assistant's answer
/// plus the provider-neutral tool activity attached to it.
/// </summary>
/// <remarks>
/// Equality compares every member; attachment previews are compared item by item.
/// </remarks>
public sealed record ChatMessage(
    string Role,
    string Text,
    Guid? Id = null,
    Guid? ForkCheckpointId = null,
    Guid? ResponseId = null,
    Guid? ToolResultId = null,
    ChatToolResult? Tool = null,
    ChatToolCall? Call = null)
{
    /// <summary>Role value for provider reasoning or thinking summaries.</summary>
    public const string ReasoningRole = "reasoning";

    /// <summary>Role value for a session compaction.</summary>
    public const string CompactionRole = "compaction";

    /// <summary>Role value for a slash command's output.</summary>
    public const string CommandRole = "command";

    /// <summary>Role value for unobtrusive internal application status.</summary>
    public const string ApplicationRole = "application";

    /// <summary>Role value for caution shown beside the next provider answer.</summary>
    public const string NoticeRole = "notice";

    /// <summary>Role value for subagent, orchestrator, and headhunter turns.</summary>
    public const string WorkerRole = "worker";

    /// <summary>Role value for a response that ended as an explicit answer state.</summary>
    public const string AnswerRole = "answer";

    /// <summary>Resolved meaning and traceability of the turn this message belongs to.</summary>
    public PromptProvenance? Provenance { get; init; }

    /// <summary>User-input event that produced this primary output.</summary>
    public Guid? InputId { get; init; }

    /// <summary>Stable user-authored order within the input transaction.</summary>
    public int? Sequence { get; init; }

    /// <summary>Attachment previews linked to this turn.</summary>
    public IReadOnlyList<AttachmentPreviewDescriptor> Previews { get; init; } = Array.Empty<AttachmentPreviewDescriptor>();

    /// <summary>Compact provenance for peer-agent turns rendered in the conversation surface.</summary>
    public PeerMessageView? Peer { get; init; }

    /// <summary>
    /// The entry as plugins see a live conversation: whether it is a fork point, the call with its
    /// progress, and the tool outcome with its question states.
    /// </summary>
    public Taldenix.Agent.Plugin.LiveTranscriptEntry ToLive() => new(
        Role, Text, Id, Sequence, ResponseId, ForkCheckpointId is not null,
        Call: Call is null ? null : new Taldenix.Agent.Plugin.LiveTranscriptCall(Call.CallId, Call.DisplayName ?? Call.Name,
            Call.Arguments, Call.Running, Call.Success, Call.Progress!),
        Outputs: Tool is null ? null : [new Taldenix.Agent.Plugin.LiveTranscriptOutput(Tool.InvocationId, Tool.Result, Tool.OmittedContent,
            Tool.Question?.State, Tool.Question?.AnswerDisplay!, Tool.PeerQuestion?.State, Tool.PeerQuestion?.Reply!)],
        Previews: [.. Previews.Select(PreviewMetadataOf)]);

    /// <summary>Builds the SDK preview metadata for an attachment preview.</summary>
    public static PreviewMetadata PreviewMetadataOf(AttachmentPreviewDescriptor preview)
        => new(preview.PreviewId, preview.Position, preview.Name, preview.Classification.ToString(), preview.Status.ToString());

    /// <inheritdoc />
    public bool Equals(ChatMessage? other)
        => other is not null
            && Role == other.Role
            && Text == other.Text
            && Id == other.Id
            && ForkCheckpointId == other.ForkCheckpointId
            && ResponseId == other.ResponseId
            && ToolResultId == other.ToolResultId
            && object.Equals(Tool, other.Tool)
            && object.Equals(Call, other.Call)
            && object.Equals(Provenance, other.Provenance)
            && InputId == other.InputId
            && Sequence == other.Sequence
            && Previews.SequenceEqual(other.Previews)
            && object.Equals(Peer, other.Peer);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Every member compared in Equals is added here in the same order, so equal messages
        // always hash alike. A member added to Equals must also be added here, or lookups in hash
        // sets and dictionaries can miss.
        var hash = new HashCode();
        hash.Add(Role);
        hash.Add(Text);
        hash.Add(Id);
        hash.Add(ForkCheckpointId);
        hash.Add(ResponseId);
        hash.Add(ToolResultId);
        // Tool, Call, Provenance and Peer are hashed through their own GetHashCode. Null adds a
        // fixed value, matching object.Equals treating two nulls as equal.
        hash.Add(Tool);
        hash.Add(Call);
        hash.Add(Provenance);
        hash.Add(InputId);
        // A null Sequence hashes differently from zero, just as Equals treats null and zero as
        // different.
        hash.Add(Sequence);
        // Only the preview count is hashed, not the items, because Equals compares previews item
        // by item. Equal messages always have equal-length lists, so the count stays consistent
        // with Equals. Two messages that differ only in preview contents collide but still compare
        // unequal.
        hash.Add(Previews.Count);
        hash.Add(Peer);
        return hash.ToHashCode();
    }
}
