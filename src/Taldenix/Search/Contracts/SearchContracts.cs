/*
 * Declares immutable records for a search request and for content references, source locations and
 * Git provenance.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Search.Contracts;

/// <summary>
/// Record equality compares Branches by list reference, not by the list's contents.
/// </summary>
public sealed record GitSelection(GitSelectionKind Kind, IReadOnlyList<RetainedBranch> Branches);

public sealed record SearchRequest(
    string Query,
    SearchDomain Domain,
    SearchMode Mode,
    IReadOnlyList<Guid> SourceIds,
    GitSelection Git,
    int Limit,
    bool CaseSensitive)
{
    /// <summary>
    /// Init-only and outside the positional constructor, so it stays null unless set in an object
    /// initializer.
    /// </summary>
    public string? AccountKey { get; init; }
}

/// <summary>Portable, content-scoped reference to a concrete indexed item.</summary>
public sealed record IndexedContentReference(Guid StoreId, SearchItemKind Kind, Guid ItemId);

/// <summary>Source-relative citation used to locate the exact source again.</summary>
public sealed record SourceLocation(
    string? Path = null,
    string? RelativePath = null,
    int? Page = null,
    long? FirstLine = null,
    long? LastLine = null,
    long? StartMilliseconds = null,
    long? EndMilliseconds = null);

/// <summary>
/// Only RepositoryId is required; the branch, worktree and commit may each be absent.
/// </summary>
public sealed record GitProvenance(
    Guid RepositoryId,
    Guid? BranchId,
    string? BranchName,
    Guid? WorktreeId,
    string? CommitId);
