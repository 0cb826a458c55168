/*
 * Immutable record types for session operations: arguments for listing workers, wrappers around a
 * stored session or a usage summary, and one batched write of context splits, commits, row changes
 * and preview releases.
 */
namespace Taldenix.Search.Contracts.Sessions;

using System.Collections.Generic;
using System;

public sealed record ListWorkersArguments(string? PluginId, Guid? OriginatingSessionId,
    IReadOnlyList<int>? Statuses);

public sealed record SessionResult(StoredSessionDto Session);

public sealed record UsageResult(UsageSummaryRowDto Summary);

public sealed record RowChange(RowChangeKind Kind, TranscriptRowDto Row);

public sealed record ContextWriteDto(Guid Placeholder, Guid? ParentDeltaId, ContextSplitDto Split);

/// <summary>
/// Groups four lists of changes for a single write, carried inside SessionWriteArguments.
/// </summary>
public sealed record SessionChanges(
    IReadOnlyList<ContextWriteDto> Contexts,
    IReadOnlyList<ContextCommitDto> Commits,
    IReadOnlyList<RowChange> Rows,
    IReadOnlyList<Guid> ReleasePreviews);

public sealed record SessionWriteArguments(SessionChanges Changes,
    IReadOnlyList<Guid> QueueOwners, Guid? ForkSessionId = null);

public sealed record DeltaIdDto(Guid Placeholder, Guid DeltaId);
