/*
 * Identifies a source by kind and locator, optionally scoped to a repository, branch or worktree.
 */
namespace Taldenix.Search.Contracts;

public sealed record SourceView(
    SourceViewKind Kind,
    string Locator,
    Guid? RepositoryId = null,
    Guid? BranchId = null,
    string? BranchName = null,
    Guid? WorktreeId = null);
