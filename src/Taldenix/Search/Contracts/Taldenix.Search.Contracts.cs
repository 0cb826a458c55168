/*
 * Immutable records carrying memory write results, OCR processing configuration and changes,
 * processing engine requests and status, and retained branch identifiers; none of them holds
 * logic.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Search.Contracts;

public sealed record MemoryWriteResult(
    Guid MemoryId,
    long Revision,
    CoverageState Coverage);

public sealed record ProcessingConfiguration(
    long Revision,
    IReadOnlyList<string> OcrLanguages);

/// <summary>
/// Record equality compares both language lists by reference, not by contents, so equal lists in
/// separate instances make two changes unequal.
/// </summary>
public sealed record ProcessingChange(
    Guid MutationId,
    long ExpectedRevision,
    IReadOnlyList<string> AddOcrLanguages,
    IReadOnlyList<string> RemoveOcrLanguages);

public sealed record ProcessingEngineRequest(
    ProcessingEngineKind Kind);

/// <summary>
/// Completed and Total are nullable, so a stage may report no counts.
/// </summary>
public sealed record ProcessingEngineProgress(
    string Stage,
    string? Item,
    long? Completed,
    long? Total);

public sealed record ProcessingEngineStatus(
    ProcessingEngineKind Kind,
    string Name,
    ProcessingEngineState State,
    string Location,
    string? ModelLocation,
    int FileCount,
    long Size,
    string License,
    string? MissingFile,
    ProcessingEngineProgress? Progress,
    string? Failure);

public sealed record RetainedBranch(
    Guid RepositoryId,
    Guid BranchId);
