/*
 * Plain mutable classes that carry stored history-store records, each keyed by Guid and linked to
 * related records through Guid or nullable Guid fields such as ParentId, ContextDeltaId,
 * HeadNodeId and OwnerId. Apart from MessagePlainText, none of them have behavior, so consistency
 * between linked fields is left to whoever fills them. MessagePlainText flattens a chat message's
 * content, tool calls and tool results into one newline-joined string, returning null when nothing
 * is left to add.
 */
namespace Taldenix.Agent.Host.Infrastructure;

using System.Runtime.InteropServices;
using System.Collections.Immutable;
using System.Threading.Channels;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;

public sealed class PreviewRecordRow
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public AttachmentClassification Classification { get; set; }
    public required string MediaType { get; set; }
    public long OriginalLength { get; set; }
    public AttachmentPreviewStatus Status { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public byte[]? Png { get; set; }
    public string? UnavailableReason { get; set; }
    public string? SourcePath { get; set; }
    public string? SnapshotPath { get; set; }
}
/// <summary>
/// The two link classes have the same shape and differ only in whether the owner is an input
/// (InputId) or a history node (NodeId).
/// </summary>
public sealed class PendingPreviewLinkRow { public Guid InputId { get; set; } public int Position { get; set; } public Guid PreviewId { get; set; } }
public sealed class HistoryPreviewLinkRow { public Guid NodeId { get; set; } public int Position { get; set; } public Guid PreviewId { get; set; } }
/// <summary>
/// Nothing here checks Depth, KeptEntries, EntryCount, EntriesOffset or Length against each other
/// or against the entry rows, so any agreement between them rests on the code that builds the row.
/// </summary>
public sealed class ContextDeltaRow
{ public Guid Id { get; set; } public Guid? ParentDeltaId { get; set; } public int Depth { get; set; } public required string FormatKind { get; set; } public int FormatVersion { get; set; } public required byte[] Header { get; set; } public int? EntriesOffset { get; set; } public int KeptEntries { get; set; } public int EntryCount { get; set; } public int Length { get; set; } public required byte[] Sha256 { get; set; } }
/// <summary>
/// An entry is identified by its owning DeltaId together with Index, and carries its own Hash
/// beside the Data bytes.
/// </summary>
public sealed class ContextDeltaEntryRow { public Guid DeltaId { get; set; } public int Index { get; set; } public required byte[] Hash { get; set; } public required byte[] Data { get; set; } }

public sealed class ContextMediaRow
{
    public Guid SourceId { get; set; }
    public int Index { get; set; }
    public Guid OwnerId { get; set; }
    public required byte[] Data { get; set; }
}
public sealed class ContextPromptOriginalRow
{ public Guid UnitId { get; set; } public Guid OwnerId { get; set; } public required string FormatKind { get; set; } public int FormatVersion { get; set; } public required byte[] Content { get; set; } }

/// <summary>
/// Configuration and Proposal each travel with their own format version, and Proposal also with a
/// format kind, so they can be read independently. Marking ConfigurationFormatVersion as required
/// forces every initializer to set it explicitly, even to 0.
/// </summary>
public sealed class ContextReplacementRow
{
    public Guid Id { get; set; }
    public Guid ExecutionContextId { get; set; }
    public Guid OriginalCheckpointId { get; set; }
    public Guid? AcceptedCheckpointId { get; set; }

