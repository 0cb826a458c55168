using Taldenix.Common.Git;

namespace Taldenix.Common.Workspaces;

/// <summary>
/// Represents one repository that belongs in a workspace.
/// </summary>
/// <param name="Name">The workspace-local repository name.</param>
/// <param name="SourceRepository">The source clone or repository path.</param>
/// <param name="BaseRef">The starting ref for the workspace worktree.</param>
public sealed record WorkspaceRepository(string Name, string SourceRepository, string BaseRef);

/// <summary>
/// Provides audit attribution for workspace creation.
/// </summary>
/// <param name="Actor">The actor responsible for the request.</param>
/// <param name="Trigger">The trigger that initiated the request.</param>
public sealed record WorkspaceActor(string Actor, string Trigger);

/// <summary>
/// Describes the desired coordinated workspace.
/// </summary>
/// <param name="Folder">The workspace folder path.</param>
/// <param name="BranchName">The shared branch name applied to each repository worktree.</param>
/// <param name="Repositories">The repository members.</param>
/// <param name="SkipFailures">Whether individual repository failures should be recorded without aborting the whole request.</param>
public sealed record WorkspaceCreateRequest(
    string Folder,
    string BranchName,
    IReadOnlyList<WorkspaceRepository> Repositories,
    bool SkipFailures);

/// <summary>
/// Represents a created worktree inside a coordinated workspace.
/// </summary>
/// <param name="Repository">The owning workspace repository.</param>
/// <param name="Path">The worktree path.</param>
/// <param name="Worktree">The created Git worktree snapshot.</param>
public sealed record WorkspaceWorktree(
    WorkspaceRepository Repository,
    string Path,
    GitWorktreeSnapshot Worktree);

/// <summary>
/// Represents a repository that was skipped during workspace provisioning.
/// </summary>
/// <param name="Repository">The skipped workspace repository.</param>
/// <param name="Reason">The reason the repository was skipped.</param>
public sealed record WorkspaceSkippedRepository(
    WorkspaceRepository Repository,
    string Reason);

/// <summary>
/// Represents the outcome of a workspace creation request.
/// </summary>
/// <param name="Folder">The workspace folder path.</param>
/// <param name="Worktrees">The created worktrees.</param>
/// <param name="Skipped">The repositories that were skipped.</param>
public sealed record WorkspaceCreateResult(
    string Folder,
    IReadOnlyList<WorkspaceWorktree> Worktrees,
    IReadOnlyList<WorkspaceSkippedRepository> Skipped);

/// <summary>
/// Summarizes the synchronization state of one workspace repository.
/// </summary>
/// <param name="Repository">The repository being summarized.</param>
/// <param name="Path">The repository path.</param>
/// <param name="State">The repository state.</param>
/// <param name="BranchRef">The branch ref, when known.</param>
public sealed record WorkspaceRepositoryStatus(
    WorkspaceRepository Repository,
    string Path,
    WorkspaceRepositoryState State,
    string? BranchRef);
