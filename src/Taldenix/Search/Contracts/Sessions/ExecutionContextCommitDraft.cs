/*
 * Immutable positional records that carry owner, context, revision and version values between
 * callers; they hold no logic and compare by value, so two instances with equal fields are equal.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record OwnerContextArguments(Guid OwnerId, Guid ContextId);

public sealed record ModelContextRows(
    ContextStateDto Context,
    Guid? SelectedContextId,
    IReadOnlyList<ModelResponseRowDto> Responses);

public sealed record ContextSelectionDto(long Revision, ContextStateDto Context);

public sealed record ActivateContextArguments(
    Guid OwnerId,
    long ExpectedSelectionRevision,
    Guid ContextId,
    long ExpectedStoreVersion);

/// <summary>
/// ClearsNativeHandle is a flag separate from NativeHandle, so a null NativeHandle and a set
/// ClearsNativeHandle are carried as two distinct values.
/// </summary>
public sealed record ContextCommitDto(
    Guid ExecutionContextId,
    long ExpectedStoreVersion,
    Guid? ExpectedOwnerId,
    string Configuration,
    ContextSplitDto Context,
    string? NativeHandle,
    string? NativeBoundaryId,
    bool ClearsNativeHandle,
    long? ExpectedSelectionRevision,
    Guid? HistoryBeforeTurnId,
    Guid CheckpointId,
    Guid NativeCheckpointId);

public sealed record CommitContextArguments(ContextCommitDto Commit, SessionChanges Decided);
