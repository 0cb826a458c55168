/*
 * Positional immutable records carry the inputs and outputs of checkpoint and replacement
 * operations. Each checkpoint result pairs a row with its ContextChainDto, and the list records
 * wrap read-only sequences of single items.
 */
using System;
using System.Collections.Generic;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Search.Contracts.Sessions;

public sealed record CheckpointResult(ContextCheckpointRowDto Checkpoint, ContextChainDto Context);
public sealed record NativeCheckpointArguments(Guid OwnerId, Guid ContextId, string BoundaryId);
public sealed record NativeCheckpointResult(NativeContextCheckpointRowDto Checkpoint, ContextChainDto Context);
/// <summary>
/// Nests two CheckpointResult values, so the original and accepted sides each carry their own
/// context chain.
/// </summary>
public sealed record ReplacementDto(ContextReplacementRowDto Replacement, CheckpointResult Original, CheckpointResult Accepted);
/// <summary>
/// ContextId is nullable here, unlike in NativeCheckpointArguments.
/// </summary>
public sealed record ReplacementsArguments(Guid OwnerId, Guid? ContextId);
public sealed record ReplacementList(IReadOnlyList<ReplacementDto> Replacements);
public sealed record UnresolvedReplacementDto(Guid OwnerId, Guid ReplacementId, Guid ContextId, Guid OriginalCheckpointId);
public sealed record UnresolvedReplacementList(IReadOnlyList<UnresolvedReplacementDto> Replacements);
