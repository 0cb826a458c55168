/*
 * Carries the resolved identity of one worktree, including its ids, directories, head commit and
 * ref, along with its tree and status maps and mounts, plus a route value naming a
 * worktree-relative path.
 */
using Taldenix.Common.Git;

namespace Taldenix.Search.Service.Sources;

internal sealed record GitView(
    Guid SourceId,
    Guid RepositoryId,
    Guid WorktreeId,
    Guid? BranchId,
    string WorktreePath,
    string GitDirectory,
    string CommonDirectory,
    string SelectedRoot,
    bool Administrative,
    string HeadCommit,
    string? BranchRef,
    IReadOnlyDictionary<string, GitTreeEntry> Tree,
    IReadOnlyDictionary<string, GitStatusEntry> Status,
    SourceMounts Mounts);

internal readonly record struct GitRoute(
    GitRouteKind Kind,
    Guid WorktreeId,
    string RelativePath,
    string CheckoutRoot);
