/*
 * Defines plain mutable row shapes covering projects, sessions, worker turns, usage accounting,
 * execution contexts with their checkpoints and deltas, history, tool results, previews, inputs,
 * messages, questions, sources, git data and files. Each type holds only auto-properties, with no
 * methods or attributes, so keys, relations and constraints are not declared here. Non-nullable
 * byte arrays start as the shared zero-length array, and nearly every non-nullable string starts
 * as an empty string, so a fresh row holds no null in those members. Nullable members start as
 * null, which keeps "not set" apart from zero or empty.
 */
namespace Taldenix.Search.Service.Storage;

/// <summary>
/// AccountKey and WorkingDirectory are the only strings here that cannot be null; every other text
/// field stays null until assigned.
/// </summary>
public sealed class ProjectRow
{
    public Guid Id { get; set; }
    public string AccountKey { get; set; } = string.Empty;
    public string? AgentName { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Position and Revision are 64-bit and start at 0; nothing here stops two projects from
    /// sharing a Position.
    /// </summary>
    public long Position { get; set; }
    public long Revision { get; set; }
    public string? Name { get; set; }
    public string? Directories { get; set; }
    public string? Instructions { get; set; }
    public string? DefaultModel { get; set; }
    /// <summary>
    /// Nullable, so an unset permission (null) stays distinct from a stored 0.
    /// </summary>
    public int? FilePermission { get; set; }
    public string WorkingDirectory { get; set; } = string.Empty;
    public bool Archived { get; set; }
}

/// <summary>
/// Kind, Status and Mode are bare ints, so any int value round-trips through this row and no range
/// is checked here.
/// </summary>
public sealed class SessionRow
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public int Kind { get; set; }
    public int Status { get; set; }
    public long LifecycleRevision { get; set; }
    /// <summary>
    /// These Guid? links start as null, so a new session points at no stop owner, context or head
    /// node until they are set.
    /// </summary>
    public Guid? ProjectStopOwnerId { get; set; }
    public Guid? CurrentContextId { get; set; }
    public long ContextSelectionRevision { get; set; }
    public Guid? HeadNodeId { get; set; }
    public long ActivitySequence { get; set; }
    public bool UsageHistoryInitialized { get; set; }
    public bool HasUnmeasuredUsageHistory { get; set; }
    public Guid? OriginatingSessionId { get; set; }
    public string? OwnerPluginId { get; set; }
    public long? WorkerSequence { get; set; }
    public string? WorkerConfiguration { get; set; }
    public Guid? SourceSessionId { get; set; }
    public long Position { get; set; }
    public string AccountKey { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public long Revision { get; set; }
    public long Created { get; set; }
    public long Updated { get; set; }
    public bool Archived { get; set; }
    public string? Model { get; set; }
    public int Mode { get; set; }
    public bool AllowRuntimeBackgroundWork { get; set; }
    public string Focus { get; set; } = string.Empty;
    public string Grants { get; set; } = string.Empty;
    /// <summary>
    /// Unlike Grants and CreatedWorkspaces, which start as "", ReadGrants starts as the
    /// two-character text "[]", so code reading these three columns sees different defaults on a
    /// new row.
    /// </summary>
    public string ReadGrants { get; set; } = "[]";
    public string CreatedWorkspaces { get; set; } = string.Empty;
    public int HistoryStart { get; set; }
    /// <summary>
    /// Null here differs from 0; a reader that maps null to 0 cannot tell whether a clear happened
    /// at sequence 0 or never happened.
    /// </summary>
    public long? ClearedContextSequence { get; set; }
    public string? PrimaryDirectory { get; set; }
    public bool WorkspaceBlocked { get; set; }
    public string? WorkspaceError { get; set; }
    public long QueueRevision { get; set; }
    public long NextPromptSequence { get; set; }
}

/// <summary>
/// Carries only an Id, so it can be read without loading any other session column.
/// </summary>
public sealed class SessionResumeRow
{
    public Guid Id { get; set; }
}

/// <summary>
/// Created is required, while Started and Ended are nullable, so a turn with Started null has not
/// been given a start time yet.
/// </summary>
public sealed class WorkerTurnRow
{
    public Guid ResponseId { get; set; }
    public Guid WorkerId { get; set; }
    public long Number { get; set; }
    public long Created { get; set; }
    public long? Started { get; set; }
    public long? Ended { get; set; }
    public long ActiveTicks { get; set; }
    public string? Outcome { get; set; }
    public string? CompletionDigest { get; set; }
    public string Prompt { get; set; } = string.Empty;
}

/// <summary>
/// Position is an int on each link, so one ResponseId can hold several previews in order; nothing
/// here rejects duplicate positions.
/// </summary>
public sealed class WorkerTurnPreviewLinkRow
{
    public Guid ResponseId { get; set; }
    public int Position { get; set; }
    public Guid PreviewId { get; set; }
}

/// <summary>
/// The four flags are independent bools; this type does not forbid combinations such as Complete
/// true with Settled false.
/// </summary>
public sealed class UsageOperationRow
{
    public Guid OwnerId { get; set; }
    public Guid Id { get; set; }
    public Guid? ParentRunId { get; set; }
    public int Purpose { get; set; }
    public string Route { get; set; } = string.Empty;
    public Guid? ExecutionContextId { get; set; }
    public bool Native { get; set; }
    public bool Settled { get; set; }
    public bool Complete { get; set; }
    public bool Conflict { get; set; }
    public long CreatedTicks { get; set; }
    public long UpdatedTicks { get; set; }
}

/// <summary>
/// Every token count is nullable, so a receipt can report InputTokens 120 with OutputTokens null;
/// summing with null treated as 0 would yield 120 and hide the missing value.
/// </summary>
public sealed class UsageReceiptRow
{
    public Guid OwnerId { get; set; }
    public Guid OperationId { get; set; }
    public string RequestId { get; set; } = string.Empty;
    public string Route { get; set; } = string.Empty;
    public long? InputTokens { get; set; }
    public long? OutputTokens { get; set; }
    public long? TotalTokens { get; set; }
    public long? CachedInputTokens { get; set; }
    public long? CacheWriteInputTokens { get; set; }
    public long? ReasoningOutputTokens { get; set; }
    public int State { get; set; }
    public long CreatedTicks { get; set; }
    public long UpdatedTicks { get; set; }
}

/// <summary>
/// NativeHandle is nullable here but required in NativeContextCheckpointRow, so copying a
/// checkpoint's handle into this row always fits, whereas the reverse copy needs a null check.
/// </summary>
public sealed class ExecutionContextRow
{
    public Guid Id { get; set; }
    public Guid OwnerId { get; set; }
    public long Sequence { get; set; }
    public long StoreVersion { get; set; }
    public string Configuration { get; set; } = string.Empty;
    public string? NativeHandle { get; set; }
    public int ConfigurationFormatVersion { get; set; }
    public Guid? SourceContextId { get; set; }
}

public sealed class ContextCheckpointRow
{
    public Guid Id { get; set; }
    public Guid ExecutionContextId { get; set; }
    public long StoreVersion { get; set; }
    public Guid ContextDeltaId { get; set; }
    /// <summary>
    /// HeadNodeId is optional, while ContextDeltaId is required in this row and optional in
    /// NativeContextCheckpointRow.
    /// </summary>
    public Guid? HeadNodeId { get; set; }
}

public sealed class NativeContextCheckpointRow
{
    public Guid Id { get; set; }
    public Guid ExecutionContextId { get; set; }
    public long StoreVersion { get; set; }
    public string Configuration { get; set; } = string.Empty;
    public int ConfigurationFormatVersion { get; set; }
    public string? BoundaryId { get; set; }
    public string NativeHandle { get; set; } = string.Empty;
    public Guid? HeadNodeId { get; set; }
    public Guid? ContextDeltaId { get; set; }
}

/// <summary>
/// AcceptedCheckpointId is null until set, whereas OriginalCheckpointId always holds a Guid, even
/// if it is Guid.Empty.
/// </summary>
public sealed class ContextReplacementRow
{
    public Guid Id { get; set; }
    public Guid ExecutionContextId { get; set; }
    public Guid OriginalCheckpointId { get; set; }
    public Guid? AcceptedCheckpointId { get; set; }
    public long SelectionRevision { get; set; }
    public int ConfigurationFormatVersion { get; set; }
    public string Configuration { get; set; } = string.Empty;
    public int State { get; set; }
    public string Proposal { get; set; } = string.Empty;
    public int ProposalFormatVersion { get; set; }
    public string ProposalFormatKind { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike Proposal, which starts as "" and so is never null on a fresh row.
    /// </summary>
    public string? PreContinuationMigrationProposal { get; set; }
}

public sealed class ModelResponseRow
{
    public Guid Id { get; set; }
    public int OriginKind { get; set; }
    public Guid OriginId { get; set; }
    public Guid ExecutionContextId { get; set; }
    public Guid MessageId { get; set; }
    public string Execution { get; set; } = string.Empty;
}

public sealed class ChatMessageRow
{
    public Guid Id { get; set; }
    public string Message { get; set; } = string.Empty;
    public string MessageFormatKind { get; set; } = string.Empty;
    public int MessageFormatVersion { get; set; }
    public string? PlainText { get; set; }
}

/// <summary>
/// Depth and the three counts are 32-bit ints that start at 0; EntriesOffset alone is nullable, so
/// a missing offset stays apart from offset 0.
/// </summary>
public sealed class ContextDeltaRow
{
    public Guid Id { get; set; }
    public Guid? ParentDeltaId { get; set; }
    public int Depth { get; set; }
    public int FormatVersion { get; set; }
    public string FormatKind { get; set; } = string.Empty;
    public byte[] Header { get; set; } = Array.Empty<byte>();
    public int? EntriesOffset { get; set; }
    /// <summary>
    /// Stored as raw bytes here, whereas FileRow.Sha256 is a string, so the two members cannot be
    /// compared directly without conversion.
    /// </summary>
    public byte[] Sha256 { get; set; } = Array.Empty<byte>();
    public int KeptEntries { get; set; }
    public int EntryCount { get; set; }
    public int Length { get; set; }
}

/// <summary>
/// Index is an int per entry, so one DeltaId can own many ordered entries; Hash and Data start as
/// empty arrays.
/// </summary>
public sealed class ContextDeltaEntryRow
{
    public Guid DeltaId { get; set; }
    public int Index { get; set; }
    public byte[] Hash { get; set; } = Array.Empty<byte>();
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// All links except OriginId are nullable Guids, so a node with ParentId null has no parent set;
/// Role and Text start as "".
/// </summary>
public sealed class HistoryNodeRow
{
    public Guid Id { get; set; }
    public Guid? ParentId { get; set; }
    public int Position { get; set; }
    public Guid? Anchor { get; set; }
    public int OriginKind { get; set; }
    public Guid OriginId { get; set; }
    public string Role { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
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
    public string Configuration { get; set; } = string.Empty;
    public int ConfigurationFormatVersion { get; set; }
    public Guid? HeadNodeId { get; set; }
}

/// <summary>
/// PayloadId is a required Guid while the payload text itself lives on ToolResultPayloadRow, whose
/// Id has the same type.
/// </summary>
public sealed class ToolResultRow
{
    public Guid Id { get; set; }
    public int OriginKind { get; set; }
    public Guid OriginId { get; set; }
    public Guid RunId { get; set; }
    public string InvocationId { get; set; } = string.Empty;
    public string ToolId { get; set; } = string.Empty;
    public string? Feature { get; set; }
    public int Disposition { get; set; }
    public Guid PayloadId { get; set; }
    public string RetryFingerprint { get; set; } = string.Empty;
}

public sealed class ToolResultPayloadRow
{
    public Guid Id { get; set; }
    public string Payload { get; set; } = string.Empty;
    public string? PlainText { get; set; }
}

public sealed class ToolProjectionRow
{
    public Guid Id { get; set; }
    public Guid ToolResultId { get; set; }
    public Guid OwnerId { get; set; }
    public Guid ExecutionContextId { get; set; }
    public long Sequence { get; set; }
    public string Destination { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public string RetryFingerprint { get; set; } = string.Empty;
}

/// <summary>
/// Data starts empty; Index lets one SourceId hold several media items.
/// </summary>
public sealed class ContextMediaRow
{
    public Guid SourceId { get; set; }
    public int Index { get; set; }
    public Guid OwnerId { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

public sealed class ContextPromptOriginalRow
{
    public Guid UnitId { get; set; }
    public Guid OwnerId { get; set; }
    public string FormatKind { get; set; } = string.Empty;
    public int FormatVersion { get; set; }
    public byte[] Content { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Png is the one byte array in this file with no default, so a fresh preview has Png null rather
/// than an empty array; Width and Height are likewise null until set.
/// </summary>
public sealed class PreviewRecordRow
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string MediaType { get; set; } = string.Empty;
    public int Classification { get; set; }
    public long OriginalLength { get; set; }
    public int Status { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public byte[]? Png { get; set; }
    public string? UnavailableReason { get; set; }
    public string? SourcePath { get; set; }
    public string? SnapshotPath { get; set; }
}

public sealed class PendingPreviewLinkRow
{
    public Guid InputId { get; set; }
    public int Position { get; set; }
    public Guid PreviewId { get; set; }
}

public sealed class HistoryPreviewLinkRow
{
    public Guid NodeId { get; set; }
    public int Position { get; set; }
    public Guid PreviewId { get; set; }
}

/// <summary>
/// The three OmittedAttachments members are separately nullable, so this row alone does not
/// guarantee they are set together.
/// </summary>
public sealed class InputDeliveryRow
{
    public Guid Id { get; set; }
    public int Kind { get; set; }
    public string Text { get; set; } = string.Empty;
    public string Origin { get; set; } = string.Empty;
    public string Attempts { get; set; } = string.Empty;
    public long? ActivitySequence { get; set; }
    public Guid OwnerId { get; set; }
    public long Sequence { get; set; }
    public string? OmittedAttachments { get; set; }
    public string? OmittedAttachmentsFormatKind { get; set; }
    public int? OmittedAttachmentsFormatVersion { get; set; }
    public bool Discarded { get; set; }
    public string? Diagnostic { get; set; }
    public string? Provenance { get; set; }
}

public sealed class InputAttachmentRow
{
    public Guid InputId { get; set; }
    public int Index { get; set; }
    public int Kind { get; set; }
    public string FileName { get; set; } = string.Empty;
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// ClaimId starts as null, and State is a bare int whose values are not checked here.
/// </summary>
public sealed class PromptQueueRow
{
    public Guid PromptId { get; set; }
    public Guid OwnerId { get; set; }
    public long Sequence { get; set; }
    public int State { get; set; }
    public Guid? ClaimId { get; set; }
}

/// <summary>
/// ReplyTo, Deadline, QuestionState and OutcomeInputId are the only optional members; every Guid
/// link above them is required.
/// </summary>
public sealed class ConversationMessageRow
{
    public Guid Id { get; set; }
    public int SenderKind { get; set; }
    public Guid SenderId { get; set; }
    public Guid RunId { get; set; }
    public int RecipientKind { get; set; }
    public Guid RecipientId { get; set; }
    public int Kind { get; set; }
    public long Created { get; set; }
    public long Revision { get; set; }
    public Guid InputId { get; set; }
    public Guid? ReplyTo { get; set; }
    public string InvocationId { get; set; } = string.Empty;
    public string CreatorPluginId { get; set; } = string.Empty;
    public string Request { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public bool WaitForReply { get; set; }
    public long? Deadline { get; set; }
    public int? QuestionState { get; set; }
    public Guid? OutcomeInputId { get; set; }
}

/// <summary>
/// ClosedTicks is null until set, while CreatedTicks is required and starts at 0.
/// </summary>
public sealed class HumanQuestionRow
{
    public Guid Id { get; set; }
    public Guid SessionId { get; set; }
    public Guid RunId { get; set; }
    public string InvocationId { get; set; } = string.Empty;
    public string PluginId { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public int State { get; set; }
    public string? Answer { get; set; }
    public string? AnswerDisplay { get; set; }
    public long CreatedTicks { get; set; }
    public long? ClosedTicks { get; set; }
    public Guid? RelatedQuestionId { get; set; }
}

/// <summary>
/// Known* counts sit beside the plain counts as separate nullable values, so one summary can hold
/// TotalTokens null next to KnownTotalTokens 500.
/// </summary>
public sealed class UsageSummaryRow
{
    public Guid OwnerId { get; set; }
    public long? InputTokens { get; set; }
    public long? OutputTokens { get; set; }
    public long? TotalTokens { get; set; }
    public long? KnownInputTokens { get; set; }
    public long? KnownOutputTokens { get; set; }
    public long? KnownTotalTokens { get; set; }
    public long? CachedInputTokens { get; set; }
    public long? CacheWriteInputTokens { get; set; }
    public long? ReasoningOutputTokens { get; set; }
    public int Coverage { get; set; }
    public bool HasUnmeasuredHistory { get; set; }
}

public sealed class AttachmentGrantRow
{
    public Guid SessionId { get; set; }
    public Guid PreviewId { get; set; }
    public string Path { get; set; } = string.Empty;
}

public sealed class StoreIdentityRow
{
    /// <summary>
    /// Starts at 1 rather than 0, so every newly constructed identity row carries the same
    /// Singleton value unless it is changed.
    /// </summary>
    public int Singleton { get; set; } = 1;
    public string StoreId { get; set; } = string.Empty;
    public long ProcessingRevision { get; set; }
    public Guid? TranscriptSourceId { get; set; }
    public string? AttachmentsFolder { get; set; }
    public Guid? ImportOperationId { get; set; }
    /// <summary>
    /// Starts as "[]" rather than "", matching SessionRow.ReadGrants but not the empty defaults
    /// used elsewhere.
    /// </summary>
    public string OcrLanguages { get; set; } = "[]";
    public string? ReadableFrom { get; set; }
    public string? LastOpenOperationId { get; set; }
    public string? LastOpenAttemptId { get; set; }
    public string? LastOpenPluginId { get; set; }
    public string? LastOpenPluginVersion { get; set; }
    public string? LastOpenPackageFingerprint { get; set; }
    public string? LastOpenServiceBuildDigest { get; set; }
}

public sealed class SourceRow
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Draft { get; set; }
    public int Kind { get; set; }
    public string? RootPath { get; set; }
    public string? Application { get; set; }
    /// <summary>
    /// Starts as "{}", the only default of that shape in this file.
    /// </summary>
    public string Exclusions { get; set; } = "{}";
    public long Revision { get; set; }
    public int Availability { get; set; }
    public string? UnavailableReason { get; set; }
    /// <summary>
    /// The three counts are 64-bit and start at 0; this type does not require PendingCount or
    /// UnavailableCount to stay at or below ItemCount.
    /// </summary>
    public long ItemCount { get; set; }
    public long PendingCount { get; set; }
    public long UnavailableCount { get; set; }
}

public sealed class GitRepositoryRow
{
    public Guid Id { get; set; }
    public Guid SourceId { get; set; }
    public string CommonDirectory { get; set; } = string.Empty;
    public string ObjectFormat { get; set; } = string.Empty;
}

/// <summary>
/// CommitId is nullable, so a branch can exist with no commit recorded.
/// </summary>
public sealed class GitBranchRow
{
    public Guid Id { get; set; }
    public Guid RepositoryId { get; set; }
    public string RefName { get; set; } = string.Empty;
    public string? CommitId { get; set; }
}

/// <summary>
/// BranchId and CommitId are both optional, so a worktree can hold neither.
/// </summary>
public sealed class GitWorktreeRow
{
    public Guid Id { get; set; }
    public Guid RepositoryId { get; set; }
    public Guid? BranchId { get; set; }
    public string Path { get; set; } = string.Empty;
    public string? CommitId { get; set; }
}

public sealed class RecordRow
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string? AccountKey { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? SessionId { get; set; }
    public Guid? MessageId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Text { get; set; }
    public long Revision { get; set; }
    public long CreatedTicks { get; set; }
    public long UpdatedTicks { get; set; }
}

/// <summary>
/// RelativePath is required while Path is nullable; SourceId, RepositoryId and WorktreeId are all
/// optional links.
/// </summary>
public sealed class FileRow
{
    public Guid RecordId { get; set; }
    public Guid? SourceId { get; set; }
    public string? Path { get; set; }
    public string RelativePath { get; set; } = string.Empty;
    public string MediaType { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public Guid? RepositoryId { get; set; }
    public string? GitObjectId { get; set; }
    public string? GitMode { get; set; }
    public Guid? WorktreeId { get; set; }
    /// <summary>
    /// 64-bit, so lengths past 2 GiB fit; ModifiedTicks is nullable and Missing starts as false.
    /// </summary>
    public long ByteLength { get; set; }
    public long? ModifiedTicks { get; set; }
    public bool Missing { get; set; }
    public string? Transcript { get; set; }
}
