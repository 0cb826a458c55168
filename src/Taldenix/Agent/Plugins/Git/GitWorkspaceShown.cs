/*
 * Holds one immutable snapshot of a Git workspace view: scan state, roots, repositories and which
 * worktree is selected, changes, branches, branch and file history, the commit message, any
 * operation with its conflicts, a running action, a diagnostic and an open document. Empty is the
 * starting value. The two derived properties look up the current branch and the selected
 * repository row in the lists.
 */
using System;
using System.Linq;

namespace Taldenix.Agent.Plugins.Git;

internal sealed record GitWorkspaceShown(
    GitSource? Source,
    bool         Scanning,
    Taldenix.Agent.Common.UI.Controls.ShownList<string> Roots,
    Taldenix.Agent.Common.UI.Controls.ShownList<GitRepositoryRow> Repositories,
    string?      SelectedRepository,
    Taldenix.Agent.Common.UI.Controls.ShownList<GitChangeRow> Changes,
    Taldenix.Agent.Common.UI.Controls.ShownList<GitBranchRow> Branches,
    GitHistoryOf?           HistoryOf,
    string?                 BrowsedBranch,
    Taldenix.Agent.Common.UI.Controls.ShownList<GitCommitRow> BranchHistory,
    bool                    BranchHistoryHasMore,
    GitHistoryShown?        FileHistory,
    string                  CommitMessage,
    string?                 Operation,
    Taldenix.Agent.Common.UI.Controls.ShownList<string> Conflicts,
    string?                 RunningAction,
    string?                 Diagnostic,
    GitDocumentShown?       Document,
    Guid?                   FollowedSession)
{
    /// <summary>
    /// Every optional member is null and every list is empty; CommitMessage is an empty string,
    /// since its type does not allow null.
    /// </summary>
    public static GitWorkspaceShown Empty { get; } = new(
        Source: null, Scanning: false,
        Roots: Taldenix.Agent.Common.UI.Controls.ShownList<string>.Empty,
        Repositories: Taldenix.Agent.Common.UI.Controls.ShownList<GitRepositoryRow>.Empty,
        SelectedRepository: null,
        Changes: Taldenix.Agent.Common.UI.Controls.ShownList<GitChangeRow>.Empty,
        Branches: Taldenix.Agent.Common.UI.Controls.ShownList<GitBranchRow>.Empty,
        HistoryOf: null, BrowsedBranch: null,
        BranchHistory: Taldenix.Agent.Common.UI.Controls.ShownList<GitCommitRow>.Empty,
        BranchHistoryHasMore: false,
        FileHistory: null, CommitMessage: string.Empty,
        Operation: null,
        Conflicts: Taldenix.Agent.Common.UI.Controls.ShownList<string>.Empty,
        RunningAction: null, Diagnostic: null, Document: null,
        FollowedSession: null);

    /// <summary>
    /// Null when no branch has Current set; if several do, the first in list order wins.
    /// </summary>
    public GitBranchRow? CurrentBranch => Branches.FirstOrDefault(branch => branch.Current);
    /// <summary>
    /// Compares Worktree with SelectedRepository for equality and returns the first match, or null
    /// when no row matches.
    /// </summary>
    public GitRepositoryRow? Selected => Repositories.FirstOrDefault(row => row.Worktree == SelectedRepository);
}
