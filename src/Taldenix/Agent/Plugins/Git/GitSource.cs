/*
 * Records that identify where a Git view gets its repository, from an owner within a project or
 * from a folder root, plus a per-repository row of change counts and an optional diagnostic.
 */
namespace Taldenix.Agent.Plugins.Git;

internal abstract record GitSource;

internal sealed record OwnerSource(Guid OwnerId, Guid ProjectId, bool Worker) : GitSource;

internal sealed record FolderSource(string Root) : GitSource;

internal sealed record GitRepositoryRow(
    string Root, string Worktree, string DisplayName, string Branch,
    int Changed, int Staged, int Conflicted, string? Diagnostic);
