/*
 * Records carrying execution context state, with creation arguments, a list wrapper, a snapshot
 * listing and a single-result wrapper built around them.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// Only Context is required; checkpoint and native rows and their chains may be null.
/// </summary>
public sealed record ContextStateDto(
    ExecutionContextRowDto Context,
    ContextCheckpointRowDto? Checkpoint,
    ContextChainDto? CheckpointContext,
    NativeContextCheckpointRowDto? Native,
    ContextChainDto? NativeContext);

public sealed record CreateContextArguments(
    Guid OwnerId,
    string Configuration,
    int ConfigurationFormatVersion);

public sealed record ContextList(IReadOnlyList<ContextStateDto> Contexts);

public sealed record ContextSnapshots(
    IReadOnlyList<ExecutionContextRowDto> Contexts,
    Guid? CurrentContextId);

public sealed record ContextResult(ContextStateDto Context);