    public long SelectionRevision { get; set; }
    public required string Configuration { get; set; }
    public required int ConfigurationFormatVersion { get; set; }
    public required string Proposal { get; set; }
    public required string ProposalFormatKind { get; set; }
    public int ProposalFormatVersion { get; set; }
    public string? PreContinuationMigrationProposal { get; set; }
    public ContextReplacementState State { get; set; }
}
/// <summary>
/// Most of the question-related fields (ReplyTo, Deadline, QuestionState, OutcomeInputId) are
/// nullable, so a plain message leaves them unset while WaitForReply defaults to false.
/// </summary>
public sealed class ConversationMessageRow
{
    public Guid Id { get; set; }
    public ConversationKind SenderKind { get; set; }
    public Guid SenderId { get; set; }
    public Guid RunId { get; set; }
    public required string InvocationId { get; set; }
    public required string CreatorPluginId { get; set; }
    public required string Request { get; set; }
    public ConversationKind RecipientKind { get; set; }
    public Guid RecipientId { get; set; }
    public ConversationMessageKind Kind { get; set; }
    public required string Text { get; set; }
    public long Created { get; set; }
    public long Revision { get; set; }
    public Guid InputId { get; set; }
    public Guid? ReplyTo { get; set; }
    public bool WaitForReply { get; set; }
    public long? Deadline { get; set; }
    public ConversationQuestionState? QuestionState { get; set; }
    public Guid? OutcomeInputId { get; set; }
}
public sealed class ExecutionContextRow
{
    public Guid Id { get; set; }
    public Guid OwnerId { get; set; }
    public long Sequence { get; set; }
    public long StoreVersion { get; set; }
    public required string Configuration { get; set; }
    public string? NativeHandle { get; set; }
    /// <summary>
    /// Being a required int, this must appear in every object initializer; relying on the default
    /// of 0 is not allowed by the compiler.
    /// </summary>
    public required int ConfigurationFormatVersion { get; set; }
    public Guid? SourceContextId { get; set; }
}
public sealed class ContextCheckpointRow { public Guid Id { get; set; } public Guid ExecutionContextId { get; set; } public long StoreVersion { get; set; } public Guid ContextDeltaId { get; set; } public Guid? HeadNodeId { get; set; } }
public sealed class ModelResponseRow
{
    public Guid Id { get; set; }
    public ConversationKind OriginKind { get; set; }
    public Guid OriginId { get; set; }
    public Guid ExecutionContextId { get; set; }
    public required string Execution { get; set; }
    public Guid MessageId { get; set; }
}

public sealed class ChatMessageRow
{
    public Guid Id { get; set; }
    public required string Message { get; set; }
    public required string MessageFormatKind { get; set; }
    public int MessageFormatVersion { get; set; }
    public string? PlainText { get; set; }
}
/// <summary>
/// Unlike ExecutionContextRow, NativeHandle is required here, while ContextDeltaId and HeadNodeId
/// stay optional.
/// </summary>
public sealed class NativeContextCheckpointRow { public Guid Id { get; set; } public Guid ExecutionContextId { get; set; } public long StoreVersion { get; set; } public required string Configuration { get; set; } public required int ConfigurationFormatVersion { get; set; } public required string NativeHandle { get; set; } public string? BoundaryId { get; set; } public Guid? HeadNodeId { get; set; } public Guid? ContextDeltaId { get; set; } }
public sealed class HistoryNodeRow
{
    public Guid Id { get; set; }
    public Guid? ParentId { get; set; }
    public int Position { get; set; }
    public Guid? Anchor { get; set; }
    public required string Role { get; set; }
    public required string Text { get; set; }
    public ConversationKind OriginKind { get; set; }
    public Guid OriginId { get; set; }
    public string? Provenance { get; set; }
    public string? Peer { get; set; }
    public long? ActivitySequence { get; set; }
    public Guid? BoundaryId { get; set; }
    public Guid? MessageId { get; set; }
    public Guid? ResponseId { get; set; }
    public Guid? ToolResultId { get; set; }
}
public sealed class ForkBoundaryRow
{
    public Guid Id { get; set; }
    public Guid ContextDeltaId { get; set; }
    public Guid SourceContextId { get; set; }
    public required string Configuration { get; set; }
    public required int ConfigurationFormatVersion { get; set; }
    public Guid? HeadNodeId { get; set; }
}
public sealed class HumanQuestionRow
{
    public Guid Id { get; set; }
    public Guid SessionId { get; set; }
    public Guid RunId { get; set; }
    public required string InvocationId { get; set; }
    public required string PluginId { get; set; }
    public required string Payload { get; set; }
    public HumanQuestionState State { get; set; }
    public string? Answer { get; set; }
    public string? AnswerDisplay { get; set; }
    public long CreatedTicks { get; set; }
    public long? ClosedTicks { get; set; }
    public Guid? RelatedQuestionId { get; set; }
}

public static class MessagePlainText
{
    /// <summary>
    /// Content counts only when it is non-empty and differs from nodeText. Each tool call, text or
    /// resource output part and shell stdout or stderr is added as its own piece, and the pieces
    /// are joined with "\n". For example, if Content equals nodeText and there is one tool call
    /// with Name "read", Id "c1" and ArgumentsJson "{}", the result is "read c1 {}".
    /// </summary>
    public static string? Of(string nodeText, LlmChatMessage? message)
    {
        // nodeText is compared against Content below, so a null value is rejected up front instead
        // of silently counting as different.
        ArgumentNullException.ThrowIfNull(nodeText);
        // With no message there is nothing to flatten, so null is returned before nodeText is
        // otherwise used.
        if (message is null) return null;
        List<string> parts = [];
        // Skipping Content when it matches nodeText avoids repeating text that the node already
        // holds.
        if (message.Content != nodeText && !string.IsNullOrEmpty(message.Content)) parts.Add(message.Content);
        // A shell call contributes "shell", its Id and its commands joined by newlines. Any other
        // call type throws InvalidDataException, so an unrecognized call fails the whole method
        // rather than being dropped.
        foreach (var call in message.ToolCalls)
            parts.Add(call switch
            {
                LlmToolCall tool => $"{tool.Name} {tool.Id} {tool.ArgumentsJson}",
                LlmShellCall shell => "shell " + shell.Id + " " + string.Join("\n", shell.Commands),
                _ => throw new InvalidDataException("Unknown stored tool call."),
            });
        // Result types other than LlmToolResult and LlmShellCallResult fall through both branches
        // and add nothing, unlike unknown call types above.
        foreach (var result in message.ToolResults)
        {
            // Only text parts and resources that carry text are collected; any other output part
            // kind is skipped without error.
            if (result is LlmToolResult tool)
                foreach (var part in tool.Output.Parts)
                    switch (part)
                    {
                        case LlmToolOutputText text:
                            parts.Add(text.Text);
                            break;
                        // The property pattern matches only when the resource's Text is non-null
                        // and binds it, so resources without text add nothing.
                        case LlmToolOutputResource { Text: { } resource }:
                            parts.Add(resource);
                            break;
                    }
            else if (result is LlmShellCallResult shell)
                foreach (var command in shell.Output)
                {
                    // Stdout and stderr are each added only when present, with stdout first for
                    // each command, so a command with neither output adds no piece.
                    if (command.Stdout is { } stdout) parts.Add(stdout);
                    if (command.Stderr is { } stderr) parts.Add(stderr);
                }
        }
        // An empty list yields null rather than an empty string, so callers can tell that no extra
        // text exists.
        return parts.Count is 0 ? null : string.Join("\n", parts);
    }
}

/// <summary>
/// Id is a required Guid, so it must be set explicitly in initializers. The default Guid.Empty is
/// not accepted implicitly.
/// </summary>
public sealed class ProjectRow
{
    public required Guid Id { get; set; }
    public string? Name { get; set; }
    public required string WorkingDirectory { get; set; }
    public string? Directories { get; set; }
    public string? Instructions { get; set; }
    public ModelSelection DefaultModel { get; set; }
    public PermissionMode? FilePermission { get; set; }
    public string? AgentName { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public long Position { get; set; }
    public bool Archived { get; set; }
    public long Revision { get; set; }
}
public sealed class InputDeliveryRow
{
    public InputOriginKind Kind { get; set; }
    public long? ActivitySequence { get; set; }
    public Guid Id { get; set; }
    public Guid OwnerId { get; set; }
    public long Sequence { get; set; }
    public required string Text { get; set; }
    public required string Origin { get; set; }
    public string? OmittedAttachments { get; set; }
    public string? OmittedAttachmentsFormatKind { get; set; }
    public int? OmittedAttachmentsFormatVersion { get; set; }
    public bool Discarded { get; set; }
    public string? Diagnostic { get; set; }
    public string? Provenance { get; set; }
    /// <summary>
    /// Starting at "[]" gives new rows a non-null value without making Attempts required, unlike
    /// Text and Origin.
    /// </summary>
    public string Attempts { get; set; } = "[]";
}
public sealed class InputAttachmentRow { public Guid InputId { get; set; } public int Index { get; set; } public int Kind { get; set; } public required string FileName { get; set; } public required byte[] Data { get; set; } }
/// <summary>
/// ClaimId is nullable and separate from State; this class does not tie the two together.
/// </summary>
public sealed class PromptQueueRow
{
    public Guid PromptId { get; set; }
    public Guid OwnerId { get; set; }
    public long Sequence { get; set; }
    public PromptState State { get; set; }
    public Guid? ClaimId { get; set; }
}
